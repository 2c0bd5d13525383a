using System;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Share a specific Pulse story. Each news surface already resolved the article
/// down to one feed item, so this builds a NewsStory <see cref="ShareContent"/> from
/// that item's own values and routes it through the shared <see cref="ShareService"/>.
/// </summary>
public static class PulseStoryShare
{
    /// <summary>
    /// Placeholder 0 is the headline, placeholder 1 the link, filled in that order from
    /// CaptionArgs.
    /// </summary>
    private const string CaptionTemplate = "{0} - seen on EvmeRen Pulse {1}";

    /// <summary>Share command shared by every Pulse story XAML.</summary>
    public static readonly ICommand Command = new RelayCommand(row => ShareRow(row));

    /// <summary>
    /// Dispatch on the row's own type, since the three Pulse news panels bind
    /// three different card models. Anything that is not news is ignored.
    /// </summary>
    public static void ShareRow(object row)
    {
        try
        {
            object? model = row;
            if (model is PulseStoryCard strip)
            {
                Share(strip.Title, strip.Link, strip.ImagePath,
                      strip.SourceName, strip.FooterText, strip.ArtTitle);
                return;
            }
            if (model is PulseHeroStory hero)
            {
                Share(hero.Title, hero.Link, hero.ImagePath,
                      hero.BylineName, hero.AgeText, hero.ArtTitle);
                return;
            }
            if (model is PulseTopStory top)
            {
                // The top story gives no image.
                Share(top.Title, top.Link, null, top.PlatformDisplay, top.AgeText, null);
            }
        }
        catch
        {
            // A share click must never throw back into the page's command plumbing.
        }
    }

    /// <summary>
    /// Build the NewsStory payload and hand it to the app's <see cref="ShareService"/>.
    /// </summary>
    public static void Share(string? headline, string? link, string? imagePath,
                             string? sourceName, string? whenText, string? gameName)
    {
        try
        {
            string head = (headline ?? string.Empty).Trim();
            // A headline that is blank after trimming cancels the share, since the card would have
            // no title.
            if (head.Length == 0)
            {
                return;
            }
            var content = new ShareContent
            {
                Kind = ShareCardKind.NewsStory,
                Title = head,
                Subtitle = Tr("FROM PULSE"),
                ImagePath = string.IsNullOrWhiteSpace(imagePath) ? null : imagePath,
                AccentColorHex = "#00C853",
                CaptionKey = CaptionTemplate
            };
            content.CaptionArgs.Add(head);
            content.CaptionArgs.Add((link ?? string.Empty).Trim());
            string game = (gameName ?? string.Empty).Trim();
            // The game line is left out when it only repeats the headline, ignoring case.
            if (game.Length > 0 && !string.Equals(game, head, StringComparison.OrdinalIgnoreCase))
            {
                content.Stats.Add(new ShareStatLine(Tr("GAME"), game));
            }
            string source = (sourceName ?? string.Empty).Trim();
            if (source.Length > 0)
            {
                content.Stats.Add(new ShareStatLine(Tr("SOURCE"), source));
            }
            string when = (whenText ?? string.Empty).Trim();
            if (when.Length > 0)
            {
                content.Stats.Add(new ShareStatLine(Tr("PUBLISHED"), when));
            }
            // With no app services or no ShareService registered, the share does nothing.
            App.Services?.GetService<ShareService>()?.RequestShare(content);
        }
        catch
        {
        }
    }

    private static string Tr(string s) => LocalizationManager.Tr(s);
}
