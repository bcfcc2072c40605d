/*
 * Builds a borderless, rounded logout confirmation window centred on its owner, with themed
 * brushes and styles taken from a shared account dialog resource dictionary. The caller reads the
 * outcome from DialogResult and from the ClearDictionary check box after ShowDialog returns. Only
 * ConfirmButton sets DialogResult to true; the cancel and close buttons end the dialog as a
 * cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using MellaRix.Settings.UI.Controls;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountLogoutDialog : Window
    {
        internal CheckBox ClearDictionary { get; }
        internal Button ConfirmButton { get; }
        internal Button CancelButton { get; }
        internal AccountLogoutDialog(Window owner, bool canClean)
        {
            Owner = owner;
            Title = "退出账号";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // Transparency with a transparent background lets the Border below draw the rounded
            // corners in place of a rectangular window frame.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // Must be merged before the FindResource calls below, which throw if the styles they
            // name cannot be found.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/MellaRix.Settings.UI;component/Themes/AccountDialogStyles.xaml", UriKind.Relative)
            });
            // Uses resource references rather than fixed brushes, so the colours follow whatever
            // brushes the themes define at run time.
            SetResourceReference(ForegroundProperty, "SettingsPrimaryTextBrush");
            Border frame = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(0.5) };
            frame.SetResourceReference(Border.BackgroundProperty, "SettingsAccountSurfaceBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "SettingsCardBorderBrush");
            Grid surface = new Grid();
            frame.Child = surface;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            Content = frame;
            surface.Children.Add(panel);
            panel.Children.Add(new TextBlock { Text = "确定退出登录吗", FontSize = 16, FontWeight = FontWeights.Bold, LineHeight = 24, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
            TextBlock notice = new TextBlock { Text = "退出登录后将无法同步词库，不会丢失已同步数据，你仍可以登录此账号", TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 18, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextAlignment = TextAlignment.Center, Margin = new Thickness(8, 0, 8, 12) };
            notice.SetResourceReference(TextBlock.ForegroundProperty, "text-3-brush");
            panel.Children.Add(notice);
            ClearDictionary = new CheckBox
            {
                Content = "同时清空本地所有数据",
                IsChecked = false,
                Style = (Style)FindResource("AccountClearDictionaryCheckBox"),
                IsEnabled = canClean,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24),
                ToolTip = "仅清理当前账号在本机的词库、同步状态及已归属此账号的游客数据；保留输入法设置、其他账号词库和云端数据。"
            };
            AutomationProperties.SetAutomationId(ClearDictionary, "LogoutClearDictionary");
            panel.Children.Add(ClearDictionary);
            Grid actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Three columns: cancel in the first, a fixed 12-pixel gap, and confirm in the third.
            // The two outer columns share the remaining width equally.
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            CancelButton = new Button { Content = "取消", IsCancel = true, Style = (Style)FindResource("AccountPillButton") };
            ConfirmButton = new Button { Content = "退出登录", IsDefault = true, Style = (Style)FindResource("AccountPillButton") };
            ConfirmButton.SetResourceReference(ForegroundProperty, "SettingsDangerBrush");
            Grid.SetColumn(ConfirmButton, 2);
            AutomationProperties.SetAutomationId(ConfirmButton, "LogoutConfirm");
            AutomationProperties.SetAutomationId(CancelButton, "LogoutCancel");
            // Setting DialogResult to true closes a window shown with ShowDialog. IsDefault also
            // lets the Enter key trigger this button.
            ConfirmButton.Click += delegate { DialogResult = true; };
            actions.Children.Add(CancelButton);
            actions.Children.Add(ConfirmButton);
            panel.Children.Add(actions);
            // Also marked IsCancel, so both this button and the Esc key close the dialog the same
            // way the cancel button does.
            Button close = new Button { Style = (Style)FindResource("SettingsDialogCloseButtonStyle"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Focusable = true, ToolTip = "关闭", IsCancel = true };
            AutomationProperties.SetAutomationId(close, "LogoutClose");
            // Added to the surface grid after the content panel, so it sits on top in the upper
            // right corner.
            surface.Children.Add(close);
            new AccountDialogMask(this, null);
        }
    }
}
