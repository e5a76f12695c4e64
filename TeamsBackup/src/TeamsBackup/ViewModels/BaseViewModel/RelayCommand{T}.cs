/*
 * A typed command: the binding parameter is cast to T before it reaches the action and the
 * optional predicate. A null action is rejected with ArgumentNullException at construction, and
 * CanExecuteChanged fires only through RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace TeamsBackup.ViewModels.BaseViewModel;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // A parameter of an incompatible type makes the cast throw, and without a predicate the
        // command is always executable.
        return _canExecute?.Invoke((T?)parameter) ?? true;
    }

    public void Execute(object? parameter)
    {
        _execute((T?)parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
