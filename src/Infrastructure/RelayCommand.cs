/*
 * Adapts plain delegates to ICommand, with and without a typed parameter.
 */
using System.Windows.Input;

namespace CalreRix.KF.Launcher.Infrastructure;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Callers raise this when the predicate's inputs change, so that bound controls query
    /// CanExecute again.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;

    public RelayCommand(Action<T> execute) => _execute = execute;

    /// <summary>
    /// Subscriptions are discarded: this command is always enabled, so nothing ever needs to be
    /// told of a change.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    /// <summary>
    /// A parameter of another type makes the cast throw InvalidCastException.
    /// </summary>
    public void Execute(object? parameter) => _execute((T)parameter!);
}
