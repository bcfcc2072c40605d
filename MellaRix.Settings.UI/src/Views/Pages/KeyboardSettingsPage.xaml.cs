/*
 * Runs the keyboard settings page's event handlers: clicks are forwarded to the
 * KeyboardSettingsViewModel found in DataContext, and scheme and Wubi option popups are anchored
 * under their buttons. The handlers also open modal dialogs through ModalOverlayService and launch
 * the operating system's keyboard hotkey settings. Each view-model call silently does nothing when
 * DataContext is not a KeyboardSettingsViewModel. The hotkey launch tries several launch methods
 * in turn and reports whether any of them started, which the dialog's callback passes back to the
 * view model for tracking.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Keyboard;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Themes;
using System.Diagnostics;
using System.IO;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class KeyboardSettingsPage : UserControl
    {
        public KeyboardSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Anchors the popup to the target with a custom placement and then opens it. If the
        /// popup's child is not a FrameworkElement, no placement is set here and the popup opens
        /// with whatever placement it already had.
        /// </summary>
        private void PositionPopup(Popup popup, FrameworkElement target)
        {
            if (popup == null || target == null) return;

            target.UpdateLayout();
            UIElement content = popup.Child;
            FrameworkElement fe = content as FrameworkElement;

            if (fe != null)
            {
                popup.PlacementTarget = target;
                popup.Placement = PlacementMode.Custom;
                // WPF calls this when it positions the popup; fe and its margin are read at that
                // moment, not when the lambda is created.
                popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    var popupMargin = fe.Margin;
                    // Lines the popup's right edge up 15 units inside the target's right edge,
                    // shifted by the child's right margin; a target 100 wide, a popup 200 wide and
                    // a zero margin give x = 100 + 0 - 200 - 15 = -115, so the popup extends to
                    // the left.
                    double x = targetSize.Width + popupMargin.Right - popupSize.Width - 15;
                    
                    // Vertical alignment is independent of popup height
                    double verticalOffset = popupMargin.Top;
                    // Puts the popup 8 units below the target's bottom and cancels the child's top
                    // margin; a target 32 high with a top margin of 10 gives y = 32 + 8 - 10 = 30.
                    double y = targetSize.Height + 8 - verticalOffset;

                    // A single placement with PopupPrimaryAxis.None gives WPF no preferred axis to
                    // flip along when the popup would go off screen.
                    var placements = new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)
                    };
                    return placements;
                };
            }
            popup.IsOpen = true;
        }

        private void OnSelectPinyinInput(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.SelectPinyinInput();
        }

        private void OnSelectShuangpinInput(object sender, MouseButtonEventArgs e)
        {
            // The scheme button is drawn inside the clickable Shuangpin area, so a press that
            // starts on the button or on any element inside it returns early and does not also
            // switch the input method.
            if (IsDescendantOf(e.OriginalSource as DependencyObject, ShuangpinSchemeButton))
                return;

            if (DataContext is KeyboardSettingsViewModel vm) vm.SelectShuangpinInput();
        }

        private void ShuangpinSchemeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement target) PositionPopup(ShuangpinSchemePopup, target);
            // Marking the routed Click as handled stops it from bubbling up to ancestor elements.
            e.Handled = true;
        }

        private void OnSelectXiaoheShuangpin(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.SelectShuangpinScheme("xiaohe");
            ShuangpinSchemePopup.IsOpen = false;
        }

        private void OnSelectZiranmaShuangpin(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.SelectShuangpinScheme("ziranma");
            ShuangpinSchemePopup.IsOpen = false;
        }

        private void OnSelectWubiInput(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.SelectWubiInput();
        }

        private void WubiFunctionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement target) PositionPopup(WubiFunctionPopup, target);
            e.Handled = true;
        }

        private void OnToggleWubiCodeHint(object sender, RoutedEventArgs e)
        {
            // Each Wubi toggle flips the current value of its view-model property rather than
            // reading the checkbox state.
            if (DataContext is KeyboardSettingsViewModel vm) vm.WubiCodeHint = !vm.WubiCodeHint;
        }

        private void OnToggleWubiPinyinMix(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.WubiPinyinMix = !vm.WubiPinyinMix;
        }

        private void OnToggleWubiFourthCodeUniqueCommit(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.WubiFourthCodeUniqueCommit = !vm.WubiFourthCodeUniqueCommit;
        }

        private void OnToggleWubiFifthCodeCommit(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm) vm.WubiFifthCodeCommit = !vm.WubiFifthCodeCommit;
        }

        private void OnSystemHotkeyHintClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is KeyboardSettingsViewModel vm)
                vm.TrackSystemHotkeyEntryClick();
            ModalOverlayService.Show(new SystemHotkeyGuideDialog(
                onClose: () => ModalOverlayService.Hide(),
                onGoSettings: () =>
                {
                    // DataContext is checked again when the dialog button is pressed, because it
                    // may have changed since the dialog was opened.
                    if (DataContext is KeyboardSettingsViewModel vm2)
                        vm2.TrackSystemHotkeyGoSettings(OpenSystemHotkeySettings());
                }));
        }

        /// <summary>
        /// Launch order is the modern ms-settings page on major version 10 or later, or the guided
        /// input.dll panel on older systems. After that it tries the plain input.dll panel, and on
        /// older systems only, control.exe keyboard. True only means that a launch call did not
        /// throw, not that a window actually appeared.
        /// </summary>
        private static bool OpenSystemHotkeySettings()
        {
            bool isWin10OrLater = Environment.OSVersion.Version.Major >= 10;
            if (isWin10OrLater)
            {
                if (TryOpenModernKeyboardSettings()) return true;
            }
            else
            {
                if (TryOpenLegacyInputDll(guided: true)) return true;
            }

            if (TryOpenLegacyInputDll(guided: false)) return true;

            try
            {
                if (!isWin10OrLater)
                {
                    var systemPath = Environment.SystemDirectory;
                    // The using block disposes the returned Process handle right away; the started
                    // program keeps running.
                    using (Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(systemPath, "control.exe"),
                        Arguments = "keyboard",
                        UseShellExecute = false
                    })) { }
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static bool TryOpenModernKeyboardSettings()
        {
            try
            {
                // UseShellExecute must be true here, because ms-settings: is a URI handed to the
                // shell and not an executable file.
                using (Process.Start(new ProcessStartInfo { FileName = "ms-settings:keyboard", UseShellExecute = true })) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool TryOpenLegacyInputDll(bool guided)
        {
            try
            {
                var systemPath = Environment.SystemDirectory;
                const string guidedArgs = "shell32.dll,Control_RunDLL input.dll,,{C07337D3-DB2C-4D0B-9A93-B722A6C106E2}{HOTKEYS}";
                const string legacyArgs = "shell32.dll,Control_RunDLL input.dll";
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(systemPath, "rundll32.exe"),
                    Arguments = guided ? guidedArgs : legacyArgs,
                    UseShellExecute = false
                })) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Walks up the visual tree from child until it reaches parent or runs out of ancestors. A
        /// null child gives false, and child equal to parent gives true.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject child, DependencyObject parent)
        {
            while (child != null)
            {
                if (object.ReferenceEquals(child, parent))
                    return true;

                child = VisualTreeHelper.GetParent(child);
            }

            return false;
        }

        private void ExpressionRecommendationSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the page's DataContext so that it binds to the same view model, and
            // its backdrop brush is looked up by resource key.
            ModalOverlayService.ShowWithBackdropResource(new ExpressionRecommendationSettingsDialog(
                onClose: ModalOverlayService.Hide) { DataContext = DataContext }, "SettingsOverlayBackgroundBrush");
        }

        private void FuzzySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ModalOverlayService.Show(new FuzzySettingsDialog(onClose: ModalOverlayService.Hide) { DataContext = DataContext });
        }
    }
}
