using System.Reflection;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>RetroAchievements progress during play: the live monitor reports unlocks and mastery past the launch baseline.</summary>
public class RetroLiveMonitorTests
{
    /// <summary>
    /// Stands in for the launch and RA services: keeps event handlers, answers IsSignedIn true,
    /// IsRunning false, and GetAchievementsAsync with the next list from Polls.
    /// </summary>
    public class RetroSessionProxy : DispatchProxy
    {
        public Dictionary<string, Delegate?> Handlers { get; } = new();
        public Queue<List<RaAchievement>> Polls { get; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var name = method!.Name;
            if (name.StartsWith("add_")) { Handlers[name[4..]] = Delegate.Combine(Handlers.GetValueOrDefault(name[4..]), (Delegate)args![0]!); return null; }
            if (name == "get_IsSignedIn") return true;
            if (name == "GetAchievementsAsync") return Task.FromResult<IReadOnlyList<RaAchievement>>(Polls.Dequeue());
            if (method.ReturnType == typeof(Task)) return Task.CompletedTask;
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    private static RaAchievement Ach(int id, bool earned) => new() { Id = id, Title = "A" + id, IsEarned = earned };

    [Fact]
    public void EarningTheLastAchievementsInASession_RaisesUnlocks_ThenMasteryWithTheSessionsGain()
    {
        var game = new RetroGame { Title = "Sonic", RetroAchievementsGameId = 7 };
        var (library, _) = RetroTestLibrary.Create(game);
        var launch = DispatchProxy.Create<IRetroLaunchService, RetroSessionProxy>();
        var ra = DispatchProxy.Create<IRetroAchievementsService, RetroSessionProxy>();
        var raProxy = (RetroSessionProxy)(object)ra;
        var launchProxy = (RetroSessionProxy)(object)launch;
        raProxy.Polls.Enqueue(new() { Ach(1, true), Ach(2, false), Ach(3, false) });
        raProxy.Polls.Enqueue(new() { Ach(1, true), Ach(2, true), Ach(3, true) });

        var monitor = new RetroAchievementLiveMonitor(launch, ra, library, null!);
        var unlocked = new List<RetroAchievementUnlockedEventArgs>();
        var mastered = new List<RetroSessionMasteredEventArgs>();
        monitor.AchievementUnlocked += (_, e) => unlocked.Add(e);
        monitor.SessionMastered += (_, e) => mastered.Add(e);

        launchProxy.Handlers["Launched"]!.DynamicInvoke(launch, new RetroLaunchEventArgs { GameId = game.Id });
        Assert.Empty(unlocked);
        launchProxy.Handlers["Exited"]!.DynamicInvoke(launch, new RetroExitEventArgs { GameId = game.Id });

        Assert.Equal(new[] { "A2", "A3" }, unlocked.Select(e => e.AchievementName));
        Assert.All(unlocked, e => Assert.Equal("Sonic", e.GameName));
        var m = Assert.Single(mastered);
        Assert.Equal((game.Id, "Sonic", 2), (m.GameId, m.GameName, m.EarnedGain));
        Assert.Equal(0, m.ElapsedMinutes);
    }

    [Fact]
    public void RelaunchingAMasteredGame_RaisesNothing()
    {
        var game = new RetroGame { Title = "Tetris", RetroAchievementsGameId = 9 };
        var (library, _) = RetroTestLibrary.Create(game);
        var launch = DispatchProxy.Create<IRetroLaunchService, RetroSessionProxy>();
        var ra = DispatchProxy.Create<IRetroAchievementsService, RetroSessionProxy>();
        ((RetroSessionProxy)(object)ra).Polls.Enqueue(new() { Ach(1, true) });
        ((RetroSessionProxy)(object)ra).Polls.Enqueue(new() { Ach(1, true) });
        var monitor = new RetroAchievementLiveMonitor(launch, ra, library, null!);
        int raised = 0;
        monitor.AchievementUnlocked += (_, _) => raised++;
        monitor.SessionMastered += (_, _) => raised++;

        var handlers = ((RetroSessionProxy)(object)launch).Handlers;
        handlers["Launched"]!.DynamicInvoke(launch, new RetroLaunchEventArgs { GameId = game.Id });
        handlers["Exited"]!.DynamicInvoke(launch, new RetroExitEventArgs { GameId = game.Id });

        Assert.Equal(0, raised);
    }
}
