using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace EvmeRen.Services.Security;

/// <summary>
/// What the program can observe about its own process for the speedrun integrity check: whether
/// code was injected into the runtime at start (a profiler or a startup hook, both named by
/// environment variables), whether a known memory editor or speed hack is running, and the hash
/// of its own executable. It only reports; it blocks nothing.
/// </summary>
public static class RuntimeProtectionService
{
    // Process names (without .exe) of memory editors and speed hacks; matched as prefixes.
    private static readonly string[] SpeedrunCheatTools =
    {
        "cheatengine", "artmoney", "speedgear", "speedhack", "wemod"
    };

    private static string? _exeSha256;

    /// <summary>True when a CLR profiler or a startup hook was set for this process.</summary>
    public static bool RuntimeIntegrityCompromised =>
        Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING") == "1"
        || Environment.GetEnvironmentVariable("DOTNET_ENABLE_PROFILING") == "1"
        || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS"));

    /// <summary>Set once any check this session has seen a cheat tool running.</summary>
    public static bool SpeedrunCheatToolSeen { get; private set; }

    public static bool AnySpeedrunCheatToolRunning()
    {
        bool found = false;
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch { return false; }
        foreach (var p in processes)
        {
            try
            {
                string name = p.ProcessName.ToLowerInvariant();
                if (SpeedrunCheatTools.Any(t => name.StartsWith(t, StringComparison.Ordinal))) found = true;
            }
            catch { }
            finally { p.Dispose(); }
        }
        if (found) SpeedrunCheatToolSeen = true;
        return found;
    }

    /// <summary>Lowercase hex SHA-256 of the running executable, or null when it cannot be read.</summary>
    public static string? GetExeSha256Hex()
    {
        if (_exeSha256 != null) return _exeSha256;
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            _exeSha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return _exeSha256;
        }
        catch { return null; }
    }
}
