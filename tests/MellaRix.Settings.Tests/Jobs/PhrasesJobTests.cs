/*
 * Tests the common phrases page and its clipboard history sub-tab through the shell that
 * SettingsCenter.Shell builds. Each test runs on UiThread and loads the page first. It then drives
 * request and confirm pairs (delete, clear all, batch delete, turning history off), and checks the
 * view model's items against what the settings center returns. Destructive actions are requested
 * first and applied only by their confirm call.
 */
using System.Linq;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Shell;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    /// <summary>The common phrases page and its clipboard-history sub-tab.</summary>
    public class PhrasesJobTests
    {
        [Fact]
        public void ClipboardHistoryIsCopiedDeletedAddedToPhrasesAndCleared()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.Clipboard);
                    ClipboardSettingsViewModel clipboard = shell.CommonPhrases.Clipboard;
                    // The default state holds four clipboard history items.
                    Assert.True(await clipboard.LoadInitialAsync());
                    Assert.Equal(4, clipboard.Items.Count);

                    // Copy goes through the IClipboardWriter that the harness gives the shell,
                    // which records the text in center.Copied. The first item's content is
                    // expected there.
                    Assert.True(clipboard.CopyItem(clipboard.Items[0].Id));
                    Assert.Equal(new[] { "会议改到下午三点" }, center.Copied);

                    // RequestDelete only marks the row. ConfirmDeleteAsync with the same id
                    // removes it, taking the list from 4 to 3.
                    Assert.True(clipboard.RequestDelete(clipboard.Items[0].Id));
                    Assert.True(await clipboard.ConfirmDeleteAsync(clipboard.Items[0].Id));
                    Assert.Equal(3, clipboard.Items.Count);

                    // Adding a history item to phrases is checked on the settings center's phrase
                    // list, not on the clipboard view model.
                    Assert.True(await clipboard.AddToPhrasesAsync(clipboard.Items.Single(item => item.Content == "Best regards").Id));
                    var phrases = await center.Client.FetchAsync(0, 50);
                    Assert.Contains(phrases.Items, phrase => phrase.Content == "Best regards");

                    // Clear all is confirmed through the shared dialog confirm. Afterwards both
                    // the local list and the settings center's status total are empty.
                    Assert.True(clipboard.RequestClearAll());
                    Assert.True(await clipboard.ConfirmDialogAsync());
                    Assert.Empty(clipboard.Items);
                    Assert.Equal(0, (await center.Client.GetStatusAsync()).TotalCount);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void TurningHistoryOffAsksFirstThenSavesTheSwitch()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.Clipboard);
                    ClipboardSettingsViewModel clipboard = shell.CommonPhrases.Clipboard;
                    await clipboard.LoadInitialAsync();
                    // A row delete still waits for its confirmation when history is turned off.
                    Assert.True(clipboard.RequestDelete(clipboard.Items[0].Id));

                    // Turning history off returns false because it only opens the CloseEnabled
                    // dialog. The switch is saved as historyEnabled false, and the pending delete
                    // is dropped, only after ConfirmDialogAsync.
                    Assert.False(await clipboard.SetEnabledAsync(false));
                    Assert.Equal(ClipboardDialogKind.CloseEnabled, clipboard.DialogKind);
                    Assert.True(await clipboard.ConfirmDialogAsync());

                    Assert.False(clipboard.IsEnabled);
                    Assert.Null(clipboard.PendingDeleteId);
                    Assert.Equal(false, center.Section("clipboard")["historyEnabled"]);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void PhrasesAreListedAddedEditedAndDeleted()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.CommonPhrases);
                    CommonPhrasesViewModel phrases = shell.CommonPhrases;
                    // The default state holds two phrases.
                    Assert.True(await phrases.LoadInitialAsync());
                    Assert.Equal(2, phrases.Items.Count);

                    // A new phrase gets the code the settings center recommends for its content.
                    Assert.True(phrases.BeginAdd());
                    phrases.Draft.Content = "Good Morning";
                    // The recommended input code comes back from the settings center
                    // asynchronously after the content changes, so the test polls until "gm"
                    // arrives before submitting.
                    await UiThread.Until(() => phrases.Draft.RecommendedInputCode == "gm");
                    Assert.True(await phrases.SubmitDraftAsync());
                    Assert.Equal(3, phrases.TotalCount);
                    var added = phrases.Items.Single(item => item.Content == "Good Morning");
                    Assert.Equal("gm", added.InputCode);

                    // Editing sets the input code by hand, and "ge" is saved in place of any
                    // recommendation.
                    Assert.True(phrases.BeginEdit(added.Id));
                    phrases.Draft.Content = "Good evening";
                    phrases.Draft.InputCode = "ge";
                    Assert.True(await phrases.SubmitDraftAsync());
                    var edited = phrases.Items.Single(item => item.Content == "Good evening");
                    Assert.Equal("ge", edited.InputCode);

                    Assert.True(phrases.RequestDelete(edited.Id));
                    Assert.True(await phrases.ConfirmDeleteAsync(edited.Id));
                    // After the edited phrase is deleted, the settings center's total is back to
                    // the two phrases of the default state.
                    Assert.Equal(2, (await center.Client.FetchAsync(0, 50)).TotalCount);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void SelectedPhrasesAreDeletedTogether()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.CommonPhrases);
                    CommonPhrasesViewModel phrases = shell.CommonPhrases;
                    await phrases.LoadInitialAsync();

                    // In batch mode the second item is selected and deleted. Only the first phrase
                    // of the default state is left on the settings center.
                    Assert.True(phrases.EnterBatchMode());
                    Assert.True(phrases.SetSelected(phrases.Items[1].Id, true));
                    Assert.True(phrases.RequestBatchDelete());
                    Assert.True(await phrases.ConfirmBatchDeleteAsync());

                    var left = await center.Client.FetchAsync(0, 50);
                    Assert.Equal(new[] { "您好，请问有什么可以帮您？" }, left.Items.Select(item => item.Content));
                    shell.Dispose();
                });
            }
        }
    }
}
