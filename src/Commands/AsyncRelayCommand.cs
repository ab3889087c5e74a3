/*
 * Wraps an async delegate as a WPF command that turns itself off while it runs. Execute sets a
 * busy flag, asks WPF to requery CanExecute, awaits the delegate, and then clears the flag and
 * requeries again whether the delegate finished or threw. CanExecute combines that flag with an
 * optional predicate. CanExecuteChanged forwards to CommandManager.RequerySuggested, so bound
 * controls refresh whenever WPF requeries.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace YouTubeDownloader.Commands
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        /// <summary>
        /// True from the start of Execute until its delegate finishes. Execute itself does not
        /// check it, so a second run is blocked only through CanExecute, which bound controls
        /// honor.
        /// </summary>
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate, the command is enabled whenever it is idle.
        /// </summary>
        public bool CanExecute(object parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async void Execute(object parameter)
        {
            // Set before the first await, so bound controls already see the command as disabled
            // while the delegate is still starting.
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            catch (Exception ex)
            {
                // Not rethrown: an exception from an async void method would end the program.
                Debug.WriteLine($"AsyncRelayCommand: Exception: {ex.Message}");
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            // RequerySuggested belongs to the UI thread; the startup update check reports from a
            // background one.
            Application.Current?.Dispatcher.BeginInvoke(CommandManager.InvalidateRequerySuggested);
        }
    }
}
