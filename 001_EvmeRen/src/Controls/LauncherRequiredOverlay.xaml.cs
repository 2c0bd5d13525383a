// =============================================================
// LauncherRequiredOverlay - full-page notice shown when a game's
// launcher isn't installed on this PC, so Play has no app to hand
// off to.
//
// A dimmed backdrop, a card that fades and scales in, a close,
// and a download button. Tapping DOWNLOAD opens the launcher's
// download link through the app's link router.
//
// PSN games get softer wording, since a PlayStation game can also
// be played on the console and the PC app is only one way to play.
// Every other platform keeps the stronger wording. The choice is
// made from the platform the caller hands in.
// =============================================================
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

public partial class LauncherRequiredOverlay : UserControl
{
    /// <summary>
    /// Empty until Show runs, so DOWNLOAD only closes the card if no link was ever given.
    /// </summary>
    private string _downloadUrl = string.Empty;

    // What this overlay was last asked to show, so a language change can
    // re-fill the same message in the new language instead of leaving
    // the old one on screen.
    private string _lastLauncherName = string.Empty;
    private string _lastGameName = string.Empty;
    private string _lastPlatform = string.Empty;

    /// <summary>
    /// The language hook re-fills only from the stored fields, so it needs Show to have run once to
    /// say anything useful.
    /// </summary>
    public LauncherRequiredOverlay()
    {
        InitializeComponent();

        // Re-fill on a language change, but only bother while it's
        // actually on screen.
        LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            // A hidden overlay is not re-filled; the next Show fills it fresh in whatever language
            // is current.
            if (Root is null || Root.Visibility != Visibility.Visible) return;
            Fill(_lastLauncherName, _lastGameName, _lastPlatform);
        });
    }

    /// <summary>
    /// Shows the overlay, filling in the launcher name, game name and
    /// platform. downloadUrl is where the DOWNLOAD button goes; the
    /// platform picks the copy, so PSN games get the softer wording.
    /// </summary>
    public void Show(string launcherName, string downloadUrl, string gameName, string platform)
    {
        // Nulls become empty here so the language re-fill and Download_Click never see null; Fill
        // still gets the raw arguments and does its own blank checks.
        _downloadUrl = downloadUrl ?? string.Empty;
        _lastLauncherName = launcherName ?? string.Empty;
        _lastGameName = gameName ?? string.Empty;
        _lastPlatform = platform ?? string.Empty;

        // Fill runs before Root becomes visible so the first visible frame already shows the new
        // launcher's copy and brand.
        Fill(launcherName, gameName, platform);

        Root.Visibility = Visibility.Visible;
        PlayEntrance();
    }

    /// <summary>True while the overlay is up.</summary>
    public bool IsOpen => Root is not null && Root.Visibility == Visibility.Visible;

    // Content filling, kept separate from Show so a language change can
    // re-fill the copy without the entrance animation running again.
    private void Fill(string launcherName, string gameName, string platform)
    {
        string launcher = string.IsNullOrWhiteSpace(launcherName) ? LocalizationManager.Tr("the launcher") : launcherName;
        string game = string.IsNullOrWhiteSpace(gameName) ? LocalizationManager.Tr("this game") : gameName;
        // Only an exact "PSN" after trimming, in any case, gets the softer wording; "PlayStation"
        // or "ps5" fall through to the install wording.
        bool isPsn = string.Equals((platform ?? string.Empty).Trim(), "PSN", StringComparison.OrdinalIgnoreCase);

        HeaderText.Text = string.Format(LocalizationManager.Tr("{0} isn't installed"), launcher);

        // The subline says what the game needs, then the body field
        // spells out the actual how.
        SubHeaderText.Text = isPsn
            ? string.Format(LocalizationManager.Tr("Required to play {0} on this PC"), game)
            : string.Format(LocalizationManager.Tr("Required to install {0}"), game);

        // The raw platform is passed, not the trimmed one, so an unknown platform shows as it was
        // given.
        string platformName = ResolvePlatformDisplay(platform);

        // PSN is the one that gets the softer read, since a PlayStation game
        // still runs on the console — the PC app is only there to play it here.
        string how = isPsn
            ? string.Format(LocalizationManager.Tr("{0} is a {1} game, so you play it on your console from this PC through {2}."), game, platformName, launcher)
            : string.Format(LocalizationManager.Tr("{0} is a {1} game, so it installs through {2}."), game, platformName, launcher);

        string step = isPsn
            ? string.Format(LocalizationManager.Tr("Download and install {0}, sign in, then press PLAY again here."), launcher)
            : string.Format(LocalizationManager.Tr("Download and install {0}, sign in, then press INSTALL again here."), launcher);

        // Example for Steam and a game "Foo": "Foo is a Steam game, so it installs through Steam.
        // Steam isn't installed on this PC." then a blank line and the INSTALL step.
        string body = how + " " + string.Format(LocalizationManager.Tr("{0} isn't installed on this PC."), launcher) + "\n\n" + step;

        // For PlayStation the PC install isn't the only way: the game can
        // simply be played on the console. Every other platform leaves
        // this out.
        if (isPsn)
        {
            body += "\n\n" + LocalizationManager.Tr("You can also just play on your PS5, PS4, PS3 or PS Vita. Keep EvmeRen open and it picks up what you're playing within about a minute.");
        }

        BodyText.Text = body;

        // Upper-cased with the invariant culture so a name like "Steam" reads "DOWNLOAD STEAM" the
        // same in every UI language.
        DownloadButton.Content = string.Format(LocalizationManager.Tr("DOWNLOAD {0}"), launcher.ToUpperInvariant());

        // The brand is chosen from the platform, while the default badge letter comes from the
        // launcher name shown to the user.
        ApplyBrand(platform, launcher);
    }

    public void CloseCard()
    {
        if (Root is not null) Root.Visibility = Visibility.Collapsed;
    }

    private void PlayEntrance()
    {
        try
        {
            // Opacity and scale are reset before the animations start, so a second Show plays the
            // entrance from the start.
            Root.Opacity = 0;

            CardScale.ScaleX = 0.94;
            CardScale.ScaleY = 0.94;

            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };

            DoubleAnimation fadeIn = new(0, 1, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = ease
            };

            // Runs 20 ms longer than the fade, so the card is still settling to full size after it
            // is fully opaque.
            DoubleAnimation popUp = new(0.94, 1.0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = ease
            };

            // Pins the entrance so suspended motion can't leave Root stuck
            // at the animation's starting opacity of zero.
            SmoothMotion.HoldFor(Root, 160);

            // BeginAnimation replaces any running animation on the same property, so showing the
            // overlay twice quickly does not stack two entrances.
            Root.BeginAnimation(OpacityProperty, fadeIn);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, popUp);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, popUp);
        }
        catch
        {
            // If the animation setup throws, the overlay is forced fully opaque so it is never
            // left visible but see-through at zero.
            try { Root.Opacity = 1; } catch { }
        }
    }

    // Re-brand the card border, halo and badge to match whichever
    // launcher this overlay is asking the user to download. An
    // unrecognised launcher gets a neutral blue and the first letter
    // of its name.
    private void ApplyBrand(string platform, string launcherName)
    {
        string badgeName;
        string accentHex;
        string highlightHex;
        string? imagePath;
        // A non-zero value caps the decoded height of the badge image.
        int imageMaxHeight = 0;

        // Matching is trimmed and case-insensitive here, unlike the PSN wording test, which also
        // ignores case but compares to the upper-case form.
        switch ((platform ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "steam":
                badgeName = "S"; accentHex = "#1B2838"; highlightHex = "#66C0F4";
                imagePath = "pack://application:,,,/img/steam_square.png"; break;
            case "epic":
                badgeName = "E"; accentHex = "#2A2A2A"; highlightHex = "#9AA0A6";
                imagePath = "pack://application:,,,/img/epic-smallbutton.png"; break;
            case "gog":
                badgeName = "G"; accentHex = "#7B2D8E"; highlightHex = "#B45CD6";
                imagePath = "pack://application:,,,/img/goglogo.png"; break;
            case "xbox":
                badgeName = "X"; accentHex = "#107C10"; highlightHex = "#16C60C";
                imagePath = "pack://application:,,,/img/xboxlogo.png"; break;
            case "ea":
                badgeName = "E"; accentHex = "#FF4747"; highlightHex = "#FF4747";
                imagePath = "pack://application:,,,/img/EAgold.png"; break;
            case "valdemex":
                badgeName = "U"; accentHex = "#0070FF"; highlightHex = "#0070FF";
                imagePath = "pack://application:,,,/img/oldVallaraButton.png"; break;
            case "battlenet":
                badgeName = "B"; accentHex = "#148EFF"; highlightHex = "#148EFF";
                imagePath = "pack://application:,,,/img/BNET.png"; break;
            case "itch":
                badgeName = "I"; accentHex = "#FA5C5C"; highlightHex = "#FA5C5C";
                imagePath = "pack://application:,,,/img/itchbutton.png"; break;
            // This is the only entry that caps the decoded height; every other image is decoded
            // with a cap of zero.
            case "psn":
                // Border and halo share the PlayStation blue so they read as
                // one family with the logo.
                badgeName = "P"; accentHex = "#0070D1"; highlightHex = "#0070D1";
                imagePath = "pack://application:,,,/img/psbuttoncolored.png";
                imageMaxHeight = 64;
                break;
            case "evmeren":
                badgeName = "G"; accentHex = "#3FBF6F"; highlightHex = "#00C853";
                imagePath = "pack://application:,,,/img/ssbuttonlogo_blended.png"; break;
            default:
                // The fallback letter is the first character of the launcher name as Fill resolved
                // it, so a blank name shows the localized "the launcher" text's first letter; "?"
                // appears only when that is blank too.
                badgeName = string.IsNullOrWhiteSpace(launcherName)
                    ? "?"
                    : launcherName.Substring(0, 1).ToUpperInvariant();
                accentHex = "#3A5A8A";
                highlightHex = "#5A8AC8";
                imagePath = null;
                break;
        }

        // The badge ring and the halo are parsed separately, so a bad accent colour leaves the old
        // ring but still re-colours the halo and border.
        try { BadgeBorder.BorderBrush = new SolidColorBrush(ParseColor(accentHex)); } catch { }

        try
        {
            Color highlight = ParseColor(highlightHex);
            HaloGlow.Color = highlight;
            Card.BorderBrush = new SolidColorBrush(highlight);
        }
        catch { }

        // When the image can't be decoded, the letter is used, so a missing asset still shows a
        // badge.
        bool usedImage = false;
        if (imagePath is not null)
        {
            // Decoded through the gate, so repeated showings reuse it.
            BitmapImage? source = GatedBitmap.FromUri(imagePath, imageMaxHeight);
            if (source is not null)
            {
                BadgeImage.Source = source;
                BadgeImage.Visibility = Visibility.Visible;
                BadgeLetter.Visibility = Visibility.Collapsed;
                usedImage = true;
            }
        }

        // This also clears any image left by an earlier Show for a different platform.
        if (!usedImage)
        {
            BadgeImage.Visibility = Visibility.Collapsed;
            BadgeLetter.Text = badgeName;
            BadgeLetter.Visibility = Visibility.Visible;
        }
    }

    private static Color ParseColor(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    // Turns the platform string ("Steam", "Epic", "gog", "xbox", ...) into
    // the human-readable store name the body copy speaks in ("Steam",
    // "Epic Games", "GOG", "Xbox / Microsoft Store", ...). Anything
    // unrecognised is used as given, and a blank platform falls back to
    // a generic "store" term rather than echoing nothing.
    private static string ResolvePlatformDisplay(string platform) =>
        (platform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "steam" => "Steam",
            "epic" => "Epic Games",
            "gog" => "GOG",
            "xbox" => "Xbox / Microsoft Store",
            "ea" => "EA",
            "valdemex" => "Valdemex",
            "battlenet" => "Battle.net",
            "itch" => "itch.io",
            "riot" => "Riot Client",
            "psn" => "PlayStation",
            _ => string.IsNullOrWhiteSpace(platform) ? LocalizationManager.Tr("Store") : platform,
        };

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_downloadUrl))
        {
            try
            {
                // Opened through the app's link router.
                AppLinkRouter.Open(_downloadUrl);
            }
            catch { }
        }

        // The card closes on DOWNLOAD even when there is no link or opening it failed.
        CloseCard();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseCard();
    }
}
