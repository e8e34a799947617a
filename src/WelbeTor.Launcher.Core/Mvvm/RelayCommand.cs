using System.Windows.Input;
namespace WelbeTor.Launcher.Core.Mvvm;

/// <summary>
/// Small synchronous command implementation that avoids external MVVM dependencies.
/// </summary>
public sealed class RelayCommand : ICommand
{
    /// <summary>
    /// Unlike AsyncRelayCommand, this has no re-entry guard. Availability depends only on the
    /// optional predicate.
    /// </summary>
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>Creates a command from an execution delegate.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // Both delegates are captured once. With no predicate, the command is always executable.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter) => _execute();

    /// <summary>Refreshes command availability in the UI.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
