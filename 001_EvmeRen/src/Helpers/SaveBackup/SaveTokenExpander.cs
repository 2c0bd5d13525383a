using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>
/// Turns a portable save-path template ("&lt;winDocuments&gt;/My Games/Foo") back into a local
/// absolute path. Known folder tokens, the install folder (&lt;base&gt;, &lt;root&gt;), the game
/// name (&lt;game&gt;) and the user name are filled in; a "*" segment or an id token such as
/// &lt;storeUserId&gt; takes the first existing folder there. Returns empty when a token can't
/// be filled.
/// </summary>
public static class SaveTokenExpander
{
    public static string Expand(string template, GameData? game)
    {
        if (string.IsNullOrWhiteSpace(template)) return string.Empty;
        try
        {
            string s = template.Trim().Replace('\\', '/');
            foreach (var (token, value) in Tokens(game))
            {
                if (s.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (string.IsNullOrWhiteSpace(value)) return string.Empty;
                s = ReplaceIgnoreCase(s, token, value.Replace('\\', '/').TrimEnd('/'));
            }

            // Wildcard segments are resolved against the disk, first match wins.
            var segments = s.Split('/');
            string current = segments[0].Length == 0 ? "/" : segments[0] + (segments[0].EndsWith(":") ? "/" : string.Empty);
            for (int i = 1; i < segments.Length; i++)
            {
                string seg = segments[i];
                if (seg.Length == 0) continue;
                if (seg.Contains('*') || IsIdToken(seg))
                {
                    string pattern = IsIdToken(seg) ? "*" : seg;
                    string? match = Directory.Exists(current)
                        ? Directory.EnumerateDirectories(current, pattern).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                        : null;
                    if (match == null) return string.Empty;
                    current = match;
                }
                else current = Path.Combine(current, seg);
            }
            return current.Contains('<') ? string.Empty : Path.GetFullPath(current);
        }
        catch { return string.Empty; }
    }

    private static bool IsIdToken(string segment)
        => segment.Equals("<storeUserId>", StringComparison.OrdinalIgnoreCase)
        || segment.Equals("<storeGameId>", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<(string Token, string? Value)> Tokens(GameData? game)
    {
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? localLow = string.IsNullOrEmpty(local) ? null : Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow");
        string? installDir = string.IsNullOrWhiteSpace(game?.Path) ? null : game!.Path;
        yield return ("<winLocalAppDataLow>", localLow);
        yield return ("<winLocalAppData>", local);
        yield return ("<winAppData>", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        yield return ("<winDocuments>", docs);
        yield return ("<winSavedGames>", string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Saved Games"));
        yield return ("<winProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        yield return ("<winPublic>", Environment.GetEnvironmentVariable("PUBLIC"));
        yield return ("<winDir>", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        yield return ("<home>", home);
        yield return ("<osUserName>", Environment.UserName);
        yield return ("<base>", installDir);
        yield return ("<root>", installDir == null ? null : Path.GetDirectoryName(installDir.TrimEnd('\\', '/')));
        yield return ("<game>", installDir == null ? null : new DirectoryInfo(installDir).Name);
    }

    private static string ReplaceIgnoreCase(string input, string search, string replacement)
    {
        int idx;
        while ((idx = input.IndexOf(search, StringComparison.OrdinalIgnoreCase)) >= 0)
            input = input.Substring(0, idx) + replacement + input.Substring(idx + search.Length);
        return input;
    }
}
