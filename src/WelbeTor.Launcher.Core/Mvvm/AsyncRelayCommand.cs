using System.Windows.Input;
namespace WelbeTor.Launcher.Core.Mvvm;

/// <summary>
/// Asynchronous command that prevents re-entry while work is active.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<CancellationToken, Task> _executeAsync;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;
    private CancellationTokenSource? _executionCancellation;

    /// <summary>Creates an asynchronous command.</summary>
    public AsyncRelayCommand(Func<CancellationToken, Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

    /// <inheritdoc />
    public async void Execute(object? parameter)
    {
        // Rejects a second invocation while one is still running, even if the UI has not yet
        // refreshed its enabled state.
        if (!CanExecute(parameter)) return;

        // The flag is set before notifying, so bound controls see CanExecute return false
        // immediately.
        _isExecuting = true;
        _executionCancellation = new CancellationTokenSource();
        NotifyCanExecuteChanged();
        try
        {
            // Resuming on the captured context runs the finally block on the UI thread. An
            // exception from the delegate is rethrown there after cleanup, because the method is
            // async void.
            await _executeAsync(_executionCancellation.Token).ConfigureAwait(true);
        }
        finally
        {
            // Disposing and clearing the source makes a later Cancel call a no-op instead of
            // touching a disposed source.
            _executionCancellation.Dispose();
            _executionCancellation = null;
            // The flag is reset before the final notification, so the command is re-enabled in the
            // same pass.
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    /// <summary>Requests cancellation of the current command execution, if one is active.</summary>
    public void Cancel() => _executionCancellation?.Cancel();

    /// <summary>Refreshes command availability in the UI.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
