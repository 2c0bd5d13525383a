using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// Resolves conflicting managed dependencies from the app's <see cref="RuntimeFolder"/>
/// subfolder. A dependency whose version conflicts with a same-named DLL elsewhere is shipped
/// there instead; the runtime falls back to this folder ONLY when normal probing misses it.
///
/// Hooked on the DEFAULT load context's <c>Resolving</c> — that event fires only for
/// assemblies the runtime failed to bind normally, so every dep that currently resolves by
/// plain app-folder probing is completely unaffected.
/// </summary>
public static class RuntimeAssemblyResolver
{
    /// <summary>The conflict-dep subfolder name — must match the build copy target item path.</summary>
    public const string RuntimeFolder = "Runtime";

    private static int _registered;

    /// <summary>Auto-register at module initialization.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Register();

    /// <summary>Register the fallback handler exactly once (idempotent). Early in startup.</summary>
    public static void Register()
    {
        // Interlocked makes repeat calls, including the module initializer plus an explicit call,
        // add the handler once.
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        try { AssemblyLoadContext.Default.Resolving += OnResolving; }
        catch { /* best-effort: handler absence == pure app-folder probing */ }
    }

    private static Assembly? OnResolving(AssemblyLoadContext ctx, AssemblyName name)
    {
        try
        {
            // Looks only for "<Name>.dll" in the Runtime subfolder; any failure returns null so
            // the normal bind failure stands.
            if (string.IsNullOrEmpty(name.Name)) return null;
            string path = Path.Combine(AppContext.BaseDirectory, RuntimeFolder, name.Name + ".dll");
            if (File.Exists(path)) return ctx.LoadFromAssemblyPath(path);
        }
        catch { }
        return null;
    }
}
