using System;
using System.Windows.Input;

namespace SafeTree.Infrastructure
{
    /// <summary>
    /// A command over delegates. With no canExecute it can always run. CanExecuteChanged is raised
    /// only through RaiseCanExecuteChanged.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public event EventHandler? CanExecuteChanged;

        public DelegateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The same over a parameter of type T; the parameter is cast to T.
    /// </summary>
    public class DelegateCommand<T> : DelegateCommand
    {
        public DelegateCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            : base(x => execute((T)x!), canExecute == null ? null : x => canExecute((T)x!))
        {
        }
    }
}
