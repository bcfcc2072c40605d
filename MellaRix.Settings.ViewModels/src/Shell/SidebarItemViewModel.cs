/*
 * Holds the state of one sidebar navigation entry: a fixed tab, title, icon and click command,
 * plus selection and attention flags that notify bindings when they change.
 */
using System.Windows.Input;
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.Shell
{
    /// <summary>
    /// 侧边栏单个条目视图模型。驱动左侧纵向导航列表中的每一项：
    /// 选中态（IsSelected）与提示态（HasAttention）。
    /// </summary>
    public sealed class SidebarItemViewModel : ObservableObject
    {
        private bool isSelected;
        private bool hasAttention;

        /// <summary>
        /// 构造一个侧边条目。
        /// </summary>
        /// <param name="tab">对应的设置分区。</param>
        /// <param name="title">显示标题（如「键盘和输入」）。</param>
        /// <param name="iconText">条目图标（emoji 字符）。</param>
        /// <param name="selectCommand">整行点击命令，参数为 <see cref="SettingsTab"/>。</param>
        public SidebarItemViewModel(SettingsTab tab, string title, string iconText, ICommand selectCommand)
        {
            // All four values are stored as given, without checks, and never change afterwards.
            Tab = tab;
            Title = title;
            IconText = iconText;
            SelectCommand = selectCommand;
        }

        /// <summary>对应的设置分区。</summary>
        public SettingsTab Tab { get; }

        /// <summary>显示标题。例如 "键盘和输入"。</summary>
        public string Title { get; }

        /// <summary>条目图标 emoji。</summary>
        public string IconText { get; }

        /// <summary>整行点击命令。</summary>
        public ICommand SelectCommand { get; }

        /// <summary>该条目是否被选中。</summary>
        public bool IsSelected
        {
            get { return isSelected; }
            // This class does not coordinate with other entries, so several can be selected at
            // once unless the caller clears the others.
            set { SetProperty(ref isSelected, value); }
        }

        /// <summary>该条目是否需要显示提示点。</summary>
        public bool HasAttention
        {
            get { return hasAttention; }
            set { SetProperty(ref hasAttention, value); }
        }
    }
}
