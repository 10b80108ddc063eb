/*
 * Minimal MVVM helpers: a base class that raises PropertyChanged through Set, and an ICommand that
 * wraps delegates.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace RaldaRex.UI;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false, so callers can react only to real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;

    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public RelayCommand(Action run) : this(_ => run()) { }

    /// <summary>
    /// Without a predicate the command can always execute.
    /// </summary>
    public bool CanExecute(object? p) => _can?.Invoke(p) ?? true;

    public void Execute(object? p) => _run(p);

    /// <summary>
    /// Subscribers are forwarded to CommandManager.RequerySuggested, so WPF decides when CanExecute
    /// is queried again.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
