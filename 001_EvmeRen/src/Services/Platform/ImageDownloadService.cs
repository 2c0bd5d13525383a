/*
 * Downloads game images and store metadata over HTTP, and picks which local image becomes a game's
 * cover. FetchAndSaveImageAsync decodes downloaded bytes into a frozen bitmap and passes it to
 * ImageStorageService for saving, returning the saved path or null.
 * DownloadAdditionalMetadataForGameAsync queries the Steam store API first and FreeToGame second.
 * It pulls fields out of the raw JSON text by string search and returns the values without writing
 * them to the game. LoadAllImagesForGame tries local sources in a fixed priority (custom cover,
 * stored cover path, a conventional folder path, header, capsule, placeholder) and writes the
 * result to the game's Cover and path properties, catching exceptions at each step so a failure
 * falls through to the next source.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Holds no state besides the shared client field; each method works only on its arguments and the
/// GameData it is given.
/// </summary>
public static class ImageDownloadService
{
    /// <summary>
    /// Taken from HttpClientService once, when the type is initialized; both download methods send
    /// their requests through this client.
    /// </summary>
    private static readonly HttpClient httpClient = HttpClientService.Client;

    /// <summary>
    /// Passes gameName, imageType, extension and apiSource unchanged to
    /// ImageStorageService.SaveImageToTypeFolder and returns the path it gives back, or null when
    /// the download, decode or save throws.
    /// </summary>
    public static async Task<string?> FetchAndSaveImageAsync(string imageUrl, string gameName, string imageType, string extension, string? apiSource = null)
    {
        try
        {
            // GetByteArrayAsync throws on a network failure or a non-success status; the catch
            // below turns that into null.
            byte[] imageBytes = await httpClient.GetByteArrayAsync(imageUrl);

            // Decode inside the decode gate.
            var bitmapImage = ImageDecodeGate.Run(() =>
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                using (var mem = new MemoryStream(imageBytes))
                {
                    bitmap.BeginInit();
                    bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                    // OnLoad makes EndInit read the whole stream into the bitmap, which is why the
                    // MemoryStream can be disposed right after EndInit without breaking later use
                    // of the image.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = mem;
                    bitmap.EndInit();
                }
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that decoded it, so it can be handed on after the await.
                bitmap.Freeze();
                return bitmap;
            });

            string savedPath = ImageStorageService.SaveImageToTypeFolder(bitmapImage, gameName, imageType, extension, apiSource);
            return savedPath;
        }
        catch (System.Exception)
        {
            // Any failure, including bytes that are not a decodable image, yields null instead of
            // an exception.
            return null;
        }
    }

    /// <summary>
    /// Downloads additional metadata (description, genre, release date) from Steam and FreeToGame APIs.
    /// Each metadata item uses the highest quality source available.
    /// </summary>
    public static async Task<(string? description, string? genre, string? releaseDate, string? completionTime)> DownloadAdditionalMetadataForGameAsync(GameData game)
    {
        // A game with no name gets no lookups at all, even when it has an App ID.
        if (string.IsNullOrEmpty(game.Name))
            return (null, null, null, null);

        string? description = null;
        string? genre = null;
        string? releaseDate = null;
        string? completionTime = null;
        string gameName = game.Name;

        // Check if we need to download any metadata
        bool needsDescription = string.IsNullOrEmpty(game.Description) || game.Description?.Split(' ').Length < 20;
        bool needsGenre = string.IsNullOrEmpty(game.Genre);
        bool needsReleaseDate = string.IsNullOrEmpty(game.ReleaseDate);
        bool needsCompletionTime = string.IsNullOrEmpty(game.CompletionTime);

        // A description counts as missing when it is empty or splits into fewer than 20
        // space-separated words; for example, "A fun shooter" gives 3 pieces and is refetched.
        // When nothing is missing, no request is made.
        if (!needsDescription && !needsGenre && !needsReleaseDate && !needsCompletionTime)
            return (null, null, null, null); // All metadata already filled

        // First, try Steam API if we have an App ID (higher quality data)
        if (!string.IsNullOrEmpty(game.AppId))
        {
            // Any exception in this block ends the Steam step, whether it comes from the request
            // or from a search that runs off the text. Values already assigned stay set, and
            // FreeToGame is still tried.
            try
            {
                // l=english asks Steam for English text; the App ID is inserted exactly as stored.
                string url = $"https://store.steampowered.com/api/appdetails?appids={game.AppId}&l=english";
                string jsonResponse = await httpClient.GetStringAsync(url);

                // Parse description (short_description from Steam API - comprehensive)
                if (needsDescription)
                {
                    // A match at index 0 is treated as not found, which does not matter here
                    // because a JSON response starts with '{'.
                    int descIndex = jsonResponse.IndexOf("\"short_description\":");
                    if (descIndex > 0)
                    {
                        // The key literal is 20 characters long, so the search from descIndex + 20
                        // finds the value's opening quote, and + 1 steps past it. For
                        // "short_description":"A space game", this yields A space game, ending at
                        // the next double quote; escape sequences stay as raw text.
                        descIndex = jsonResponse.IndexOf("\"", descIndex + 20) + 1;
                        int descEndIndex = jsonResponse.IndexOf("\"", descIndex);
                        if (descEndIndex > descIndex)
                        {
                            description = jsonResponse.Substring(descIndex, descEndIndex - descIndex);
                        }
                    }
                }

                // Parse release_date (Steam uses date field in release_date object)
                if (string.IsNullOrEmpty(game.ReleaseDate))
                {
                    int releaseIndex = jsonResponse.IndexOf("\"release_date\":");
                    if (releaseIndex > 0)
                    {
                        // Only the text up to the first '}' after the key is examined, so the date
                        // search stays inside the release_date object. If no '{' follows, the -1
                        // start makes the next IndexOf throw, and the catch ends the Steam step.
                        int releaseObjStart = jsonResponse.IndexOf("{", releaseIndex);
                        int releaseObjEnd = jsonResponse.IndexOf("}", releaseObjStart);
                        if (releaseObjEnd > releaseObjStart)
                        {
                            string releaseObj = jsonResponse.Substring(releaseObjStart, releaseObjEnd - releaseObjStart + 1);
                            int dateIndex = releaseObj.IndexOf("\"date\":");
                            if (dateIndex > 0)
                            {
                                // "date": is 7 characters, so searching from dateIndex + 7 finds
                                // the quote that opens the date value.
                                dateIndex = releaseObj.IndexOf("\"", dateIndex + 7) + 1;
                                int dateEndIndex = releaseObj.IndexOf("\"", dateIndex);
                                if (dateEndIndex > dateIndex)
                                {
                                    releaseDate = releaseObj.Substring(dateIndex, dateEndIndex - dateIndex);
                                }
                            }
                        }
                    }
                }

                // Parse genres (Steam genres -> first description)
                if (string.IsNullOrEmpty(game.Genre))
                {
                    int genreIndex = jsonResponse.IndexOf("\"genres\":");
                    if (genreIndex > 0)
                    {
                        // The first ']' after the key bounds the array, so the loop below sees
                        // only the genre entries.
                        int genreArrayStart = jsonResponse.IndexOf("[", genreIndex);
                        int genreArrayEnd = jsonResponse.IndexOf("]", genreArrayStart);
                        if (genreArrayEnd > genreArrayStart)
                        {
                            string genreArray = jsonResponse.Substring(genreArrayStart, genreArrayEnd - genreArrayStart + 1);
                            var genreNames = new List<string>();
                            int searchIndex = 0;
                            // Each pass takes one description value and moves searchIndex past its
                            // closing quote. For
                            // [{"id":"1","description":"Action"},{"id":"25","description":"Adventure"}],
                            // the result is "Action, Adventure".
                            while (genreArray.IndexOf("\"description\":", searchIndex) > 0)
                            {
                                // The key is 14 characters, so + 15 also skips the value's opening
                                // quote; this relies on there being no space after the colon.
                                int genreDescStart = genreArray.IndexOf("\"description\":", searchIndex) + 15;
                                int genreDescEnd = genreArray.IndexOf("\"", genreDescStart);
                                if (genreDescEnd > genreDescStart)
                                {
                                    genreNames.Add(genreArray.Substring(genreDescStart, genreDescEnd - genreDescStart));
                                    searchIndex = genreDescEnd + 1;
                                }
                                else
                                {
                                    // Stops on an empty value or a missing closing quote and keeps
                                    // the names gathered so far.
                                    break;
                                }
                            }
                            if (genreNames.Count > 0)
                            {
                                genre = string.Join(", ", genreNames);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        // Then try FreeToGame API
        // FreeToGame provides comprehensive descriptions
        try
        {
            // This request runs whether or not the Steam step succeeded or filled anything.
            string cleanedName = UtilityHelpers.CleanGameName(gameName);
            string url = $"https://www.freetogame.com/api/games?title={cleanedName}";
            string jsonResponse = await httpClient.GetStringAsync(url);

            // Parse description from FreeToGame (more comprehensive than Steam's short description)
            if (string.IsNullOrEmpty(description) || description.Split(' ').Length < 20)
            {
                // The first short_description in the response is used. Here the search starts one
                // character earlier, at the colon, which still finds the same opening quote.
                int descIndex = jsonResponse.IndexOf("\"short_description\":");
                if (descIndex > 0)
                {
                    descIndex = jsonResponse.IndexOf("\"", descIndex + 19) + 1;
                    int descEndIndex = jsonResponse.IndexOf("\"", descIndex);
                    if (descEndIndex > descIndex)
                    {
                        // The replacement compares word counts: a 12-word Steam text loses to a
                        // 30-word FreeToGame text but is kept against one of 12 words or fewer.
                        string foundDescription = jsonResponse.Substring(descIndex, descEndIndex - descIndex);
                        // Only use FreeToGame description if it's better (longer) than Steam's
                        if (!string.IsNullOrEmpty(foundDescription) && (description == null || foundDescription.Split(' ').Length > description.Split(' ').Length))
                        {
                            description = foundDescription;
                        }
                    }
                }
            }

            // Parse genre if not already found from Steam
            if (string.IsNullOrEmpty(genre))
            {
                // "genre": is 8 characters, so the search from genreIndex + 8 finds the value's
                // opening quote. The first match is taken as a single string, unlike Steam's
                // joined list.
                int genreIndex = jsonResponse.IndexOf("\"genre\":");
                if (genreIndex > 0)
                {
                    genreIndex = jsonResponse.IndexOf("\"", genreIndex + 8) + 1;
                    int genreEndIndex = jsonResponse.IndexOf("\"", genreIndex);
                    if (genreEndIndex > genreIndex)
                    {
                        genre = jsonResponse.Substring(genreIndex, genreEndIndex - genreIndex);
                    }
                }
            }

            // Parse release date if not already found from Steam
            if (string.IsNullOrEmpty(releaseDate))
            {
                int releaseIndex = jsonResponse.IndexOf("\"release_date\":");
                if (releaseIndex > 0)
                {
                    // The 15-character key plus 14 lands on its colon, so the next quote opens the
                    // value. The date is returned in whatever text form the service sends.
                    releaseIndex = jsonResponse.IndexOf("\"", releaseIndex + 14) + 1;
                    int releaseEndIndex = jsonResponse.IndexOf("\"", releaseIndex);
                    if (releaseEndIndex > releaseIndex)
                    {
                        releaseDate = jsonResponse.Substring(releaseIndex, releaseEndIndex - releaseIndex);
                    }
                }
            }
        }
        catch (System.Exception)
        {
        }

        // Fields that were not found stay null; the caller decides whether to copy the results
        // into the game.
        return (description, genre, releaseDate, completionTime);
    }

    /// <summary>
    /// Loads all images for a game from the database and saves them as physical files.
    /// </summary>
    public static void LoadAllImagesForGame(GameData game)
    {
        // Replaces each character that is invalid in file names with '_', so "Foo: Bar?" becomes
        // "Foo_ Bar_". game.Name must be non-null, because the fold calls Replace on it and no
        // catch covers this line.
        string gameFolderName = System.Linq.Enumerable.Aggregate(System.IO.Path.GetInvalidFileNameChars(), game.Name, (current, c) => current.Replace(c.ToString(), "_"));
        // customCoverLoaded stops the folder lookup below from running, and usingPlaceholder lets
        // the header and capsule fallbacks replace a placeholder cover.
        bool customCoverLoaded = false;
        bool usingPlaceholder = false;

        // Check for custom cover first (highest priority)
        if (!string.IsNullOrEmpty(game.CustomCoverImagePath))
        {
            try
            {
                // Path.Combine returns the second argument unchanged when it is rooted, so
                // absolute custom paths also resolve.
                string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.CustomCoverImagePath);
                if (File.Exists(fullPath))
                {
                    // Cache keys carry a source prefix, so the same path loaded as custom, stored,
                    // header or capsule cover gets a distinct key; every cover decodes at width
                    // 150.
                    string cacheKey = "cover_custom_" + game.CustomCoverImagePath;
                    game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromFile(fullPath, decodeWidth: 150), 150);
                    ImageStorageService.LoadCoverImageForRow(game);
                    // Set only when the file exists. If the custom file is missing, the
                    // stored-cover branch is skipped because it is an else, so only the later
                    // blocks can supply a cover.
                    customCoverLoaded = true;
                }
            }
            catch (System.Exception) { }
        }
        // Otherwise, use existing cover images if available
        else if (!string.IsNullOrEmpty(game.CoverImagePath))
        {
            try
            {
                // Try to use existing cover image path directly (could be bundled or file path)
                string fullPath;
                // A pack URI stored by the placeholder step below is neither rooted nor a file, so
                // File.Exists fails for it and Cover is left unchanged here.
                if (Path.IsPathRooted(game.CoverImagePath))
                {
                    fullPath = game.CoverImagePath;
                }
                else
                {
                    // Relative path - combine with base directory
                    fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.CoverImagePath);
                }

                if (File.Exists(fullPath))
                {
                    string cacheKey = "cover_" + game.CoverImagePath;
                    game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromFile(fullPath, decodeWidth: 150), 150);
                    // Generate thumbnail for row view
                    ImageStorageService.LoadCoverImageForRow(game);
                }
            }
            catch (System.Exception) { }
        }

        // This runs only when no cover path is stored and no custom cover was loaded. After it
        // sets a path or the placeholder URI, later calls skip this block.
        if (string.IsNullOrEmpty(game.CoverImagePath) && !customCoverLoaded)
        {
            try
            {
                // Try to find cover image in new simplified structure: Data/img/{GameName}/cover/{GameName}.jpg
                string newPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "img", gameFolderName, "cover", gameFolderName + ".jpg");

                // The sanitized name is used for both the folder and the file, for example
                // Data/img/Foo_ Bar_/cover/Foo_ Bar_.jpg under the application folder.
                if (File.Exists(newPath))
                {
                    // Found cover in new structure - load it
                    string cacheKey = "cover_autoload_" + gameFolderName;
                    game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromFile(newPath, decodeWidth: 150), 150);
                    // The path is stored relative to the application folder, matching how the
                    // branches above resolve stored paths; the row thumbnail is then generated
                    // from the absolute form.
                    game.CoverImagePath = Path.Combine("Data", "img", gameFolderName, "cover", gameFolderName + ".jpg");
                    string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.CoverImagePath);
                    game.RowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(fullPath, game.Name);
                    ImageStorageService.LoadCoverImageForRow(game);
                }
                else
                {
                    // No cover found - use placeholder
                    string placeholderUri = "pack://application:,,,/img/placeholder_portrait.png";
                    try
                    {
                        string cacheKey = "cover_placeholder";
                        game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromUri(placeholderUri, decodeWidth: 150), 150);
                        usingPlaceholder = true;

                        // Don't generate a new thumbnail for the placeholder, just use it directly
                        game.CoverImagePath = placeholderUri;
                        game.RowThumbnailPath = null;
                    }
                    catch (System.Exception) { }
                }
            }
            catch (System.Exception) { }
        }

        // Only use header/capsule as fallback if cover wasn't loaded
        if ((game.Cover == null || usingPlaceholder) && !string.IsNullOrEmpty(game.HeaderImagePath))
        {
            try
            {
                // The header replaces a missing or placeholder cover. usingPlaceholder is cleared
                // on success, so the capsule block leaves the header image in place.
                string headerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.HeaderImagePath);
                if (File.Exists(headerPath))
                {
                    string cacheKey = "cover_header_" + game.HeaderImagePath;
                    game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromFile(headerPath, decodeWidth: 150), 150);
                    ImageStorageService.LoadCoverImageForRow(game);
                    usingPlaceholder = false;
                }
            }
            catch (System.Exception) { }
        }

        // The capsule is the last file source and runs only when neither a cover nor a header
        // produced a real image.
        if ((game.Cover == null || usingPlaceholder) && !string.IsNullOrEmpty(game.CapsuleImagePath))
        {
            try
            {
                string capsulePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.CapsuleImagePath);
                if (File.Exists(capsulePath))
                {
                    string cacheKey = "cover_capsule_" + game.CapsuleImagePath;
                    game.Cover = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromFile(capsulePath, decodeWidth: 150), 150);
                    ImageStorageService.LoadCoverImageForRow(game);
                }
            }
            catch (System.Exception) { }
        }

        // Ensure Cover is never null - use placeholder if no images found
        if (game.Cover == null)
        {
            try
            {
                string placeholderUri = "pack://application:,,,/img/placeholder_portrait.png";
                // Uses the same cover_placeholder key as the earlier placeholder step, but unlike
                // that step it leaves CoverImagePath and RowThumbnailPath untouched.
                game.Cover = ImageCacheService.GetOrLoad("cover_placeholder", () => GatedBitmap.FromUri(placeholderUri, decodeWidth: 150), 150);
            }
            catch (System.Exception) { }
        }
    }
}
