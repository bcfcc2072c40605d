/*
 * A settings row control that exposes a title, a subtitle and a trailing element as dependency
 * properties, so XAML can set or bind them. Because of the ContentProperty attribute, anything
 * written between the row's tags goes into Trailing.
 */
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 文本行 + 右侧尾部控件。
    /// </summary>
    [System.Windows.Markup.ContentProperty("Trailing")]
    public partial class SettingRow : UserControl
    {
        /// <summary>
        /// Title and Subtitle default to an empty string, so they are not null unless set that way.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingRow),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(SettingRow),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// With no metadata, Trailing is null until content is given.
        /// </summary>
        public static readonly DependencyProperty TrailingProperty =
            DependencyProperty.Register(nameof(Trailing), typeof(object), typeof(SettingRow));

        public SettingRow()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Subtitle
        {
            get { return (string)GetValue(SubtitleProperty); }
            set { SetValue(SubtitleProperty, value); }
        }

        /// <summary>右侧任意控件。</summary>
        public object Trailing
        {
            get { return GetValue(TrailingProperty); }
            set { SetValue(TrailingProperty, value); }
        }
    }
}
