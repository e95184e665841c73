/*
 * Wraps an async delegate as a WPF command that disables itself while running, so a second click
 * during an await does nothing. Failures are logged instead of rethrown. CanExecute changes are
 * raised on the dispatcher captured at construction, so build the command on the UI thread.
 */
using System.Windows.Input;
using System.Windows.Threading;
using ValtaLor.Windows.Installer.Services;

namespace ValtaLor.Windows.Installer.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isExecuting;
        private readonly Dispatcher _dispatcher;

        public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            // Captured here because ConfigureAwait(false) lets the finally block run on a pool
            // thread, and RaiseCanExecuteChanged must marshal back to this dispatcher.
            _dispatcher = Dispatcher.CurrentDispatcher;
            
            // Subscribe to automatic updates from WPF
            CommandManager.RequerySuggested += (_, _) => RaiseCanExecuteChanged();
        }

        public bool CanExecute(object? parameter)
        {
            // The busy state wins over the predicate, so a running command reports false whatever
            // canExecute says.
            return !_isExecuting && (_canExecute == null || _canExecute());
        }

        public async void Execute(object? parameter)
        {
            if (_isExecuting)
                return;

            _isExecuting = true;
            RaiseCanExecuteChanged();

            try
            {
                await _execute().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Swallowed after logging, because an exception escaping async void would
                // otherwise crash the process.
                LoggingService.Logger.Error(ex, "Error executing command");
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        private event EventHandler? _canExecuteChanged;

        private void RaiseCanExecuteChanged()
        {
            if (_canExecuteChanged != null)
            {
                _dispatcher.Invoke(() => _canExecuteChanged?.Invoke(this, EventArgs.Empty));
            }
        }
    }
}
