namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// How a band ring of a <see cref="PrestigeAuraSpec"/> moves through one spin: None draws no band,
/// Turn rotates it, Retract shrinks it to its min scale and back, Tick rotates it in steps and
/// Reveal sweeps it in behind a mask.
/// </summary>
public enum PrestigeBandMotion
{
    None,
    Turn,
    Retract,
    Tick,
    Reveal,
}
