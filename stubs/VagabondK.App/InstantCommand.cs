// Stand-in for VagabondK.App (not served on NuGet): commands that run a delegate and report CanExecute.
using System.Windows.Input;

namespace VagabondK.App;

public class InstantCommand<T> : ICommand
{
    readonly Action<T> _Execute;
    readonly Func<T, bool>? _CanExecute;

    public InstantCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _Execute = execute;
        _CanExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _CanExecute?.Invoke((T)parameter!) ?? true;

    public void Execute(object? parameter) => _Execute((T)parameter!);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public class InstantCommand : InstantCommand<object?>
{
    public InstantCommand(Action execute, Func<bool>? canExecute = null)
        : base(_ => execute(), canExecute == null ? null : _ => canExecute()) { }
}
