/*
 * Two ICommand wrappers around delegates. The plain one runs either a synchronous action or an
 * async function, with an optional predicate. The generic one casts the parameter to T. Both log
 * exceptions through UiErrors and tie CanExecuteChanged to CommandManager.RequerySuggested.
 */
using System.Windows.Input;

namespace HowlApp;

public sealed class RelayCommand : ICommand
{
    private readonly Func<Task>? _async;
    private readonly Action? _sync;
    private readonly Func<bool>? _can;

    public RelayCommand(Func<Task> run, Func<bool>? can = null) { _async = run; _can = can; }
    public RelayCommand(Action run, Func<bool>? can = null) { _sync = run; _can = can; }

    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        try
        {
            if (_sync != null) _sync();
            else if (_async != null) await _async();
        }
        // async void иначе рвёт процесс любым исключением.
        catch (Exception ex) { UiErrors.Log("команда", ex); }
    }

    /// <summary>
    /// Availability is re-read whenever WPF suggests a requery, so the class has no method to raise
    /// this event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Func<T, Task> _run;
    public RelayCommand(Func<T, Task> run) => _run = run;
    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter)
    {
        // A parameter of the wrong type, or null when T is a value type, throws here and is logged
        // like any other failure.
        try { await _run((T)parameter!); }
        catch (Exception ex) { UiErrors.Log("команда", ex); }
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
