/*
 * ICommand that wraps either a synchronous action or an async function, chosen by the constructor.
 * While an execution runs, _running makes CanExecute return false. CanExecuteChanged is raised on
 * entry and exit, so bound controls disable and re-enable and the command cannot re-enter itself.
 */
using System.Windows.Input;

namespace Obtetix.Windows;

public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task>? _asyncExecute;
    private readonly Action<object?>? _execute;
    private readonly Predicate<object?>? _canExecute;
    private bool _running;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _asyncExecute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_running && (_canExecute?.Invoke(parameter) ?? true);
    }

    /// <summary>
    /// Execute is async void because ICommand.Execute returns void. If the delegate throws, finally
    /// still clears _running before the exception escapes.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            _running = true;
            RaiseCanExecuteChanged();
            if (_asyncExecute is not null)
            {
                await _asyncExecute(parameter);
                return;
            }
            _execute?.Invoke(parameter);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
