using System;
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.Clipboard
{
    /// <summary>One clipboard history entry as the settings center returns it.</summary>
    public sealed class ClipboardItemData
    {
        public ClipboardItemData(string content)
        {
            Content = content ?? string.Empty;
        }

        public string Content { get; }
    }

    /// <summary>One fetched page of the clipboard history under a dictionary epoch.</summary>
    public sealed class ClipboardPage
    {
        public ClipboardPage(IReadOnlyList<ClipboardItemData> items, int totalCount, bool loaded, string dictionaryEpoch)
        {
            Items = items ?? new ClipboardItemData[0];
            TotalCount = totalCount;
            Loaded = loaded;
            DictionaryEpoch = dictionaryEpoch;
        }

        public IReadOnlyList<ClipboardItemData> Items { get; }
        public int TotalCount { get; }
        public bool Loaded { get; }
        public string DictionaryEpoch { get; }
    }

    /// <summary>The page shows only how many were added; the skipped duplicates are not kept.</summary>
    public sealed class ClipboardAddResult
    {
        public ClipboardAddResult(int addedCount, int skippedCount)
        {
            AddedCount = addedCount;
        }

        public int AddedCount { get; }
    }

    /// <summary>
    /// A history row. The view flips IsSelected, which goes through the owner's callback; the
    /// owner applies its decision with ApplySelection.
    /// </summary>
    public sealed class ClipboardItemViewModel : ObservableObject
    {
        private readonly Action<Guid, bool> onSelected;
        private bool isSelected;
        private bool isLast;

        public ClipboardItemViewModel(ClipboardItemData data, Action<Guid, bool> onSelected)
        {
            Content = data == null ? string.Empty : data.Content;
            this.onSelected = onSelected;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Content { get; }

        public bool IsSelected
        {
            get { return isSelected; }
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
    }
}
