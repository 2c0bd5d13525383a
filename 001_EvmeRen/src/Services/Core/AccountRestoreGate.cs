namespace EvmeRen.Services.Core;

/// <summary>
/// In-process flag that an existing account's sign-in restore is running, so one-time
/// celebrations can be held back until the account's data is in place. The flag drops on its
/// own after <see cref="MaxRestoreWindow"/>, or once the restore has ended and at least
/// <see cref="MinRestoreWindow"/> has passed since it began.
/// </summary>
public static class AccountRestoreGate
{
    private static volatile bool _restoring;
    private static volatile bool _closeRequested;
    private static DateTime _startedUtc = DateTime.MinValue;
    private static readonly TimeSpan MaxRestoreWindow = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MinRestoreWindow = TimeSpan.FromMinutes(6);

    /// <summary>True while the account restore is running.</summary>
    public static bool IsRestoringExistingAccount
    {
        get
        {
            // Reading this property may itself clear the flag, so an expired or closed restore
            // drops without any further call.
            if (!_restoring) return false;
            var elapsed = DateTime.UtcNow - _startedUtc;
            // A restore that never calls EndRestore still drops after 30 minutes.
            if (elapsed > MaxRestoreWindow) { _restoring = false; return false; }
            // After EndRestore the gate stays up until 6 minutes from the start; for example,
            // ending at minute 2 keeps celebrations held until minute 6.
            if (_closeRequested && elapsed >= MinRestoreWindow) { _restoring = false; return false; }
            return true;
        }
    }

    /// <summary>Marks a new existing-account restore as pending. No-op while one is active.</summary>
    public static void BeginRestore()
    {
        // A second BeginRestore during an active one keeps the original start time.
        if (_restoring) return;
        _startedUtc = DateTime.UtcNow;
        _closeRequested = false;
        _restoring = true;
    }

    /// <summary>Marks the restore as finished; the gate drops once the minimum window has passed.</summary>
    public static void EndRestore()
    {
        // EndRestore with no active restore does nothing, so a stray call can't pre-arm the next
        // restore's close.
        if (!_restoring) return;
        _closeRequested = true;
    }

    public static bool ShouldSuppressOneTimeCelebrations() => IsRestoringExistingAccount;
}
