/*
 * Base for the view models: SetProperty stores a value and raises PropertyChanged with the calling
 * property's name, and OnPropertyChanged lets subclasses announce derived properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MellaRix.Settings.ViewModels.Base
{
    /// <summary>
    /// 最小化的可观察对象基类。不引入字节码增强库（如 Fody/ObservableProperty），
    /// 以便构建在无额外依赖的环境下也能工作。
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Compared with object.Equals, so an equal value is neither stored nor announced, and
            // the false return lets callers skip follow-up work.
            if (Equals(storage, value))
            {
                return false;
            }
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
