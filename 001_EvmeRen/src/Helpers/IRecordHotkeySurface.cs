namespace EvmeRen.Helpers
{
    /// <summary>A view that the global record hotkey can start or stop (see RecordHotkeyRouter).</summary>
    public interface IRecordHotkeySurface
    {
        /// <summary>True while the surface is shown and may start a recording.</summary>
        bool IsRecordActive { get; }

        bool IsRecordingNow { get; }

        void ToggleRecord();
    }
}
