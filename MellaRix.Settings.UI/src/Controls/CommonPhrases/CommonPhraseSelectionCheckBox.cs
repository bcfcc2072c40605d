/*
 * Check boxes that report each toggle request as a single Click and never flip IsChecked
 * themselves, leaving the checked state to whatever sets it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public class CommonPhraseSelectionCheckBox : CheckBox
    {
        private bool processingClick;

        protected override void OnClick()
        {
            if (!IsEnabled) return;
            processingClick = true;
            try { base.OnClick(); }
            finally { processingClick = false; }
        }

        /// <summary>
        /// Without a base call, IsChecked stays unchanged. During a click, processingClick
        /// suppresses this event because base.OnClick raises its own Click.
        /// </summary>
        protected override void OnToggle()
        {
            if (IsEnabled && !processingClick)
                RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, this));
        }
    }

    public sealed class CommonPhraseSelectAllCheckBox : CommonPhraseSelectionCheckBox
    {
    }
}
