/*
 * Contract for a sign-in session read through Current and IsSignedIn, with SessionChanged raised
 * for listeners.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IScreenScraperAuthService
{
    ScreenScraperSession Current { get; }
    bool IsSignedIn { get; }
    bool IsAvailable { get; }
    Task<bool> SignInAsync(string username, string password, CancellationToken ct = default);
    void SignOut();
    event EventHandler SessionChanged;
}
