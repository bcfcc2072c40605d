/*
 * Lists the two sub-tabs of the common-phrases page and declares async contracts for a
 * common-phrase dictionary and for its sync. The dictionary contract covers paged fetching, add,
 * update, delete, clear by epoch and input-code preview. The sync contract reports page
 * visibility, requests a cloud refresh and asks whether a snapshot's epoch is current.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.ViewModels.CommonPhrases
{
    public enum CommonPhrasesSubTab { Phrases, Clipboard }

    /// <summary>Adapter for the common-phrase dictionary.</summary>
    public interface ICommonPhraseClient
    {
        bool IsAvailable { get; }

        Task<CommonPhrasePage> FetchAsync(int offset, int size);

        Task AddAsync(string content, string inputCode);

        /// <summary>
        /// Takes both the old and the new content and input code.
        /// </summary>
        Task UpdateAsync(string oldContent, string oldInputCode, string content, string inputCode);

        Task DeleteAsync(IReadOnlyList<CommonPhraseData> items);

        Task ClearAsync(string dictionaryEpoch);

        Task<string> PreviewInputCodeAsync(string content);
    }

    public interface ICommonPhraseSyncClient
    {
        Task SetPageVisibleAsync(bool visible);
        Task RequestCloudRefreshAsync();
        Task<bool> IsSnapshotCurrentAsync(string dictionaryEpoch);
    }
}
