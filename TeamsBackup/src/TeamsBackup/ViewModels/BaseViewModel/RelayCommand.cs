/*
 * Runs either a parameterless action or an action taking an object as a command. Each constructor
 * fills one pair of fields, and CanExecute and Execute branch on whether the action with a
 * parameter is set. Unlike AsyncRelayCommand, CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace TeamsBackup.ViewModels.BaseViewModel;

public class RelayCommand : ICommand
{
    private readonly Action? _execute;
    private readonly Func<bool>? _canExecute;

    private readonly Action<object?>? _executeWithParameter;
    private readonly Func<object?, bool>? _canExecuteWithParameter;

    public event EventHandler? CanExecuteChanged;

    // Constructor for parameterless commands
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    // Constructor for parameterized commands
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _executeWithParameter = execute;
        _canExecuteWithParameter = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        if (_executeWithParameter != null)
            return _canExecuteWithParameter == null || _canExecuteWithParameter(parameter);

        // With no predicate the command is always executable.
        return _canExecute == null || _canExecute();
    }

    public void Execute(object? parameter)
    {
        if (_executeWithParameter != null)
        {
            _executeWithParameter(parameter);
            return;
        }

        // Reached only for commands built with the parameterless constructor, which is the one
        // that sets _execute.
        _execute!.Invoke();
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
