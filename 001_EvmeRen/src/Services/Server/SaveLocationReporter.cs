/*
 * Turns a folder the user picked into a portable save-path template and posts it, with details
 * identifying the game, to the lookup service. Tokenize matches the path against well-known
 * Windows folders from BuildRoots and keeps the longest matching root. It swaps that root for a
 * placeholder such as <winDocuments> and replaces segments equal to the OS user name.
 * ReportManualFolder calls Tokenize and needs an access token from the auth bridge. It then
 * gathers app id, normalized title and install folder name and sends a bearer-authenticated form
 * POST on a background task, swallowing exceptions throughout.
 */
using System.IO;
using System.Net.Http;
using EvmeRen.Models;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;

namespace EvmeRen.Services.Server;

public sealed class SaveLocationReporter
{
    /// <summary>
    /// These known-folder ids cover Saved Games and LocalLow, which Environment.SpecialFolder does
    /// not expose.
    /// </summary>
    private static readonly Guid FOLDERID_SavedGames = new("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");
    private static readonly Guid FOLDERID_LocalAppDataLow = new("A520A1A4-1780-4FF6-BD18-167343C5AF16");
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    /// <summary>
    /// Returns the path, or null when the shell call fails or throws; the shell allocates the
    /// string, so it is freed in finally after being copied, on success too.
    /// </summary>
    private static string? GetKnownFolder(Guid id)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out ptr) == 0 && ptr != IntPtr.Zero)
                return Marshal.PtrToStringUni(ptr);
        }
        catch { /* fall through, caller decides on null */ }
        finally
        {
            if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr);
        }
        return null;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly ServerAuthBridge? _auth;

    /// <summary>
    /// Without a bridge there is never an access token, so ReportManualFolder returns before
    /// sending anything.
    /// </summary>
    public SaveLocationReporter() : this(null) { }

    public SaveLocationReporter(ServerAuthBridge? auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Returns null for a blank or unresolvable path or one under no known root, leaving kind as
    /// "manual". Example: C:\Users\U\Documents\My Games\Foo\Saves matches both Documents and
    /// Documents\My Games. The longer root wins, giving "&lt;winDocuments&gt;/My Games/Foo/Saves"
    /// with kind "my_games".
    /// </summary>
    public static string? Tokenize(string? absolutePath, out string kind)
    {
        kind = "manual";
        if (string.IsNullOrWhiteSpace(absolutePath)) return null;

        string full;
        // GetFullPath throws on malformed paths; trailing separators are trimmed so the prefix
        // comparison with trimmed roots lines up.
        try { full = Path.GetFullPath(absolutePath).TrimEnd('\\', '/'); }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(full)) return null;

        // Build (root, token, kind) tuples from every well-known Windows
        // folder. The longest matching root wins, so My Games and Saved Games
        // beat plain Documents and emit the more useful token.
        var roots = BuildRoots();

        string? bestToken = null;
        string bestRoot = "";
        string bestKind = "manual";
        foreach (var (root, token, k) in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var rootNorm = root.TrimEnd('\\', '/');
            if (rootNorm.Length == 0) continue;

            // Equal lengths need an exact case-insensitive match. A longer path must continue with
            // a separator right after the root, so "Documents2" does not match "Documents".
            var matches =
                full.Length == rootNorm.Length
                    ? string.Equals(full, rootNorm, StringComparison.OrdinalIgnoreCase)
                    : full.Length > rootNorm.Length
                      && full.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase)
                      && (full[rootNorm.Length] == '\\' || full[rootNorm.Length] == '/');
            if (!matches) continue;

            // Only a strictly longer root replaces the best, so on a tie the entry listed earlier
            // in BuildRoots is kept.
            if (rootNorm.Length > bestRoot.Length)
            {
                bestRoot = rootNorm;
                bestToken = token;
                bestKind = k;
            }
        }

        if (bestToken is null) return null;
        kind = bestKind;

        var rest = full.Substring(bestRoot.Length).TrimStart('\\', '/');
        rest = rest.Replace('\\', '/');
        // Swap the OS user name for a token, case-insensitively.
        var username = Environment.UserName ?? "";
        // Only whole folder names equal to the user name are replaced, not longer names that
        // merely contain it.
        if (!string.IsNullOrEmpty(username))
        {
            // Example: with user name U, "Foo/U/save" becomes "Foo/<osUserName>/save", while a
            // segment such as "U2" is left alone.
            var parts = rest.Split('/');
            for (var i = 0; i < parts.Length; i++)
                if (string.Equals(parts[i], username, StringComparison.OrdinalIgnoreCase)) parts[i] = "<osUserName>";
            rest = string.Join("/", parts);
        }

        // A path equal to a root yields the bare token.
        return string.IsNullOrEmpty(rest) ? bestToken : $"{bestToken}/{rest}";
    }

    /// <summary>
    /// Returns as soon as the request is scheduled; the outcome of the POST is never reported back.
    /// </summary>
    public void ReportManualFolder(GameData? game, string absolutePath)
    {
        // Fire-and-forget: we don't want a network round-trip blocking the caller.
        try
        {
            var token = Tokenize(absolutePath, out var kind);
            if (string.IsNullOrWhiteSpace(token)) return;

            var accessToken = _auth?.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return; // server requires auth

            int? appId = null;
            // AppId must parse to a positive integer after trimming, otherwise steamAppId is left
            // out of the form.
            if (game is not null && int.TryParse((game.AppId ?? "").Trim(), out var parsed) && parsed > 0)
                appId = parsed;

            var normalized = NormalizeTitle(game?.Name);
            var installDir = SafeInstallDirName(game);

            var fields = new Dictionary<string, string>
            {
                ["normalizedTitle"] = normalized,
                ["pathTemplate"] = token,
                ["kind"] = kind
            };
            if (appId.HasValue) fields["steamAppId"] = appId.Value.ToString();
            if (!string.IsNullOrWhiteSpace(installDir)) fields["installDir"] = installDir!;

            // The form fields and token are captured before the task starts.
            // CancellationToken.None means only the client timeout ends the request.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, "https://lookup.example/api/save-locations/report");
                    req.Content = new FormUrlEncodedContent(fields);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // The response is disposed without looking at its status.
                    using var _ = await Http.SendAsync(req, CancellationToken.None).ConfigureAwait(false);
                }
                catch { /* best effort */ }
            });
        }
        catch { /* never let reporting crash the caller */ }
    }

    /// <summary>
    /// Each root pairs an absolute folder with its placeholder token and kind; Add skips folders
    /// that fail to resolve. The Documents subfolders are added only when Documents itself
    /// resolves. The user profile maps to &lt;home&gt; with kind "manual", so any path under the
    /// profile without a more specific root still produces a template.
    /// </summary>
    private static List<(string root, string token, string kind)> BuildRoots()
    {
        var list = new List<(string, string, string)>();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(docs))
        {
            Add(Path.Combine(docs, "My Games"), "<winDocuments>/My Games", "my_games");
            Add(Path.Combine(docs, "SavedGames"), "<winDocuments>/SavedGames", "saved_games_docs");
            Add(Path.Combine(docs, "Saved Games"), "<winDocuments>/Saved Games", "saved_games_docs");
        }
        Add(docs, "<winDocuments>", "documents");
        Add(GetKnownFolder(FOLDERID_LocalAppDataLow), "<winLocalAppDataLow>", "locallow");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "<winLocalAppData>", "appdata_local");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "<winAppData>", "appdata_roaming");
        Add(GetKnownFolder(FOLDERID_SavedGames), "<winSavedGames>", "saved_games");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "<winProgramData>", "programdata");
        var pubDocs = Environment.GetEnvironmentVariable("PUBLIC");
        if (!string.IsNullOrWhiteSpace(pubDocs)) Add(Path.Combine(pubDocs, "Documents"), "<winPublic>/Documents", "public_documents");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>", "manual");
        return list;

        void Add(string? path, string token, string kind)
        {
            if (!string.IsNullOrWhiteSpace(path)) list.Add((path, token, kind));
        }
    }

    /// <summary>
    /// Lower-cases and keeps only letters and digits, including non-ASCII ones; "The Witcher 3:
    /// Wild Hunt" becomes "thewitcher3wildhunt", and a null or blank name gives "".
    /// </summary>
    private static string NormalizeTitle(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name.ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    // Last segment of the install path, sent as the install folder name.
    private static string? SafeInstallDirName(GameData? game)
    {
        try
        {
            if (game is null || string.IsNullOrWhiteSpace(game.Path)) return null;
            // DirectoryInfo only parses the path, so the folder need not exist; a malformed path
            // throws and yields null.
            var info = new DirectoryInfo(game.Path);
            return info.Name;
        }
        catch { return null; }
    }

    private static string ReplaceCaseInsensitive(string input, string search, string replacement)
    {
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(search)) return input;
        var idx = input.IndexOf(search, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return input;
        var sb = new StringBuilder();
        var last = 0;
        while (idx >= 0)
        {
            sb.Append(input, last, idx - last);
            sb.Append(replacement);
            last = idx + search.Length;
            idx = input.IndexOf(search, last, StringComparison.OrdinalIgnoreCase);
        }
        sb.Append(input, last, input.Length - last);
        return sb.ToString();
    }
}
