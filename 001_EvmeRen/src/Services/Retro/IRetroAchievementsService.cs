/*
 * Contract for an account session plus per-game achievement queries. Session state is read through
 * Current and IsSignedIn, and SessionChanged lets listeners react when signing in or out changes
 * it.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRetroAchievementsService
{
    Task<bool> SignInAsync(string username, string apiKey);
    void SignOut();
    Task RefreshProfileAsync(CancellationToken ct = default);
    RaSession Current { get; }
    bool IsSignedIn { get; }
    event EventHandler SessionChanged;
    Task<string> ComputeRaHashAsync(RetroGame game);
    Task<int?> ResolveRaGameIdAsync(RetroGame game, RetroPlatform platform, CancellationToken ct);
    Task<RaProgress> GetProgressAsync(RetroGame game, CancellationToken ct);
    Task<IReadOnlyList<RaAchievement>> GetAchievementsAsync(RetroGame game, CancellationToken ct);
    Task RefreshAfterPlayAsync(RetroGame game, CancellationToken ct);
    /// <summary>
    /// The nullable bool allows a third, undecided answer besides yes and no.
    /// </summary>
    Task<bool?> CheckCompatibilityAsync(RetroGame game, CancellationToken ct = default);
}
