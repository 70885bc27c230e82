/*
 * Adapts delegates to ICommand: Execute passes the parameter to the action and CanExecute to the
 * predicate, which defaults to always true.
 */
using System;
using System.Windows.Input;

namespace FD2GUI.ViewModels
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> execute;
        private readonly Func<object?, bool> canExecute;

        public RelayCommand(Action<object?> execute) : this(execute, _ => true) { }
        public RelayCommand(Action<object?> execute, Func<object?, bool> canExecute)
        { this.execute = execute; this.canExecute = canExecute; }

        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => canExecute(parameter);
        public void Execute(object? parameter) => execute(parameter);
        /// <summary>
        /// CanExecuteChanged fires only when a caller invokes this method.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
