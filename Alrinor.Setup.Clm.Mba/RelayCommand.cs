/*
 * Wraps delegates as an ICommand; a missing canExecute predicate leaves the command always
 * enabled. CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF rechecks
 * CanExecute whenever the command manager requeries, including after PropertyNotifyBase
 * notifications.
 */
using System;
using System.Windows.Input;

namespace Alrinor.Setup.Clm.Mba
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are added to CommandManager.RequerySuggested rather than stored here, so this
        /// command never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

     [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
