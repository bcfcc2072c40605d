/*
 * Closes a microphone picker by setting IsMicrophonePickerOpen to false on the
 * IMicrophonePickerHost that is its DataContext. It does this either from the title-bar button or
 * from a mouse press whose source lies outside DialogBody in the visual tree. It also suppresses
 * the name tooltip unless the text is wider than its TextBlock, which it checks by measuring an
 * untrimmed copy of the text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.UI.Views.Onboarding
{
    /// <summary>
    /// 麦克风选择弹窗：标题栏 ✕ 按钮或点击遮罩空白处关闭，
    /// 打开状态由 IMicrophonePickerHost 持有。
    /// </summary>
    public partial class MicrophonePickerDialog : UserControl
    {
        public MicrophonePickerDialog()
        {
            InitializeComponent();
        }

        /// <summary>标题栏 ✕ 按钮：关闭弹窗。</summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        /// <summary>点击暗幕空白处（整个对话框区域之外）关闭</summary>
        private void OnBackdropPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // 沿视觉树上溯判断点击是否落在弹窗内部；落在外部即为暗幕空白点击。
            if (e.OriginalSource is DependencyObject targetInput &&
                !IsDescendantOf(targetInput, DialogBody))
            {
                CloseDialog();
            }
        }

        /// <summary>
        /// 名称被裁切时才显示 ToolTip；没被裁切就不弹。
        /// </summary>
        private void OnNameToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The tooltip opens unless this handler marks the event handled, so a sender that is
            // not a TextBlock always gets its tooltip.
            if (sender is TextBlock textBlock && !IsTextTrimmed(textBlock))
            {
                e.Handled = true;   // 压制：没被裁切就不弹
            }
        }

        /// <summary>按未裁切时的完整宽度测量文本，判断是否超出当前可用宽度</summary>
        private static bool IsTextTrimmed(TextBlock textBlock)
        {
            // A block with zero width, such as one not yet laid out, or with empty text counts as
            // not trimmed, so its tooltip is suppressed.
            if (textBlock.ActualWidth <= 0 || string.IsNullOrEmpty(textBlock.Text))
            {
                return false;
            }

            // The copy carries every font property that affects glyph width and has trimming off,
            // so its desired width is the full text width.
            var measureBlock = new TextBlock
            {
                Text = textBlock.Text,
                FontFamily = textBlock.FontFamily,
                FontSize = textBlock.FontSize,
                FontStyle = textBlock.FontStyle,
                FontWeight = textBlock.FontWeight,
                FontStretch = textBlock.FontStretch,
                TextTrimming = TextTrimming.None
            };
            // Display and Ideal formatting modes give different glyph widths, so the copy uses the
            // same mode as the real block.
            TextOptions.SetTextFormattingMode(measureBlock, TextOptions.GetTextFormattingMode(textBlock));
            measureBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The 0.5 margin absorbs rounding: a desired width of 120.3 against an actual width of
            // 120 gives 120.3 > 120.5, which is false, so no tooltip appears.
            return measureBlock.DesiredSize.Width > textBlock.ActualWidth + 0.5;
        }

        /// <summary>收回弹窗：通知宿主关闭</summary>
        private void CloseDialog()
        {
            // The host owns the open state, so closing only clears its flag; with any other
            // DataContext this does nothing.
            if (DataContext is IMicrophonePickerHost host)
            {
                host.IsMicrophonePickerOpen = false;
            }
        }

        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            // Walks up from the clicked element through visual parents until it reaches DialogBody
            // or runs out of parents at the root.
            for (var current = node; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
