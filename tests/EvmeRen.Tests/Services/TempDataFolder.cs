using EvmeRen.Services.Core;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>
/// The data folder is Data/ beside the program (AppDomain.BaseDirectory). These tests point the
/// runtime's base directory (APP_CONTEXT_BASE_DIRECTORY) at a fresh temporary folder, so they run
/// alone, after the parallel tests, and put it back when done.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataFolderCollection
{
    public const string Name = "data folder";
}

public sealed class TempDataFolder : IDisposable
{
    private const string BaseDirectoryKey = "APP_CONTEXT_BASE_DIRECTORY";
    private readonly object? _previous = AppContext.GetData(BaseDirectoryKey);

    public string Root { get; } = Directory.CreateTempSubdirectory("evmeren-data").FullName;

    public TempDataFolder()
    {
        AppContext.SetData(BaseDirectoryKey, Root + Path.DirectorySeparatorChar);
        // Signing an account in drops every cached store; signing out leaves the global folder.
        SettingsService.SetCurrentAccount(1);
        SettingsService.SetCurrentAccount(null);
    }

    public string DataPath(string fileName) => Path.Combine(SettingsService.GetDataFolderPath(), fileName);

    public void Dispose()
    {
        SettingsService.SetCurrentAccount(null);
        AppContext.SetData(BaseDirectoryKey, _previous);
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
