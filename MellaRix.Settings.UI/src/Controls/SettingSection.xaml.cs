/*
 * A section container with a single Child dependency property, which receives whatever is written
 * between its tags through the ContentProperty attribute.
 */
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>某主题下的描边圆角分区容器。</summary>
    [System.Windows.Markup.ContentProperty("Child")]
    public partial class SettingSection : UserControl
    {
        /// <summary>
        /// Typed as object with no default, so any element can be placed inside, and Child is null
        /// until set.
        /// </summary>
        public static readonly DependencyProperty ChildProperty =
            DependencyProperty.Register(nameof(Child), typeof(object), typeof(SettingSection));

        public SettingSection()
        {
            InitializeComponent();
        }

        /// <summary>分区内的行/控件。</summary>
        public object Child
        {
            get { return GetValue(ChildProperty); }
            set { SetValue(ChildProperty, value); }
        }
    }
}
