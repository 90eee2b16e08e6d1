/*
 * Adapts two delegates into a WPF ICommand: Execute calls the action and CanExecute asks the
 * optional predicate. Changes in availability are signalled through
 * CommandManager.RequerySuggested rather than by the command itself.
 */
using System;
using System.Windows.Input;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly System.Action<object> _execute;
        private readonly Predicate<object>? _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // With no predicate the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object? parameter)
        {
            // A null parameter reaches the action as the string "<N/A>".
            _execute(parameter ?? "<N/A>");
        }
    }
}
