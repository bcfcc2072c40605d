/*
 * Forwards two capture-box events to the page's ShortcutSetupViewModel. The start of editing is
 * reported as an input click, and a session error passes on its reason and combo. Nothing is
 * reported when DataContext is another type.
 */
using System;
using System.Windows.Controls;
using MellaRix.Settings.ViewModels.Onboarding;
using MellaRix.Settings.UI.Controls;

namespace MellaRix.Settings.UI.Views.Onboarding
{
    public partial class ShortcutSetupPage : UserControl
    {
        public ShortcutSetupPage()
        {
            InitializeComponent();
            CaptureBox.EditingStarted += OnCaptureBoxEditingStarted;
            CaptureBox.SessionError += OnCaptureBoxSessionError;
        }

        private void OnCaptureBoxEditingStarted(object? sender, EventArgs e)
        {
            (DataContext as ShortcutSetupViewModel)?.ReportShortcutInputClick();
        }

        private void OnCaptureBoxSessionError(object? sender, ShortcutSessionErrorEventArgs e)
        {
            (DataContext as ShortcutSetupViewModel)?.ReportShortcutSessionError(e.Reason, e.Combo);
        }
    }
}
