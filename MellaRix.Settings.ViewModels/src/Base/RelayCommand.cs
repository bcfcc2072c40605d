/*
 * Wraps a parameterless action and an optional guard as an ICommand; the command parameter is
 * ignored.
 */
using System;
using System.Windows.Input;

namespace MellaRix.Settings.ViewModels.Base
{
    /// <summary>
    /// ICommand 的极简实现，避免单元测试与构建对外部绑定框架的依赖。
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Without a guard the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute == null || canExecute();

        public void Execute(object parameter) => execute();

        /// <summary>
        /// Owners call this when the guard's inputs change, because the command hooks no requery
        /// mechanism itself.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
