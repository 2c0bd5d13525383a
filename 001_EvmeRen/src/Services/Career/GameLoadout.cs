/*
 * Plain settable record of one game's launch setup; LoadoutService stores a list of these as JSON
 * and replaces an entry whose GameName matches, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Career;

/// <summary>
/// A kept launch configuration for one game.
/// </summary>
public class GameLoadout
{
    public string GameName { get; set; } = string.Empty;

    public string GameId { get; set; } = string.Empty;

    public string LaunchArgs { get; set; } = string.Empty;

    public string WorkingDirectory { get; set; } = string.Empty;

    public string PreLaunchNotes { get; set; } = string.Empty;

    public List<string> ModList { get; set; } = new List<string>();

    public string GraphicsNotes { get; set; } = string.Empty;

    public string ControllerNotes { get; set; } = string.Empty;

    /// <summary>
    /// UTC; SaveLoadoutAsync resets it on every save.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
