namespace EvmeRen.Models.Rig;

/// <summary>
/// One device of the rig beside the core parts: a controller, audio device, display or other
/// peripheral, as <see cref="EvmeRen.Services.Server.RigDevicesGatherer"/> reports it.
/// </summary>
public sealed class RigDevice
{
    public string Name { get; set; } = "";
    /// <summary>What the device is ("Controller", "Monitor", "Keyboard", ...).</summary>
    public string Kind { get; set; } = "";
    /// <summary>Extra line such as a display's resolution; empty when there is none.</summary>
    public string Detail { get; set; } = "";
    /// <summary>How many identical units this entry stands for; 0 when not reported.</summary>
    public int Count { get; set; }
}
