/*
 * Checks that AsyncRelayCommand ignores Execute while its task is pending, and accepts a new run
 * after the task completes and its continuation has had a chance to run.
 */
using WelbeTor.Launcher.Core.Mvvm;

namespace WelbeTor.Launcher.Tests.Core;

public sealed class AsyncRelayCommandTests
{
    [Fact]
    public async Task SecondExecuteWhileRunningIsRefused()
    {
        var runs = 0;
        var release = new TaskCompletionSource();
        var command = new AsyncRelayCommand(_ =>
        {
            runs++;
            return release.Task;
        });

        command.Execute(null);
        Assert.False(command.CanExecute(null));
        command.Execute(null);
        Assert.Equal(1, runs);

        release.SetResult();
        await Task.Yield();
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        Assert.Equal(2, runs);
    }
}
