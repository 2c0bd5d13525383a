namespace EvmeRen.Helpers.Win32;

/// <summary>
/// Stand-in for the installer of the native in-game overlay hook. The hook is a native DLL that
/// draws the overlay inside the emulator's swap chain (it reads the frames the overlay services
/// publish in shared memory); it is not part of these sources, so there is nothing to inject and
/// every call reports that it did not inject.
/// </summary>
public static class OverlayHookInstaller
{
    /// <summary>Always false: no hook DLL ships with these sources.</summary>
    public static bool InjectAfterLaunch(int processId)
    {
        CrashLogger.Breadcrumb($"OverlayHookInstaller: no overlay hook to inject into process {processId}");
        return false;
    }
}
