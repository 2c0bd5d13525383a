namespace EvmeRenSetup.Services;

/// <summary>What an uninstall removed and what it kept, as localized lines for the summary.</summary>
public sealed class UninstallReport
{
    public List<string> Removed { get; } = new();
    public List<string> Kept { get; } = new();
}
