/*
 * Declares the asynchronous clipboard-history contract: an availability flag, paged fetching,
 * status, deletion, clearing, and adding entries to common phrases. ClipboardState is an immutable
 * status record carrying a count, flags, a head string and a dictionary epoch.
 * UnavailableClipboardClient reports IsAvailable as false and fails every operation.
 * NullClipboardWriter ignores paste requests.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.Clipboard
{
    public enum ClipboardDialogKind
    {
        None,
        CloseEnabled,
        ClearAll,
        BatchDelete
    }

    /// <summary>
    /// Command adapter for the clipboard history.
    /// </summary>
    public interface IClipboardClient
    {
        bool IsAvailable { get; }

        Task<ClipboardPage> FetchPageAsync(int offset, int size);

        Task<ClipboardState> GetStatusAsync();

        Task DeleteAsync(IReadOnlyList<ClipboardItemData> items);

        Task ClearAsync();

        /// <summary>
        /// Overload that takes a dictionary epoch string, the same kind of value ClipboardState
        /// carries.
        /// </summary>
        Task ClearAsync(string dictionaryEpoch);

        Task<ClipboardAddResult> AddToPhrasesAsync(IReadOnlyList<ClipboardItemData> items);

        Task<ClipboardAddResult> AddAllToPhrasesAsync(string dictionaryEpoch);
    }

    /// <summary>Explicit paste callback.</summary>
    public interface IClipboardWriter
    {
        void WriteText(string text);
    }

    public sealed class ClipboardState
    {
        public ClipboardState(
            bool loaded,
            int totalCount,
            bool enabled,
            string head = "",
            string dictionaryEpoch = null)
        {
            Loaded = loaded;
            TotalCount = totalCount;
            Enabled = enabled;
            // A null head is stored as an empty string, whereas a null epoch stays null.
            Head = head ?? string.Empty;
            DictionaryEpoch = dictionaryEpoch;
        }

        public bool Loaded { get; }
        public int TotalCount { get; }
        public bool Enabled { get; }
        public string DictionaryEpoch { get; }
        public string Head { get; }
    }

    /// <summary>Clipboard client that reports the history as unavailable.</summary>
    internal sealed class UnavailableClipboardClient : IClipboardClient
    {
        /// <summary>
        /// A single shared instance; the class holds no state.
        /// </summary>
        internal static readonly UnavailableClipboardClient Instance = new();

        public bool IsAvailable => false;

        /// <summary>
        /// Each operation returns an already-faulted task instead of throwing, so the error
        /// surfaces when the caller awaits.
        /// </summary>
        public Task<ClipboardPage> FetchPageAsync(int offset, int size) =>
            Task.FromException<ClipboardPage>(Unavailable());

        public Task<ClipboardState> GetStatusAsync() =>
            Task.FromException<ClipboardState>(Unavailable());

        public Task DeleteAsync(IReadOnlyList<ClipboardItemData> items) =>
            Task.FromException(Unavailable());

        public Task ClearAsync() => Task.FromException(Unavailable());

        public Task ClearAsync(string dictionaryEpoch) => Task.FromException(Unavailable());

        public Task<ClipboardAddResult> AddToPhrasesAsync(IReadOnlyList<ClipboardItemData> items) =>
            Task.FromException<ClipboardAddResult>(Unavailable());

        public Task<ClipboardAddResult> AddAllToPhrasesAsync(string dictionaryEpoch) =>
            Task.FromException<ClipboardAddResult>(Unavailable());

        /// <summary>
        /// A new exception for each call, with the code "unavailable".
        /// </summary>
        private static SettingsRpcException Unavailable() =>
            new("unavailable", "Clipboard history is unavailable");
    }

    public sealed class NullClipboardWriter : IClipboardWriter
    {
        public static readonly NullClipboardWriter Instance = new();
        /// <summary>
        /// Discards the text.
        /// </summary>
        public void WriteText(string text)
        {
        }
    }
}
