using System.Collections.Generic;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair;

/// <summary>
/// The guard list baked into the build: titles whose anti-cheat objects to screen overlays.
/// <see cref="CrosshairGuardRemoteList"/> merges the server's list on top (names matched
/// ignoring case, exe names unioned). Exe names are process names, without ".exe".
/// </summary>
public static class CrosshairGuardCatalog
{
    public static IReadOnlyList<GuardedTitle> Titles { get; } = new List<GuardedTitle>
    {
        new() { Name = "VALORANT", ExeNames = new[] { "VALORANT-Win64-Shipping" }, AntiCheat = "Vanguard", Tier = GuardTier.Tier1,
                Reason = "Kernel anti-cheat that treats screen overlays over the game as a cheat." },
        new() { Name = "League of Legends", ExeNames = new[] { "League of Legends" }, AntiCheat = "Vanguard", Tier = GuardTier.Tier1,
                Reason = "Kernel anti-cheat shared with VALORANT." },
        new() { Name = "Call of Duty", ExeNames = new[] { "cod", "ModernWarfare", "BlackOps6" }, AntiCheat = "Ricochet", Tier = GuardTier.Tier2,
                Reason = "Kernel anti-cheat; crosshair overlays are reported as unfair advantage." },
        new() { Name = "Fortnite", ExeNames = new[] { "FortniteClient-Win64-Shipping" }, AntiCheat = "Easy Anti-Cheat / BattlEye", Tier = GuardTier.Tier3,
                Reason = "Anti-cheat tolerates passive overlays; off by default, opt in per title." },
        new() { Name = "Apex Legends", ExeNames = new[] { "r5apex", "r5apex_dx12" }, AntiCheat = "Easy Anti-Cheat", Tier = GuardTier.Tier3,
                Reason = "Anti-cheat tolerates passive overlays; off by default, opt in per title." },
        new() { Name = "PUBG: BATTLEGROUNDS", ExeNames = new[] { "TslGame" }, AntiCheat = "BattlEye", Tier = GuardTier.Tier3,
                Reason = "Anti-cheat tolerates passive overlays; off by default, opt in per title." },
        new() { Name = "Rainbow Six Siege", ExeNames = new[] { "RainbowSix", "RainbowSix_Vulkan" }, AntiCheat = "BattlEye", Tier = GuardTier.Tier3,
                Reason = "Anti-cheat tolerates passive overlays; off by default, opt in per title." },
    };
}
