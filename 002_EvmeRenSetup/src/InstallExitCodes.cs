using System;
using System.IO;

namespace EvmeRenSetup;

/// <summary>
/// Exit codes for silent (<c>--silent</c>) installs, so a failed install is
/// not reported as a success.
/// </summary>
public static class InstallExitCodes
{
    public const int Success = 0;
    public const int AccessDenied = 5;
    public const int DiskFull = 112;
    public const int FatalError = 1603;
    public const int UserCancelled = 1602;
    public const int AlreadyInProgress = 1618;

    /// <summary>Global mutex name so concurrent silent installs can't race.</summary>
    public const string InstallMutexName = "Global\\EvmeRenSetupInstallInProgress";

    /// <summary>Maps an install failure to the closest Win32 code worth reporting.</summary>
    public static int FromException(Exception ex)
    {
        // Walks the InnerException chain so a wrapped cancel or I/O error still maps to its
        // specific code.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is OperationCanceledException) return UserCancelled;
            if (current is UnauthorizedAccessException) return AccessDenied;
            if (current is IOException io)
            {
                // The low 16 bits of an HResult carry the Win32 error; e.g. 0x80070070 & 0xFFFF =
                // 0x70, disk full.
                var hr = io.HResult & 0xFFFF;
                if (hr == 0x70 /*ERROR_DISK_FULL*/ || hr == 0x27 /*ERROR_HANDLE_DISK_FULL*/) return DiskFull;
                if (hr == 0x5 /*ERROR_ACCESS_DENIED*/) return AccessDenied;
            }
        }
        // Any unrecognized failure reports the generic fatal install error.
        return FatalError;
    }
}
