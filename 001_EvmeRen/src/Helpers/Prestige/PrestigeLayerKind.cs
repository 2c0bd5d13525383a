namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// What an atmosphere layer of a <see cref="PrestigeAuraSpec"/> draws: Halo and Orbit sit behind the
/// avatar, Gloss, Ring, RainbowRing and Sparks over it (see <see cref="PrestigeAuraBuilder"/>).
/// </summary>
public enum PrestigeLayerKind
{
    Halo,
    Orbit,
    Gloss,
    Ring,
    RainbowRing,
    Sparks,
}
