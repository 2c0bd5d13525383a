/*
 * Refreshes one game's metadata in place and reports what changed. It first saves the current
 * descriptions as candidates, then clears them along with the attempted flags and the give-up
 * policy. It then runs a fixed chain of sources: the installed-games enricher with the stored Xbox
 * and Epic credentials, a Steam details lookup, FetchIgdbMetadataAsync, a release-date fallback
 * and a Metacritic lookup; every step after the enricher runs only while its fields are still
 * empty or "N/A". Hero art and the logo are healed next, and image paths are pointed at files in
 * the game's image folder. Finally the longest description candidate is written back. Every step
 * swallows its own exceptions, so a failing source just leaves its fields unchanged.
 */
using System.Collections.Generic;
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform;

public sealed class SingleGameMetadataRefresher
{
    /// <summary>
    /// Credentials are held only so BuildEnricher can hand them to each new enricher.
    /// </summary>
    private readonly string _xboxXuid;
    private readonly string _xboxAuthHeader;
    private readonly string _epicAccessToken;

    public SingleGameMetadataRefresher(string xboxXuid, string xboxAuthHeader, string epicAccessToken)
    {
        // Null becomes an empty string, so the credential callbacks never return null.
        _xboxXuid = xboxXuid ?? string.Empty;
        _xboxAuthHeader = xboxAuthHeader ?? string.Empty;
        _epicAccessToken = epicAccessToken ?? string.Empty;
    }

    /// <summary>
    /// A null game or a blank name returns an empty result and touches nothing. Cancellation is
    /// checked only between steps, and only hero-art healing receives the token, so a lookup
    /// already running finishes before the check. Every cancel path calls ApplyBestDescription
    /// first, so text cleared below is never lost.
    /// </summary>
    public async Task<SingleGameMetadataRefreshResult> RefreshAsync(
        GameData game,
        Action<string>? progress = null,
        CancellationToken token = default)
    {
        var result = new SingleGameMetadataRefreshResult();
        if (game is null || string.IsNullOrWhiteSpace(game.Name))
            return result;

        var descriptionCandidates = new List<string>();
        AddDescriptionCandidate(descriptionCandidates, game.LongDescription);
        AddDescriptionCandidate(descriptionCandidates, game.Description);
        AddDescriptionCandidate(descriptionCandidates, game.BlurbDescription);

        int blanksBefore = CountBlankFields(game);
        try
        {
            // Clears the attempted flags and rearms the give-up policy before any lookup runs, so
            // the steps below start with no earlier attempt recorded. Blanking the three
            // descriptions lets the sources write fresh text, while the old text survives as
            // candidates.
            game.HasCustomDescription = false;
            game.MetadataEnrichmentAttempted = false;
            game.HeroArtHealAttempted = false;
            game.LogoFetchAttempted = false;
            MetadataFillGiveUpPolicy.Rearm(game);
            game.Description = string.Empty;
            game.LongDescription = string.Empty;
            game.BlurbDescription = string.Empty;
        }
        catch
        {
        }

        // An early cancel here puts the captured descriptions back before returning.
        if (token.IsCancellationRequested)
        {
            ApplyBestDescription(game, descriptionCandidates, result);
            return result;
        }

        Report(LocalizationManager.Tr("Loading metadata..."));
        try
        {
            // A fresh enricher is built on every call. A failure in FlushPendingContributionsAsync
            // is ignored on its own and does not undo what EnrichAsync already wrote to the game.
            var enricher = BuildEnricher();
            await enricher.EnrichAsync(game).ConfigureAwait(false);
            try
            {
                await enricher.FlushPendingContributionsAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
        catch
        {
        }

        // Whatever the enricher wrote now joins the candidates; the blurb is not read here.
        AddDescriptionCandidate(descriptionCandidates, game.LongDescription);
        AddDescriptionCandidate(descriptionCandidates, game.Description);

        if (token.IsCancellationRequested)
        {
            ApplyBestDescription(game, descriptionCandidates, result);
            return result;
        }

        // Because the description was cleared above, this is true even when all nine tracked
        // fields are filled, unless the enricher wrote a description that is not a placeholder.
        if (AnyTrackedFieldBlank(game))
        {
            try
            {
                // FillBlanksFromSteamDetails only writes to fields that are still blank, so values
                // from the enricher are never overwritten.
                var details = await GameMetadataResolver.FetchAsync(game.Name).ConfigureAwait(false);
                if (details is not null)
                    FillBlanksFromSteamDetails(game, details, descriptionCandidates);
            }
            catch
            {
            }
        }

        // Runs only when developer, genre or publisher is still missing; any description it sets
        // is added as a candidate and does not replace the others directly.
        if (IsEmptyOrNa(game.Developer) || IsEmptyOrNa(game.Genre) || IsEmptyOrNa(game.Publisher))
        {
            try
            {
                var imageManager = new GameImageManager();
                await imageManager.FetchIgdbMetadataAsync(game).ConfigureAwait(false);
                AddDescriptionCandidate(descriptionCandidates, game.Description);
                AddDescriptionCandidate(descriptionCandidates, game.LongDescription);
            }
            catch
            {
            }
        }

        if (IsEmptyOrNa(game.ReleaseDate))
        {
            try
            {
                // The lookup is called with the name only, passing two empty strings. The year is
                // set only when a usable date also came back, so the date and year are never left
                // out of step by a year-only answer.
                var (releaseDate, releaseYear) = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(
                    game.Name, "", "").ConfigureAwait(false);
                if (!IsEmptyOrNa(releaseDate))
                {
                    game.ReleaseDate = releaseDate;
                    if (!string.IsNullOrWhiteSpace(releaseYear))
                        game.ReleaseYear = releaseYear;
                }
            }
            catch
            {
            }
        }

        // MetacriticCheckedUtc is stamped even when no score is found, as long as the call does
        // not throw.
        if (IsEmptyOrNa(game.MetacriticScore))
        {
            try
            {
                var imageManager = new GameImageManager();
                var score = await imageManager.FetchIgdbMetacriticScoreAsync(game.Name).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(score))
                    game.MetacriticScore = score;
                game.MetacriticCheckedUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        if (token.IsCancellationRequested)
        {
            ApplyBestDescription(game, descriptionCandidates, result);
            return result;
        }

        Report(LocalizationManager.Tr("Checking artwork"));
        try
        {
            // The token goes into the healer, so it may stop part-way; a throw leaves
            // HeroArtImproved false.
            result.HeroArtImproved = await HeroArtHealService.TryHealAsync(game, token).ConfigureAwait(false);
        }
        catch
        {
        }

        if (token.IsCancellationRequested)
        {
            ApplyBestDescription(game, descriptionCandidates, result);
            return result;
        }

        Report(LocalizationManager.Tr("Checking logos"));
        try
        {
            // Runs after the hero-art step and before ResolveImagePaths, so a logo saved here is
            // already on disk when paths are resolved.
            result.LogoAdded = await HealLogoAsync(game).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            ResolveImagePaths(game);
        }
        catch
        {
        }

        ApplyBestDescription(game, descriptionCandidates, result);

        try
        {
            game.MetadataEnrichmentAttempted = true;
        }
        catch
        {
        }

        int blanksAfter = CountBlankFields(game);
        // Only the nine tracked fields count, and the description does not. Example: 4 blank
        // before and 1 blank after gives 3. Math.Max keeps the count at 0 if more fields end up
        // blank than before.
        result.FieldsFilled = Math.Max(0, blanksBefore - blanksAfter);
        return result;

        // A throwing progress callback is ignored, so the UI cannot abort the refresh.
        void Report(string message)
        {
            try
            {
                progress?.Invoke(message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The credentials are copied into locals, and the callbacks return those values as they were
    /// when the enricher was built.
    /// </summary>
    private InstalledGamesMetadataEnricher BuildEnricher()
    {
        var enricher = new InstalledGamesMetadataEnricher(new SteamManager());
        var xuid = _xboxXuid;
        var header = _xboxAuthHeader;
        var epicToken = _epicAccessToken;
        enricher.ConfigureXboxCredentials(() => (xuid, header));
        enricher.ConfigureEpicCredentials(() => epicToken);
        return enricher;
    }

    /// <summary>
    /// Tries three options in order. A real logo already on disk means the path is set and false is
    /// returned. A preserved original that restores gives true. Otherwise a transparent logo is
    /// fetched. It returns true only when a logo was added. LogoFetchAttempted ends up true only
    /// after a failed fetch, and any exception returns false.
    /// </summary>
    private static async Task<bool> HealLogoAsync(GameData game)
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var existingAbsolute = Path.Combine(baseDir, ImageStorageService.RootLogoRelativePath(game.Name));
            // A file that GeneratedGameArtService marks as generated does not count as a real
            // logo, so it can be replaced.
            bool hasReal = File.Exists(existingAbsolute) && !GeneratedGameArtService.IsGenerated(existingAbsolute);
            if (hasReal)
            {
                game.LogoFetchAttempted = false;
                game.LogoImagePath = ImageStorageService.RootLogoRelativePath(game.Name);
                return false;
            }

            if (ImageStorageService.HasPreservedOriginalLogo(game.Name)
                && ImageStorageService.TryRestoreOriginalRootLogo(game.Name))
            {
                game.LogoImagePath = ImageStorageService.RootLogoRelativePath(game.Name);
                game.LogoFetchAttempted = false;
                return true;
            }

            // Only a positive integer is passed on. Example: "570" gives 570, while "0", "" or
            // "abc" gives null and the fetch relies on the name alone.
            int? appId = int.TryParse(game.AppId, out var parsedAppId) && parsedAppId > 0 ? parsedAppId : null;
            var got = await GameImageFetcher.FetchTransparentLogoAsync(game.Name, appId).ConfigureAwait(false);
            game.LogoFetchAttempted = !got;
            if (got)
                game.LogoImagePath = ImageStorageService.RootLogoRelativePath(game.Name);
            return got;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The order sets precedence: if both logo.png and logo.jpg exist, FindImagePath returns the
    /// .png.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".webp" };

    /// <summary>
    /// Cover, header and background are overwritten whenever a matching file exists. The custom
    /// background and the logo are set only when they are blank, so a user choice or the path set
    /// by HealLogoAsync is kept. The row thumbnail is regenerated when it is empty, missing on disk
    /// or a placeholder, using the portrait first, then the background, then the wide image.
    /// </summary>
    private static void ResolveImagePaths(GameData game)
    {
        var folder = GameImageFolder(game.Name);
        var portrait = FindImagePath(folder, "portrait");
        var wide = FindImagePath(folder, "wide");
        var background = FindImagePath(folder, "background");
        var logo = FindImagePath(folder, "logo");

        if (!string.IsNullOrEmpty(portrait))
            game.CoverImagePath = ToRelative(portrait);
        if (!string.IsNullOrEmpty(wide))
            game.HeaderImagePath = ToRelative(wide);
        if (!string.IsNullOrEmpty(background))
        {
            game.BackgroundImagePath = ToRelative(background);
            if (string.IsNullOrWhiteSpace(game.CustomBackgroundImagePath))
                game.CustomBackgroundImagePath = ToRelative(background);
        }
        if (!string.IsNullOrEmpty(logo) && string.IsNullOrWhiteSpace(game.LogoImagePath))
            game.LogoImagePath = ToRelative(logo);

        bool thumbHealthy = !string.IsNullOrWhiteSpace(game.RowThumbnailPath)
            && FileExistsRelOrAbs(game.RowThumbnailPath)
            && !InstalledGamesMetadataEnricher.IsPlaceholderThumb(game.RowThumbnailPath);
        if (!thumbHealthy)
        {
            var thumbSource = FirstExisting(portrait, background, wide);
            if (!string.IsNullOrEmpty(thumbSource))
            {
                try
                {
                    var thumb = ImageStorageService.GenerateAndSaveRowThumbnail(thumbSource, game.Name);
                    if (!string.IsNullOrWhiteSpace(thumb))
                        game.RowThumbnailPath = thumb;
                }
                catch
                {
                }
            }
        }
    }

    private static string GameImageFolder(string name)
    {
        // Splitting on the invalid file-name characters and joining with "_" replaces each one
        // with an underscore. Example on Windows: "Foo: Bar" becomes "Foo_ Bar". Trim removes
        // spaces only at the ends.
        var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars())).Trim();
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safe);
    }

    /// <summary>
    /// Returns the full path of the first existing file for that base name, or null if none exists.
    /// </summary>
    private static string? FindImagePath(string folder, string baseName)
    {
        foreach (var ext in ImageExtensions)
        {
            var path = Path.Combine(folder, baseName + ext);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    private static string? FirstExisting(params string?[] paths)
    {
        foreach (var path in paths)
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return path;
        return null;
    }

    /// <summary>
    /// A relative path is resolved against the application base directory; a malformed path returns
    /// false instead of throwing.
    /// </summary>
    private static bool FileExistsRelOrAbs(string path)
    {
        try
        {
            var full = Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            return File.Exists(full);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the base-directory prefix, compared case-insensitively, and any leading slashes.
    /// Example: with base "C:\App\", "C:\App\data\img\X\logo.png" becomes "data\img\X\logo.png". A
    /// path outside the base comes back unchanged.
    /// </summary>
    private static string ToRelative(string fullPath)
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(baseDir.Length).TrimStart('\\', '/');
        }
        catch
        {
        }
        return fullPath;
    }

    /// <summary>
    /// HTML is stripped and the text trimmed before the placeholder check, so markup-only text is
    /// dropped. Duplicates are allowed here; ApplyBestDescription removes them.
    /// </summary>
    private static void AddDescriptionCandidate(List<string> candidates, string? raw)
    {
        try
        {
            var clean = UtilityHelpers.StripHtmlTags(raw ?? string.Empty).Trim();
            if (InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(clean))
                return;
            candidates.Add(clean);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The result gets the distinct candidates, compared case-insensitively and sorted longest
    /// first. The winner is picked from the raw list with a strict "greater than", so among equal
    /// lengths the earliest candidate wins, which makes pre-refresh text win ties. With no
    /// candidates, the game's fields are left as they are and only result.Description is filled.
    /// </summary>
    private static void ApplyBestDescription(GameData game, List<string> candidates, SingleGameMetadataRefreshResult result)
    {
        try
        {
            var distinct = new List<string>();
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                bool dup = false;
                foreach (var d in distinct)
                    if (string.Equals(d, c, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) distinct.Add(c);
            }
            distinct.Sort((a, b) => b.Length.CompareTo(a.Length));
            result.DescriptionCandidates = distinct;

            string best = string.Empty;
            foreach (var c in candidates)
                if (c.Length > best.Length) best = c;
            if (string.IsNullOrWhiteSpace(best))
            {
                result.Description = UtilityHelpers.StripHtmlTags(game.LongDescription ?? game.Description ?? string.Empty).Trim();
                return;
            }

            game.LongDescription = best;
            game.Description = best;
            game.BlurbDescription = best;
            result.Description = best;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The nine fields that both the blank check and the fill count read, so the two always agree;
    /// description fields are not included.
    /// </summary>
    private static IEnumerable<string?> TrackedFields(GameData game)
    {
        yield return game.Developer;
        yield return game.Publisher;
        yield return game.Genre;
        yield return game.ReleaseDate;
        yield return game.MetacriticScore;
        yield return game.GamePrice;
        yield return game.GameWebsite;
        yield return game.ControllerSupport;
        yield return game.GameMode;
    }

    private static bool AnyTrackedFieldBlank(GameData game)
    {
        foreach (var value in TrackedFields(game))
            if (IsEmptyOrNa(value)) return true;
        return InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(game.Description);
    }

    private static int CountBlankFields(GameData game)
    {
        int blanks = 0;
        foreach (var value in TrackedFields(game))
            if (IsEmptyOrNa(value)) blanks++;
        return blanks;
    }

    /// <summary>
    /// Tracked fields are filled only when empty or "N/A", the news and article text only when
    /// blank, and dates only when they still hold the default value. SupportsPlayingTogether can be
    /// switched on but never off. The Steam description becomes a candidate and is not written to
    /// the game directly.
    /// </summary>
    private static void FillBlanksFromSteamDetails(GameData game, SteamMetadataHelper.SteamGameDetails details, List<string> descriptionCandidates)
    {
        if (IsEmptyOrNa(game.Developer) && !string.IsNullOrWhiteSpace(details.Developer))
            game.Developer = details.Developer;
        if (IsEmptyOrNa(game.Publisher) && !string.IsNullOrWhiteSpace(details.Publisher))
            game.Publisher = details.Publisher;
        if (IsEmptyOrNa(game.Genre) && !string.IsNullOrWhiteSpace(details.Genre))
            game.Genre = details.Genre;
        if (IsEmptyOrNa(game.ReleaseDate) && !string.IsNullOrWhiteSpace(details.ReleaseDate))
            game.ReleaseDate = details.ReleaseDate;
        if (IsEmptyOrNa(game.MetacriticScore) && !string.IsNullOrWhiteSpace(details.MetacriticScore))
            game.MetacriticScore = details.MetacriticScore;
        if (IsEmptyOrNa(game.GamePrice) && !string.IsNullOrWhiteSpace(details.GamePrice))
            game.GamePrice = details.GamePrice;
        if (IsEmptyOrNa(game.GameWebsite) && !string.IsNullOrWhiteSpace(details.GameWebsite))
            game.GameWebsite = details.GameWebsite;
        if (IsEmptyOrNa(game.ControllerSupport) && !string.IsNullOrWhiteSpace(details.ControllerSupport))
            game.ControllerSupport = details.ControllerSupport;
        if (IsEmptyOrNa(game.GameMode) && !string.IsNullOrWhiteSpace(details.GameMode))
            game.GameMode = details.GameMode;

        if (details.SupportsPlayingTogether)
            game.SupportsPlayingTogether = true;
        if (string.IsNullOrWhiteSpace(game.GameModes) && !string.IsNullOrWhiteSpace(details.GameModes))
            game.GameModes = details.GameModes;
        if (string.IsNullOrWhiteSpace(game.NewsHeadline) && !string.IsNullOrWhiteSpace(details.NewsHeadline))
            game.NewsHeadline = details.NewsHeadline;
        if (string.IsNullOrWhiteSpace(game.NewsLink) && !string.IsNullOrWhiteSpace(details.NewsLink))
            game.NewsLink = details.NewsLink;
        if (string.IsNullOrWhiteSpace(game.LatestNewsDescription) && !string.IsNullOrWhiteSpace(details.LatestNewsDescription))
            game.LatestNewsDescription = details.LatestNewsDescription;
        if (string.IsNullOrWhiteSpace(game.LatestArticleHeadline) && !string.IsNullOrWhiteSpace(details.LatestArticleHeadline))
            game.LatestArticleHeadline = details.LatestArticleHeadline;
        if (string.IsNullOrWhiteSpace(game.LatestArticleLink) && !string.IsNullOrWhiteSpace(details.LatestArticleLink))
            game.LatestArticleLink = details.LatestArticleLink;
        if (string.IsNullOrWhiteSpace(game.LatestArticleDescription) && !string.IsNullOrWhiteSpace(details.LatestArticleDescription))
            game.LatestArticleDescription = details.LatestArticleDescription;
        if (game.NewsDate == default && details.NewsDate != default)
            game.NewsDate = details.NewsDate;
        if (game.LatestArticleDate == default && details.LatestArticleDate != default)
            game.LatestArticleDate = details.LatestArticleDate;

        AddDescriptionCandidate(descriptionCandidates, details.Description);
    }

    /// <summary>
    /// " n/a " counts as blank because the value is trimmed and compared without regard to case.
    /// </summary>
    private static bool IsEmptyOrNa(string? value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
}
