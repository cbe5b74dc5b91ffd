/*
 * Wraps an asynchronous delegate as a WPF command and tracks whether it is still running, so that
 * bound controls are re-queried when the work starts and ends.
 */
using System.Windows.Input;

namespace CalreRix.KF.Launcher.Infrastructure;

/// <summary>
/// Disabled while its task runs, so a second click cannot start the same work twice.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// While a run is in progress this is false whatever the optional predicate says.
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
            // The finally block clears the flag even when the task throws, so a failure never
            // leaves the command disabled.
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
