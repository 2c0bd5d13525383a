/*
 * Six enums for speedruns: split delta kinds, hotkey actions, submission status, target kind,
 * timing method and stage side.
 */
namespace EvmeRen.Models.Speedrun
{
    /// <summary>
    /// None is 0; the four members before Gold each pair ahead or behind with gaining or losing.
    /// </summary>
    public enum SpeedrunDeltaKind
    {
        None,
        AheadGaining,
        AheadLosing,
        BehindGaining,
        BehindLosing,
        Gold
    }

    public enum SpeedrunHotkeyAction
    {
        Split,
        PauseResume,
        Reset,
        UndoSplit,
        SkipSplit
    }

    public enum SpeedrunSubmissionStatus
    {
        Draft,
        Submitted,
        Pending,
        Verified,
        Rejected,
        Failed
    }

    public enum SpeedrunTargetKind
    {
        Pc,
        Rom
    }

    public enum SpeedrunTimingMethod
    {
        Rta,
        GameTime
    }

    public enum StageSide
    {
        Left,
        Right
    }
}
