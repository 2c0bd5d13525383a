namespace EvmeRen.Services.Core;

/// <summary>
/// The mod folder (Assets\Mod\ under the install) that mods are read from; registered at start-up.
/// </summary>
public sealed class ModSupportService
{
    private readonly string _modDirectory;

    public ModSupportService(string modDirectory)
    {
        _modDirectory = modDirectory;
    }

public string ModDirectory => _modDirectory;
}
