/*
 * An ICommand that forwards Execute and CanExecute to typed delegates, casting the untyped
 * parameter to T.
 */
using System;
using System.Windows.Input;

namespace CalroVex.PrismUtility
{
    public class StrongDelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public StrongDelegateCommand(Action<T> execute) : this(execute, null)
        {
        }

        public StrongDelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// With no predicate the command can always execute; otherwise a parameter of the wrong
        /// type makes the cast throw InvalidCastException.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T) parameter);

        public void Execute(object parameter) => _execute((T) parameter);

        /// <summary>
        /// Nothing else raises CanExecuteChanged, so the owner must call this whenever the
        /// predicate's inputs change.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
