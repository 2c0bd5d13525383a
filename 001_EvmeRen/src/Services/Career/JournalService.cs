using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Security;
using EvmeRen.Helpers.Sync;

namespace EvmeRen.Services.Career;

/// <summary>
/// Service for managing the game journal: local entries in a sealed data file plus
/// a server-synced mirror that makes the journal follow the user across devices.
///
/// Local storage: sealed data file (JRN7K.sysdat) read and written through
/// <see cref="ServerSealedFile"/>.
///
/// Cross-device sync: the full journal lives under a single `content.journal` doc,
/// so signing in on a second PC shows the same entries. Oversized journals are split
/// into chunk docs. Sync failures are silent; the local file is always the source of
/// truth for reads, and a network outage can never block a save.
/// </summary>
public class JournalService
{
    private const string FeatureKey = "page.journal";
    private readonly ServerSealedFile? _sealed;
    private JournalData? _cachedData;
    public const string WelcomeEntryId = "evmeren-welcome-entry";
    private string _dataPath => Path.Combine(SettingsService.GetDataFolderPath(), "JRN7K.sysdat");

    /// <summary>
    /// Server sync key for the journal bundle.
    /// </summary>
    private const string JournalSyncDocKey = "content.journal";

    /// <summary>Per-doc server-sync storage cap. Enforced client-side; oversized bundles switch to
    /// the chunked format below.</summary>
    private const int MaxSyncDocBytes = 200_000;
    // Async because the sealed-file reads/writes hit disk; the call sites all already
    // owned a Task chain so awaiting was free.
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly ConditionalWeakTable<JournalData, object> _failedLoads = new();

    public JournalService(ServerSealedFile? sealedFile = null)
    {
        _sealed = sealedFile;
    }

    /// <summary>
    /// Directory containing the journal images.
    /// </summary>
    public static string JournalImageDirPath => Path.Combine(
        SettingsService.GetGlobalDataFolderPath(),
        "img",
        "journal");

    /// <summary>
    /// True when the sealed file couldn't be decrypted (or no session was active at the
    /// time of the last load).
    /// </summary>
    public bool IsLocked { get; private set; }

    /// <summary>
    /// An injected instance wins; otherwise the service is resolved from the app container on each
    /// access, and may be null before the container exists.
    /// </summary>
    private ServerSealedFile? Sealed => _sealed ?? App.Services?.GetService<ServerSealedFile>();

    public async Task<JournalData> LoadAsync()
    {
        if (_cachedData != null)
            return _cachedData;

        // Double-checked cache: the unlocked check above skips the semaphore on the hot path, and
        // this second check stops two first-time callers from both reading the file and both
        // seeding or pulling.
        await _lock.WaitAsync();
        try
        {
            if (_cachedData != null)
                return _cachedData;

            var sealedFile = Sealed;
            if (sealedFile == null)
            {
                // With no sealed-file service resolvable the journal is reported locked and an
                // empty, uncached journal is returned, so every call retries the lookup.
                IsLocked = true;
                return new JournalData();
            }

            var r = await sealedFile.ReadSealedAsync<JournalData>(_dataPath, FeatureKey);
            if (r.IsLocked)
            {
                IsLocked = true;
                return new JournalData();
            }
            IsLocked = false;

            // A null value with IsLocked false means no journal file exists on this device yet;
            // only then is the server consulted or a welcome entry seeded.
            bool freshJournal = r.Value == null;
            var data = r.Value ?? new JournalData();

            if (freshJournal)
            {
                // This device has no local journal. Try the server before seeding a
                // welcome entry over what might be an existing synced journal (profile
                // reset, reinstall on a new PC).
                var pulled = await TryPullJournalFromServerAsync().ConfigureAwait(false);
                // An empty server list is treated like no server journal, so a new device still
                // gets the welcome entry instead of an empty shelf.
                if (pulled != null && pulled.Count > 0)
                {
                    data.Entries = pulled;
                }
                else if (!data.Entries.Exists(e => e.Id == WelcomeEntryId))
                {
                    // Inserted at index 0 so the welcome entry sits first, matching where new
                    // entries go in AddEntryAsync.
                    data.Entries.Insert(0, CreateWelcomeEntry());
                }
            }
            else
            {
                // Push the local journal once so another device gets it even if the
                // user never edits an entry.
                PushJournalBackfillIfNeverPushedFireAndForget(data);
            }

            // Both migrations run on every load and mutate data in place; they must stay
            // idempotent because the result is written back immediately below.
            MigrateLegacyCoverPaths(data);
            MigrateLegacyBrandName(data);
            // Written back even when nothing changed, so a pulled or seeded journal becomes the
            // local file and the next load takes the non-fresh branch.
            await sealedFile.WriteSealedAsync(_dataPath, data, FeatureKey);

            _cachedData = data;
            return _cachedData;
        }
        catch
        {
            // The returned object is not the cache; SaveAsync refuses to write it, so the file on
            // disk is not replaced with only those entries.
            IsLocked = true;
            var empty = new JournalData();
            _failedLoads.Add(empty, empty);
            return empty;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static JournalEntry CreateWelcomeEntry()
    {
        return new JournalEntry
        {
            Id = WelcomeEntryId,
            Title = "Welcome",
            GameName = "EvmeRen",
            CoverImagePath = "pack://application:,,,/img/ssbuttonlogo.png",
            SpineColor = "#4CAF50",
            Author = "EVMEREN",
            Rating = 5,
            Mood = "Excited",
            IsFavorite = true,
            Content = BuildWelcomeRtf(),
            WordCount = 680,
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow
        };
    }

    private static string BuildWelcomeRtf()
    {
        return @"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}{\colortbl;\red221\green221\blue221;\red76\green175\blue80;\red136\green136\blue136;\red255\green215\blue0;\red255\green255\blue255;\red100\green100\blue100;}
\f0\fs32\cf2\b WELCOME TO YOUR GAME JOURNAL\b0\cf1\par
\par
\fs22 This is your personal, private gaming diary. Unlike Steam reviews or public posts, everything you write here is yours alone \endash  stored locally on your machine, encrypted, and never shared with anyone. Think of it as a gaming scrapbook: a place to capture your thoughts, memories, and experiences as you play through your library.\par
\par
Whether you just finished an incredible boss fight, discovered a hidden story detail, or simply want to remember why you loved a game five years from now \endash  this is the place to write it down.\par
\par
\fs26\cf2\b THE BOOKSHELF\b0\cf1\par
\fs22\par
The main view is your bookshelf. Every journal entry appears as a book sitting on a shelf. Each book displays the game\rquote s cover art, the entry title, and the author name (that\rquote s you). Books with a gold star are entries you\rquote ve marked as favorites.\par
\par
\cf6 Click any book to open it in the editor. Click \cf2\b + NEW ENTRY\cf6\b0  in the top-right corner to create a fresh entry.\cf1\par
\par
\fs26\cf2\b THE EDITOR\b0\cf1\par
\fs22\par
When you open a book, you get a full-featured rich text editor with a formatting toolbar at the top. Here\rquote s everything you can do:\par
\par
\cf5\b Rich Text Formatting\cf1\b0\par
\bullet  \b Bold\b0  (B button or Ctrl+B) \endash  emphasize key moments, game titles, or important thoughts\par
\bullet  \b\i Italic\i0\b0  (I button or Ctrl+I) \endash  perfect for quoting dialogue, inner thoughts, or game text\par
\bullet  \ul\b Underline\b0\ulnone  (U button or Ctrl+U) \endash  highlight critical details or section headers\par
\bullet  \b Font Size\b0  \endash  use the size dropdown (10pt through 28pt) to create headings, subheadings, and body text. Select text first, then pick a size\par
\bullet  \b Bullet Lists\b0  \endash  organize your thoughts into clean bulleted lists (like this one)\par
\bullet  \b Numbered Lists\b0  \endash  step-by-step walkthroughs, ranked lists, or sequential notes\par
\bullet  \b Text Alignment\b0  \endash  align left, center, or right for different visual layouts\par
\par
\cf5\b Game Linking\cf1\b0\par
Every entry can be linked to a game from your library. When you select a game from the dropdown:\par
\bullet  The game\rquote s cover art automatically becomes the book\rquote s cover on the shelf\par
\bullet  Games are organized by platform (Steam, Epic, Battle.net, GOG, Xbox, EA, Valdemex, itch.io, Riot Games and PlayStation) so you can find them quickly\par
\bullet  The game name appears on the book so you always know which game an entry is about\par
\bullet  You can filter the entire bookshelf by game to see all entries for one specific title\par
\par
\cf5\b Star Rating\cf1\b0\par
Rate each gaming session from 1 to 5 stars. Click the stars in the editor\rquote s metadata bar. This is your personal rating for that specific session or moment \endash  not a review score. A game you rate 2 stars overall might have individual sessions you\rquote d rate 5 stars because something incredible happened.\par
\par
\cf5\b Mood Tracking\cf1\b0\par
Select a mood from the dropdown to record how the session made you feel. Available moods:\par
\bullet  \cf2 Excited\cf1  \endash  couldn\rquote t put the controller down, heart racing\par
\bullet  \cf2 Focused\cf1  \endash  deep concentration, in the zone, completely absorbed\par
\bullet  \cf2 Relaxed\cf1  \endash  calm, casual play, unwinding after a long day\par
\bullet  \cf2 Nostalgic\cf1  \endash  replaying something from your childhood, or a moment that reminded you of the past\par
\bullet  \cf2 Impressed\cf1  \endash  blown away by graphics, story, design, or a creative choice\par
\bullet  \cf2 Frustrated\cf1  \endash  stuck on a boss, dealing with bugs, or just not clicking with the game\par
\bullet  \cf2 Emotional\cf1  \endash  the story hit hard, a character moment that stayed with you\par
\bullet  \cf2 Bored\cf1  \endash  the game didn\rquote t hold your attention, going through the motions\par
\par
\cf5\b Tags\cf1\b0\par
Add custom tags to organize your entries however you like. Separate tags with commas. Examples: \i boss fight, story moment, first impressions, 100% completion, multiplayer session, speedrun attempt\i0 . Tags are fully searchable from the sidebar.\par
\par
\cf5\b Timestamps\cf1\b0\par
Click the clock icon in the toolbar to insert the current date and time directly into your text. Perfect for logging session start/end times, or marking when something specific happened during gameplay.\par
\par
\cf5\b Favorites\cf1\b0\par
Click the star icon in the editor\rquote s top bar to mark an entry as a favorite. Favorited entries get a gold star on their book cover and can be filtered using the FAVORITES tab in the sidebar. Use this for your most memorable gaming moments \endash  the entries you\rquote ll want to revisit years from now.\par
\par
\fs26\cf2\b THE SIDEBAR\b0\cf1\par
\fs22\par
The left sidebar gives you powerful filtering and search:\par
\par
\bullet  \b ALL ENTRIES\b0  \endash  shows every entry in your journal, newest first\par
\bullet  \b FAVORITES\b0  \endash  shows only entries you\rquote ve starred\par
\bullet  \b BY GAME\b0  \endash  select a game from the dropdown to see only entries for that title\par
\bullet  \b SEARCH\b0  \endash  type anything to search across titles, game names, content, and tags simultaneously\par
\par
The sidebar also shows your journal statistics: total entries, total words written, how many games you\rquote ve covered, and how many favorites you have.\par
\par
\fs26\cf2\b TIPS FOR GREAT JOURNAL ENTRIES\b0\cf1\par
\fs22\par
\bullet  \b Write immediately after playing\b0  \endash  your thoughts and emotions are freshest right after a session\par
\bullet  \b Don\rquote t overthink it\b0  \endash  a few sentences about what happened and how you felt is plenty\par
\bullet  \b Use timestamps\b0  \endash  they help you reconstruct your gaming timeline months or years later\par
\bullet  \b Rate and mood-tag every entry\b0  \endash  patterns emerge over time about what kinds of games and sessions you enjoy most\par
\bullet  \b Favorite the special moments\b0  \endash  the first time you beat a final boss, a plot twist that stunned you, a multiplayer clutch play\par
\bullet  \b One entry per session\b0  \endash  keep entries focused on a single play session or moment rather than trying to cover everything\par
\par
\fs24\cf2\b YOUR JOURNAL, YOUR STORY\b0\cf1\par
\fs22\par
Every gamer has hundreds of moments that fade from memory. The boss you finally beat at 2 AM. The story twist you never saw coming. The game you almost quit but ended up loving. This journal exists so those moments don\rquote t disappear.\par
\par
\cf3\i This is the Welcome entry. Feel free to delete it once you\rquote re ready, or keep it as a reference. Click \b + NEW ENTRY\b0\i0\cf3\i  to start writing your first real journal entry. Happy gaming.\i0\par
}";
    }

    /// <summary>
    /// Fifteen spine colours cycled by entry count; with 16 entries the next new one gets index 16
    /// % 15 = 1, the blue.
    /// </summary>
    private static readonly string[] SpineColors =
    [
        "#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#F44336",
        "#00BCD4", "#CDDC39", "#E91E63", "#3F51B5", "#FF5722",
        "#009688", "#FFC107", "#673AB7", "#795548", "#607D8B"
    ];

    public async Task SaveAsync(JournalData data)
    {
        await _lock.WaitAsync();
        try
        {
            // Stamped before the locked check so the in-memory object carries the new time even
            // when the write is skipped.
            data.LastModifiedAt = DateTime.UtcNow;
            if (_failedLoads.TryGetValue(data, out _))
            {
                IsLocked = true;
                return;
            }
            var sealedFile = Sealed;
            if (sealedFile == null)
            {
                IsLocked = true;
                return;
            }
            var ok = await sealedFile.WriteSealedAsync(_dataPath, data, FeatureKey);
            if (ok)
            {
                IsLocked = false;
                // The cache is replaced only after a successful write, so a failed save leaves the
                // previous cached journal in place.
                _cachedData = data;
                // Fire-and-forget server mirror. Any error is swallowed so a flaky
                // network can't block a local save.
                _ = PushJournalToServerAsync(data);
            }
            else
            {
                IsLocked = true;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<JournalEntry> AddEntryAsync(string gameName, string coverImagePath)
    {
        // Holds the cached list, so the entry is inserted into the same object that later loads
        // return.
        var data = await LoadAsync();

        var author = await ResolveAuthorAsync();

        var entry = new JournalEntry
        {
            GameName = gameName,
            CoverImagePath = coverImagePath,
            Title = string.Empty,
            Author = author,
            SpineColor = SpineColors[data.Entries.Count % SpineColors.Length]
        };

        // Newest first: the shelf's default ordering relies on entries being prepended.
        data.Entries.Insert(0, entry);
        await SaveAsync(data);

        // These run after the save regardless of whether it succeeded; SaveAsync reports failure
        // only through IsLocked.
        App.Services?.GetService<ActivityTracker>()?.Track(ActivityType.JournalEntryCreated, gameName);
        ActivityEvents.RecordJournalEntryCreated();
        // Journal achievements are evaluated by the achievement engine.
        App.Services?.GetService<AchievementEngine>()?.CheckJournalAchievementsAsync();
        return entry;
    }

    /// <summary>
    /// Who the author fields should read: the current L6DB2 account's display/login
    /// name when known, otherwise the Career username, uppercased. Empty when
    /// neither is known.
    /// </summary>
    private async Task<string> ResolveAuthorAsync()
    {
        try
        {
            // Cloud display name beats cloud username beats the career username; every result is
            // uppercased so author text looks the same across sources.
            var snap = App.Services.GetService<L6DB2Cache>()?.Current;
            if (snap != null)
            {
                var cloudName = !string.IsNullOrWhiteSpace(snap.DisplayName) ? snap.DisplayName
                    : !string.IsNullOrWhiteSpace(snap.Username) ? snap.Username
                    : null;
                if (!string.IsNullOrWhiteSpace(cloudName))
                    return cloudName.ToUpperInvariant();
            }

            var careerUser = App.Services.GetService<CareerUserService>();
            if (careerUser != null)
            {
                var username = await careerUser.GetCareerUsernameAsync();
                if (!string.IsNullOrWhiteSpace(username))
                    return username.ToUpperInvariant();
            }
        }
        catch { }
        // Any lookup error yields the empty string, which callers treat as "no known author"
        // rather than a failure.
        return "";
    }

    /// <summary>
    /// Re-stamp journal author fields to the current user's name, so entries always
    /// show the in-app username. The welcome entry keeps its own author. No-op until
    /// a user name is known.
    /// </summary>
    public async Task ApplyCurrentAuthorAsync(IEnumerable<JournalEntry> entries)
    {
        if (entries == null) return;
        var author = await ResolveAuthorAsync();
        // Without a known name existing authors are left untouched rather than blanked.
        if (string.IsNullOrWhiteSpace(author)) return;

        foreach (var entry in entries)
        {
            // Only the Author property is changed in memory; nothing is saved here, so callers
            // must persist the entries themselves.
            if (entry == null) continue;
            // The welcome entry always keeps its original author.
            if (entry.Id == WelcomeEntryId)
                continue;
            entry.Author = author;
        }
    }

    public async Task UpdateEntryAsync(JournalEntry entry)
    {
        var data = await LoadAsync();
        // Entries are matched by Id; an entry not already in the journal is ignored rather than
        // added.
        var index = data.Entries.FindIndex(e => e.Id == entry.Id);
        if (index >= 0)
        {
            entry.ModifiedAt = DateTime.UtcNow;
            // The caller's object replaces the stored one, so the cache then holds the caller's
            // instance.
            data.Entries[index] = entry;
            await SaveAsync(data);
        }
    }

    public async Task DeleteEntryAsync(string entryId)
    {
        var data = await LoadAsync();
        // Deleting an unknown id still saves, which also refreshes LastModifiedAt and pushes to
        // the server.
        data.Entries.RemoveAll(e => e.Id == entryId);
        await SaveAsync(data);
    }

    public async Task ToggleFavoriteAsync(string entryId)
    {
        var data = await LoadAsync();
        var entry = data.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry != null)
        {
            entry.IsFavorite = !entry.IsFavorite;
            await SaveAsync(data);
        }
    }

    public async Task<List<JournalEntry>> SearchAsync(string query)
    {
        var data = await LoadAsync();
        // Blank queries return the live cached list, not a copy; callers that modify it change the
        // journal.
        if (string.IsNullOrWhiteSpace(query))
            return data.Entries;

        var terms = EvmeRen.Helpers.SearchTerms.Parse(query);
        if (terms.IsEmpty) return data.Entries;

        return data.Entries.Where(e =>
            terms.Matches(e.Title, e.GameName, RtfToPlainText(e.Content), e.Tags))
            .ToList();
    }

    /// <summary>
    /// Idempotent: rewrite any legacy "SAVESLOT" brand string into "EvmeRen"
    /// so old journal entries read the same as the rest of the app.
    /// </summary>
    private static void MigrateLegacyBrandName(JournalData data)
    {
        try
        {
            if (data?.Entries == null) return;
            // Built by concatenation so a global text replacement of the legacy brand does not
            // rewrite the search key itself.
            var legacy = "SAVE" + "SLOT";
            foreach (var entry in data.Entries)
            {
                if (entry == null) continue;
                if (string.Equals(entry.Author, legacy, StringComparison.OrdinalIgnoreCase))
                {
                    entry.Author = "EVMEREN";
                }
                if (string.Equals(entry.GameName, legacy, StringComparison.OrdinalIgnoreCase))
                {
                    entry.GameName = "EvmeRen";
                }
                // Content is rewritten only for the welcome entry; user-written text that mentions
                // the old brand is left alone.
                if (entry.Id == WelcomeEntryId && !string.IsNullOrEmpty(entry.Content))
                {
                    if (entry.Content.IndexOf(legacy, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        entry.Content = entry.Content.Replace(legacy, "EvmeRen", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// One-shot migration: move cover images from the legacy <c>journal_covers</c>
    /// folder into <see cref="JournalImageDirPath"/> and repoint the entries.
    /// </summary>
    private static void MigrateLegacyCoverPaths(JournalData data)
    {
        try
        {
            var legacyDir = Path.Combine(SettingsService.GetDataFolderPath(), "journal_covers");
            // Without the legacy folder nothing has to move, which makes every load after the move
            // a cheap no-op.
            if (!Directory.Exists(legacyDir)) return;

            var newDir = JournalImageDirPath;
            foreach (var entry in data.Entries)
            {
                try
                {
                    var path = entry.CoverImagePath;
                    if (string.IsNullOrEmpty(path)) continue;
                    if (path.IndexOf("journal_covers", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // A path naming the legacy folder whose file is gone is left as is instead of
                    // pointed at a file that may not exist.
                    if (!File.Exists(path)) continue;

                    if (!Directory.Exists(newDir)) Directory.CreateDirectory(newDir);
                    var dest = Path.Combine(newDir, Path.GetFileName(path));
                    // If a file of that name already exists in the new folder it is kept and the
                    // old file stays behind, but the entry still points at the new location.
                    if (!File.Exists(dest)) File.Move(path, dest);
                    entry.CoverImagePath = dest;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Strip RTF markup and return readable plain text. If <paramref name="rtf"/>
    /// isn't really RTF (no \rtf marker) it is returned as-is to keep search
    /// behaving for legacy plain-text entries.
    /// </summary>
    private static string RtfToPlainText(string rtf)
    {
        if (string.IsNullOrEmpty(rtf)) return string.Empty;
        // Text without an \rtf marker is treated as legacy plain text and searched unchanged.
        if (rtf.IndexOf("\\rtf", StringComparison.OrdinalIgnoreCase) < 0) return rtf;
        try
        {
            // Remove control words (\abc...), escape sequences (\'hh) and group braces.
            var s = rtf;
            // Drop font table / color table groups.
            s = Regex.Replace(s, @"\{\\(?:fonttbl|colortbl|stylesheet|\*\\[a-z]+)[^{}]*\}", " ", RegexOptions.IgnoreCase);
            // \u1234? unicode escapes -> actual char.
            s = Regex.Replace(s, @"\\u(-?\d+)\??", m =>
            {
                if (int.TryParse(m.Groups[1].Value, out var code))
                {
                    if (code < 0) code += 65536;
                    // Lone surrogate values make ConvertFromUtf32 throw, so those escapes become a
                    // space instead of ending the whole strip.
                    try { return char.ConvertFromUtf32(code); } catch { return " "; }
                }
                return " ";
            });
            // \'hh hex escapes.
            s = Regex.Replace(s, @"\\'[0-9a-fA-F]{2}", " ");
            // Drop control words with optional signed numeric arg, e.g. \f0, \fs24, \par.
            s = Regex.Replace(s, @"\\[a-zA-Z]+-?\d* ?", " ");
            // Strip remaining literal braces.
            s = s.Replace("{", " ").Replace("}", " ");
            return s;
        }
        catch { return rtf; }
    }

    public async Task<List<JournalEntry>> GetByGameAsync(string gameName)
    {
        var data = await LoadAsync();
        // Throws if any entry has a null GameName, since Equals is called on the entry's value.
        return data.Entries.Where(e =>
            e.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public async Task<List<JournalEntry>> GetFavoritesAsync()
    {
        var data = await LoadAsync();
        return data.Entries.Where(e => e.IsFavorite).ToList();
    }

    public async Task<List<string>> GetAllGameNamesAsync()
    {
        var data = await LoadAsync();
        // Distinct is case-sensitive while GetByGameAsync matches case-insensitively, so names
        // differing only in case appear separately here.
        return data.Entries.Select(e => e.GameName).Distinct().OrderBy(n => n).ToList();
    }

    public void InvalidateCache()
    {
        _cachedData = null;
    }

    // ------------------------------------------------------------------
    // Server-sync mirror.
    //
    // The whole journal lives under one doc keyed `content.journal`; oversized
    // journals are split into chunk docs. Failures are silent: the local sealed
    // file is authoritative for reads.
    // ------------------------------------------------------------------
    /// <summary>
    /// Build the wire format for syncing a journal: a manifest doc, plus chunk docs
    /// when the journal exceeds the per-doc cap. Shared by the backfill path and the
    /// normal save path.
    /// </summary>
    private static (string manifestJson, List<string> chunkJsons) BuildJournalSyncPayload(JournalData data)
    {
        var entries = data.Entries ?? new List<JournalEntry>();
        var manifest = new JournalSyncManifest
        {
            Chunked = false,
            ChunkCount = 1,
            LastModifiedUtc = data.LastModifiedAt,
            Entries = entries
        };
        var manifestJson = JsonSerializer.Serialize(manifest);

        // The limit is measured in UTF-8 bytes, not characters, because that is what the server
        // stores.
        if (Encoding.UTF8.GetByteCount(manifestJson) <= MaxSyncDocBytes)
            return (manifestJson, new List<string>());

        // Oversized: bundle into byte-bounded chunks under `content.journal.{N}`,
        // 1-indexed, with a chunked manifest.
        var chunks = new List<List<JournalEntry>>();
        var current = new List<JournalEntry>();
        foreach (var candidate in entries)
        {
            current.Add(candidate);
            // Each candidate reserializes the whole current chunk, so chunking costs grow with the
            // square of the entries per chunk.
            var probe = JsonSerializer.Serialize(current);
            // The Count > 1 guard keeps a single entry larger than the cap in its own chunk
            // instead of looping forever; such a chunk can still exceed the cap.
            if (Encoding.UTF8.GetByteCount(probe) > MaxSyncDocBytes && current.Count > 1)
            {
                current.RemoveAt(current.Count - 1);
                chunks.Add(current);
                current = new List<JournalEntry> { candidate };
            }
        }
        if (current.Count > 0) chunks.Add(current);

        // The chunked manifest carries no entries, so it stays small whatever the journal size.
        var chunkedManifest = new JournalSyncManifest
        {
            Chunked = true,
            ChunkCount = chunks.Count,
            LastModifiedUtc = data.LastModifiedAt
        };
        var serializedChunks = new List<string>(chunks.Count);
        foreach (var chunk in chunks)
            serializedChunks.Add(JsonSerializer.Serialize(chunk));

        return (JsonSerializer.Serialize(chunkedManifest), serializedChunks);
    }

    private static async Task PushJournalToServerAsync(JournalData data)
    {
        try
        {
            var (manifestJson, chunkJsons) = BuildJournalSyncPayload(data);
            // The manifest is written before the chunks; a reader arriving between the two may see
            // a new chunk count with old chunk contents.
            await UserSyncClient.PutDocAsync(JournalSyncDocKey, manifestJson).ConfigureAwait(false);

            // Chunks left over from an earlier, larger save are not deleted; an
            // unchunked manifest never reads them.
            for (int i = 0; i < chunkJsons.Count; i++)
                await UserSyncClient.PutDocAsync($"{JournalSyncDocKey}.{i + 1}", chunkJsons[i]).ConfigureAwait(false);
        }
        catch
        {
            // Sync is best-effort; the local file already holds the save.
        }
    }

    /// <summary>
    /// Fire-and-forget one-time push of a journal whose doc was never pushed.
    /// Skipped when already backfilled or when the user is not signed in.
    /// </summary>
    private static void PushJournalBackfillIfNeverPushedFireAndForget(JournalData data)
    {
        // Backfill is tried only once per key; after MarkBackfilled later loads never push again,
        // and later changes reach the server only through SaveAsync.
        if (SyncedStoreBridge.IsBackfilled(JournalSyncDocKey))
            return;
        if (!SyncedStoreBridge.IsSignedIn())
            return;

        // Run on the thread pool after the caller has its data; the same data object is serialized
        // later, so edits made meanwhile may or may not be included.
        _ = Task.Run(async () =>
        {
            try
            {
                var (manifestJson, chunkJsons) = BuildJournalSyncPayload(data);
                var ok = await UserSyncClient.PutDocAsync(JournalSyncDocKey, manifestJson).ConfigureAwait(false);
                // Stops at the first rejected PUT so a partial upload is not marked as backfilled.
                for (int i = 0; ok && i < chunkJsons.Count; i++)
                    ok = await UserSyncClient.PutDocAsync($"{JournalSyncDocKey}.{i + 1}", chunkJsons[i]).ConfigureAwait(false);
                if (ok)
                    SyncedStoreBridge.MarkBackfilled(JournalSyncDocKey);
            }
            catch
            {
                // Network down or PUT rejected: next session backfills.
            }
        });
    }

    /// <summary>
    /// Fetch the journal bundle, transparently following the chunked format if
    /// needed. Returns null on any error or network outage, so the caller can fall
    /// back to local state without exceptions.
    /// </summary>
    private static async Task<List<JournalEntry>?> TryPullJournalFromServerAsync()
    {
        try
        {
            var manifestJson = await UserSyncClient.GetDocAsync(JournalSyncDocKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(manifestJson)) return null;

            var manifest = JsonSerializer.Deserialize<JournalSyncManifest>(manifestJson);
            if (manifest == null) return null;

            // An unchunked manifest is read in full from its own Entries and never touches chunk
            // docs, which is why stale chunk docs are harmless.
            if (!manifest.Chunked)
                return manifest.Entries ?? new List<JournalEntry>();

            var all = new List<JournalEntry>();
            for (int i = 1; i <= manifest.ChunkCount; i++)
            {
                var chunkJson = await UserSyncClient.GetDocAsync($"{JournalSyncDocKey}.{i}").ConfigureAwait(false);
                // Missing or empty chunks are skipped rather than failing the pull, so a partial
                // journal can come back.
                if (string.IsNullOrWhiteSpace(chunkJson)) continue;
                var chunk = JsonSerializer.Deserialize<List<JournalEntry>>(chunkJson);
                if (chunk != null) all.AddRange(chunk);
            }
            return all;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wrapper doc shape, stored under <c>content.journal</c>. `chunked:false`
    /// means `entries` is the full bundle and `chunkCount` is 1.
    /// `chunked:true` means `entries` is empty and `chunkCount` says how many
    /// chunk docs to fetch from `content.journal.{N}`.
    /// </summary>
    private sealed class JournalSyncManifest
    {
        public bool Chunked { get; set; }
        public int ChunkCount { get; set; }
        /// <summary>
        /// Kept on the wire for the manifest only; the pull path here returns entries and does not
        /// read it.
        /// </summary>
        public DateTime LastModifiedUtc { get; set; }
        public List<JournalEntry> Entries { get; set; } = new();
    }
}
