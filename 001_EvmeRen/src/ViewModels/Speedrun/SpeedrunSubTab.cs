namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>The sub-tabs of one selected target on the Speedrun page.</summary>
    public enum SpeedrunSubTab
    {
        Dashboard,
        Splits,
        History,
        Leaderboards,
        Recordings,
        Stage
    }
}
