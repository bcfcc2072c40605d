/*
 * Defines the common phrase data carriers, the field rules, the row and draft view models, and a
 * client that refuses every request. Fetched pages hold CommonPhraseData, which the owner wraps in
 * CommonPhraseItemViewModel rows. Selection on a row goes out through the owner's callback and
 * comes back in through ApplySelection. The draft checks its fields against CommonPhraseTextRules
 * and gives CanSubmit only while it is active and the owner's gate is open.
 * UnavailableCommonPhraseClient reports IsAvailable as false and answers each operation with a
 * faulted task carrying an "unavailable" SettingsRpcException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.CommonPhrases
{
    public sealed class CommonPhraseData
    {
        public CommonPhraseData(string content, string inputCode)
        {
            // Null fields become empty strings, so readers of Content and InputCode never see
            // null.
            Content = content ?? string.Empty;
            InputCode = inputCode ?? string.Empty;
        }

        public string Content { get; }
        public string InputCode { get; }
    }

    /// <summary>One fetched page of the phrase dictionary under a dictionary epoch.</summary>
    public sealed class CommonPhrasePage
    {
        public CommonPhrasePage(IReadOnlyList<CommonPhraseData> items, int totalCount, string dictionaryEpoch)
        {
            // A null list becomes an empty array, so Items is never null and can be enumerated
            // directly.
            Items = items ?? new CommonPhraseData[0];
            TotalCount = totalCount;
            DictionaryEpoch = dictionaryEpoch;
        }

        public IReadOnlyList<CommonPhraseData> Items { get; }
        public int TotalCount { get; }
        public string DictionaryEpoch { get; }
    }

    /// <summary>
    /// Field rules of a phrase: content is required and counted in visible characters (text
    /// elements); the trigger code is optional ASCII letters.
    /// </summary>
    public static class CommonPhraseTextRules
    {
        public const int MaxContentLength = 5000;
        public const int MaxInputCodeLength = 16;

        public static int CountContent(string content)
        {
            // Counts text elements, not UTF-16 chars: "e" followed by a combining acute accent is
            // two chars but counts as one toward MaxContentLength.
            return string.IsNullOrEmpty(content) ? 0 : new StringInfo(content).LengthInTextElements;
        }

        public static bool IsValidContent(string content)
        {
            // The whitespace check comes first because the length limit alone would accept "   "
            // (count 3).
            return !string.IsNullOrWhiteSpace(content) && CountContent(content) <= MaxContentLength;
        }

        public static bool IsValidInputCode(string inputCode)
        {
            // Null fails, but an empty code passes because the character loop finds nothing to
            // reject. Length is measured in chars, which matches the visible count because only
            // ASCII letters get through.
            return inputCode != null && inputCode.Length <= MaxInputCodeLength && !HasInvalidInputCodeCharacters(inputCode);
        }

        internal static bool HasInvalidInputCodeCharacters(string inputCode)
        {
            foreach (char c in inputCode ?? string.Empty)
            {
                // Only the ASCII ranges pass, so "ab1" fails on '1', and a non-ASCII letter such
                // as 'é' fails as well.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A phrase row. The view flips IsSelected, which goes through the owner's callback; the owner
    /// applies its decision with ApplySelection.
    /// </summary>
    public sealed class CommonPhraseItemViewModel : ObservableObject
    {
        private readonly Action<Guid, bool> onSelected;
        private string content;
        private string inputCode;
        private bool isSelected;
        private bool isLast;

        public CommonPhraseItemViewModel(CommonPhraseData data, Action<Guid, bool> onSelected)
        {
            content = data == null ? string.Empty : data.Content;
            inputCode = data == null ? string.Empty : data.InputCode;
            this.onSelected = onSelected;
        }

        /// <summary>
        /// A new Guid is made for each instance, so the Id names this row object and not the
        /// phrase. Rows rebuilt from a fresh fetch get new ids.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string Content { get { return content; } }
        public string InputCode { get { return inputCode; } }

        public bool IsSelected
        {
            get { return isSelected; }
            // The setter stores nothing. isSelected changes only when the owner calls
            // ApplySelection, so the owner decides the final state.
            set { onSelected?.Invoke(Id, value); }
        }

        public bool IsLast { get { return isLast; } }

        public void ApplySelection(bool selected)
        {
            SetProperty(ref isSelected, selected, nameof(IsSelected));
        }

        public void ApplyLast(bool last)
        {
            SetProperty(ref isLast, last, nameof(IsLast));
        }

        /// <summary>
        /// Updates the row in place, keeping its Id and selection while content and code change.
        /// </summary>
        public void Apply(string newContent, string newInputCode)
        {
            SetProperty(ref content, newContent ?? string.Empty, nameof(Content));
            SetProperty(ref inputCode, newInputCode ?? string.Empty, nameof(InputCode));
        }
    }

    /// <summary>
    /// The editor's draft. The recommended trigger code is kept beside the typed one, together
    /// with the content it was computed for; the gate tells whether the page accepts a submit.
    /// </summary>
    public sealed class CommonPhraseDraftViewModel : ObservableObject
    {
        private readonly Func<bool> gate;
        private string content;
        private string inputCode;
        private string recommendedInputCode = string.Empty;
        /// <summary>
        /// Stays null until the first ApplyRecommendation, so RecommendationMatchesContent returns
        /// false before any recommendation exists, even for empty content.
        /// </summary>
        private string recommendationContent;
        private bool isActive = true;

        public CommonPhraseDraftViewModel(Guid? editingId, string content, string inputCode, Func<bool> gate)
        {
            EditingId = editingId;
            this.content = content ?? string.Empty;
            this.inputCode = inputCode ?? string.Empty;
            this.gate = gate;
        }

        public Guid? EditingId { get; }
        public bool IsEditing { get { return EditingId.HasValue; } }
        public bool IsActive { get { return isActive; } }

        public string Content
        {
            get { return content; }
            set
            {
                // HasContentError and CanSubmit are computed on each read rather than stored, so a
                // real change must announce them as well.
                if (SetProperty(ref content, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(HasContentError));
                    OnPropertyChanged(nameof(CanSubmit));
                }
            }
        }

        /// <summary>
        /// Set by the user; clearing it hands the code back to the recommendation.
        /// </summary>
        public string InputCode
        {
            get { return inputCode; }
            set
            {
                if (SetProperty(ref inputCode, value ?? string.Empty))
                {
                    // Typing "ab" marks the code as user-modified. Clearing it back to "" resets
                    // the flag, which returns the field to the recommendation.
                    HasUserModifiedInputCode = inputCode.Length > 0;
                    OnPropertyChanged(nameof(HasInputCodeError));
                    OnPropertyChanged(nameof(HasInvalidInputCodeCharacters));
                    OnPropertyChanged(nameof(CanSubmit));
                }
            }
        }

        public bool HasUserModifiedInputCode { get; private set; }

        public string RecommendedInputCode { get { return recommendedInputCode; } }

        public bool HasContentError
        {
            // Only the length limit is flagged here. Empty or whitespace content raises no error,
            // although CanSubmit still rejects it.
            get { return CommonPhraseTextRules.CountContent(content) > CommonPhraseTextRules.MaxContentLength; }
        }

        public bool HasInputCodeError { get { return !CommonPhraseTextRules.IsValidInputCode(inputCode); } }

        public bool HasInvalidInputCodeCharacters
        {
            get { return CommonPhraseTextRules.HasInvalidInputCodeCharacters(inputCode); }
        }

        public bool CanSubmit
        {
            get
            {
                // The gate is called on every read, and a null gate counts as open. An inactive
                // draft never submits, whatever the fields hold.
                return isActive && (gate == null || gate()) &&
                    CommonPhraseTextRules.IsValidContent(content) && !HasInputCodeError;
            }
        }

        public bool RecommendationMatchesContent(string forContent)
        {
            // The comparison is ordinal and exact, so a recommendation made for "hello" does not
            // match "hello " or "Hello".
            return recommendationContent != null &&
                string.Equals(recommendationContent, forContent, StringComparison.Ordinal);
        }

        public void ApplyRecommendation(string code, string forContent)
        {
            // The content is recorded before RecommendedInputCode raises its change, so a handler
            // reacting to that change already sees the match for forContent.
            recommendationContent = forContent;
            SetProperty(ref recommendedInputCode, code ?? string.Empty, nameof(RecommendedInputCode));
        }

        public void Deactivate()
        {
            // Deactivation is one-way, since nothing sets isActive back to true. Once it runs,
            // CanSubmit stays false.
            if (SetProperty(ref isActive, false, nameof(IsActive)))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    /// <summary>Phrase client that reports the dictionary as unavailable.</summary>
    internal sealed class UnavailableCommonPhraseClient : ICommonPhraseClient
    {
        /// <summary>
        /// One shared instance serves all callers; the class holds no state.
        /// </summary>
        internal static readonly UnavailableCommonPhraseClient Instance = new UnavailableCommonPhraseClient();

        public bool IsAvailable => false;

        /// <summary>
        /// Each operation returns an already-faulted task instead of throwing, so callers get the
        /// error where they await, not at the call.
        /// </summary>
        public Task<CommonPhrasePage> FetchAsync(int offset, int size) =>
            Task.FromException<CommonPhrasePage>(Unavailable());

        public Task AddAsync(string content, string inputCode) => Task.FromException(Unavailable());

        public Task UpdateAsync(string oldContent, string oldInputCode, string content, string inputCode) =>
            Task.FromException(Unavailable());

        public Task DeleteAsync(IReadOnlyList<CommonPhraseData> items) => Task.FromException(Unavailable());

        public Task ClearAsync(string dictionaryEpoch) => Task.FromException(Unavailable());

        public Task<string> PreviewInputCodeAsync(string content) =>
            Task.FromException<string>(Unavailable());

        private static SettingsRpcException Unavailable() =>
            new SettingsRpcException("unavailable", "Common phrases are unavailable");
    }
}
