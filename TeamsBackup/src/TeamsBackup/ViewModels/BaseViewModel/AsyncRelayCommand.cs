/*
 * Wraps an asynchronous action as a WPF command that disables itself while it runs. Execute sets
 * _isExecuting, which makes CanExecute false, and asks CommandManager to requery. The finally
 * block clears the flag and requeries again, whether the task completes or faults.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TeamsBackup.ViewModels.BaseViewModel
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers join CommandManager.RequerySuggested, so WPF requeries CanExecute on its
            // own triggers as well as through RaiseCanExecuteChanged.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// The parameter is ignored, and the optional predicate is consulted only while no run is
        /// in progress.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async void Execute(object? parameter)
        {
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
