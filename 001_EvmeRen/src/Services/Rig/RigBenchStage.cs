namespace EvmeRen.Services.Rig;

/// <summary>Which stage a benchmark run measures — graphics (<see cref="Graphics"/>),
/// CPU (<see cref="Processor"/>) or memory (<see cref="Memory"/>).</summary>
public enum RigBenchStage
{
    Graphics,
    Processor,
    Memory,
}
