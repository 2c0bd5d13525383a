using EvmeRen.Commands;
using Xunit;

namespace EvmeRen.Tests.Core;

public class CommandTests
{
    [Fact]
    public void RelayCommand_RunsOnlyWhenItCanExecute()
    {
        bool allowed = false;
        var seen = new List<object?>();
        var cmd = new RelayCommand(p => seen.Add(p), _ => allowed);

        cmd.Execute("a");
        allowed = true;
        cmd.Execute("b");

        Assert.Equal(new object?[] { "b" }, seen);
        Assert.True(new RelayCommand(() => { }).CanExecute(null));
    }

    [Fact]
    public async Task AsyncRelayCommand_CannotRunTwiceAtOnce()
    {
        var gate = new TaskCompletionSource();
        int runs = 0;
        var cmd = new AsyncRelayCommand(async () => { runs++; await gate.Task; });

        Task first = cmd.ExecuteAsync(null);
        Assert.False(cmd.CanExecute(null));
        await cmd.ExecuteAsync(null);
        gate.SetResult();
        await first;

        Assert.Equal(1, runs);
        Assert.True(cmd.CanExecute(null));
    }
}
