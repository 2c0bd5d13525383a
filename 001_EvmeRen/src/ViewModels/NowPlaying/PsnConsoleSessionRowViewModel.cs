using System;
using EvmeRen.Helpers.Psn;
using EvmeRen.Helpers.Xbox;
using EvmeRen.Models.Psn;

namespace EvmeRen.ViewModels.NowPlaying;

/// <summary>
/// One finished console session (PlayStation or Xbox) in the Now Playing console history.
/// Read-only: the row is rebuilt from the trackers on every refresh.
/// </summary>
public sealed class PsnConsoleSessionRowViewModel
{
    public PsnConsoleSessionRowViewModel(PsnConsoleSession session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public PsnConsoleSession Session { get; }

    private bool IsXbox => XboxConsoleNames.IsXboxToken(Session.ConsolePlatform);

    public string TitleText => string.IsNullOrWhiteSpace(Session.TitleName)
        ? Helpers.Localization.LocalizationManager.Tr(IsXbox ? "An Xbox game" : "A PlayStation game")
        : Session.TitleName;

    public string BadgeText => IsXbox
        ? XboxConsoleNames.ShortBadge(Session.ConsolePlatform)
        : PsnConsoleNames.ShortBadge(Session.ConsolePlatform);

    public string ConsoleNameText => IsXbox
        ? XboxConsoleNames.Friendly(Session.ConsolePlatform)
        : PsnConsoleNames.Friendly(Session.ConsolePlatform);

    public string IconUrl => Session.IconUrl ?? string.Empty;

    /// <summary>The recorded length, e.g. 3725 s gives "1h 2m", 59 s gives "0m".</summary>
    public string DurationText
    {
        get
        {
            var seconds = Math.Max(0, Session.TotalSeconds);
            var h = seconds / 3600;
            var m = (seconds % 3600) / 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }
    }

    /// <summary>When the session ended, in local time; empty when no end was recorded.</summary>
    public string EndedText => Session.EndedUtc == default
        ? string.Empty
        : Session.EndedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
