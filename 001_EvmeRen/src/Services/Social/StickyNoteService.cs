/*
 * Keeps the user's sticky notes as one store, read and written through the secure file service,
 * cached in memory after the first successful load, and guarded by a semaphore during load and
 * save. Each mutating method loads the cached store, changes its note list in place and calls
 * SaveAsync, which writes the file and then starts an unawaited cloud push of the whole store
 * under one sync key. When there is no local file, LoadAsync tries the cloud copy before falling
 * back to a welcome note. Otherwise it offers the store for a one-time first push. A failed load
 * hands out a sentinel store that SaveAsync refuses to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Models;

namespace EvmeRen.Services.Social;

public class StickyNoteService
{
    private readonly Core.SecureFileService _secureFileService;

    // Personal notes sync across the user's own devices as a single document.
    private const string SyncDocKey = "content.stickynotes";
    /// <summary>
    /// Limit on the serialized store in UTF-8 bytes; a larger store is still saved locally but is
    /// skipped by both the first push and every later push.
    /// </summary>
    private const int MaxSyncDocBytes = 200_000;
    private string _dataPath => Path.Combine(Core.SettingsService.GetDataFolderPath(), "STK9N.sysdat");
    /// <summary>
    /// The one store instance that every caller gets once loaded; callers mutate it directly, and
    /// null means the next LoadAsync reads the file again.
    /// </summary>
    private StickyNoteData? _cachedData;
    /// <summary>
    /// The empty store returned after a failed load, kept so SaveAsync can recognise it by
    /// reference.
    /// </summary>
    private StickyNoteData? _unreadStore;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Shared source for the random tilt and starting position of new notes.
    /// </summary>
    private static readonly Random _rng = new();

    public StickyNoteService(Core.SecureFileService secureFileService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
    }

    public async Task<StickyNoteData> LoadAsync()
    {
        // Fast path that returns the cached instance without taking the lock.
        if (_cachedData != null) return _cachedData;
        await _lock.WaitAsync();
        try
        {
            var data = await _secureFileService.ReadSecure<StickyNoteData>(_dataPath);
            // A null result from the read counts as "no local file yet", the only case where the
            // cloud pull or the welcome note can happen.
            bool freshNotesFile = data == null;
            var loaded = data ?? new StickyNoteData();
            _cachedData = loaded;

            if (freshNotesFile && loaded.Notes.Count == 0)
            {
                // No local file — try this user's cloud copy first (an uninstall or a second device
                // shouldn't start a new device with a lonely welcome note). Brand-new or signed-out
                // users still get the welcome note.
                var pulled = await TryPullFromServerAsync().ConfigureAwait(false);
                // A null or empty pull falls back to the welcome note, so a newly created file
                // always holds at least one note.
                if (pulled is { Count: > 0 })
                {
                    loaded.Notes = pulled;
                }
                else
                {
                    loaded.Notes.Add(CreateWelcomeNote());
                }
                // Written at once so the next start finds a file and skips the pull.
                await _secureFileService.WriteSecure(_dataPath, loaded);
            }
            else
            {
                // First-ever push of a notes store data to the cloud if the user already had notes locally.
                Helpers.Sync.SyncedStoreBridge.PushIfNeverPushed(SyncDocKey, () =>
                {
                    string j = System.Text.Json.JsonSerializer.Serialize(loaded);
                    // Returns null instead of the JSON when the store is over MaxSyncDocBytes.
                    return System.Text.Encoding.UTF8.GetByteCount(j) > MaxSyncDocBytes ? null : j;
                });
            }

            return loaded;
        }
        catch
        {
            // A load failure returns an empty store that is not cached and is never written over
            // the file, so later calls retry the read.
            _cachedData = null;
            _unreadStore = new StickyNoteData();
            return _unreadStore;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(StickyNoteData data)
    {
        await _lock.WaitAsync();
        try
        {
            // A save of the failed-load sentinel returns here, so it neither overwrites the file
            // nor reaches the cloud push below.
            if (ReferenceEquals(data, _unreadStore)) return;
            data.LastModifiedAt = DateTime.UtcNow;
            await _secureFileService.WriteSecure(_dataPath, data);
            // The cache is replaced only after the write succeeds; if WriteSecure throws, the
            // exception propagates and no push starts.
            _cachedData = data;
        }
        finally
        {
            _lock.Release();
        }

        // Best-effort cloud sync with latest changes to other devices (no-ops if unsigned or offline; re-pushed on next save).
        _ = PushToServerAsync(data);
    }

    private static async Task PushToServerAsync(StickyNoteData data)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            // Oversized stores are not sent, which leaves the cloud copy as it was.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxSyncDocBytes) return;
            await Server.UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
        }
        catch { } // sync is advisory; local store always wins if this fails
    }

    private static async Task<List<StickyNote>?> TryPullFromServerAsync()
    {
        try
        {
            var json = await Server.UserSyncClient.GetDocAsync(SyncDocKey).ConfigureAwait(false);
            // A blank response means there is no cloud copy; null makes LoadAsync seed the welcome
            // note.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var data = System.Text.Json.JsonSerializer.Deserialize<StickyNoteData>(json);
            // A malformed document also ends as null through the catch below.
            return data?.Notes;
        }
        catch { return null; }
    }

    /// <summary>
    /// Tilt is NextDouble×6−3 rounded to one decimal, e.g. 0.25 gives −1.5 degrees; X lands in
    /// 300–499 and Y in 200–349 because Next's upper bound is exclusive.
    /// </summary>
    public async Task<StickyNote> AddNoteAsync(string gameName)
    {
        var data = await LoadAsync();
        var note = new StickyNote
        {
            GameName = gameName,
            Title = string.IsNullOrEmpty(gameName) ? "New Note" : gameName,
            ColorPresetName = "Dark",
            TiltDegrees = Math.Round((_rng.NextDouble() * 6) - 3, 1),
            X = 300 + _rng.Next(0, 200),
            Y = 200 + _rng.Next(0, 150),
        };
        // Newest note goes first in the list.
        data.Notes.Insert(0, note);
        await SaveAsync(data);

        // Tracking and achievement checks run after the save; the achievement check is not
        // awaited.
        App.Services?.GetService<Career.ActivityTracker>()?.Track(ActivityType.StickyNoteCreated, gameName);
        Server.ActivityEvents.RecordStickyNoteCreated();
        App.Services?.GetService<Career.AchievementEngine>()?.CheckStickyAchievementsAsync();

        return note;
    }

    public async Task UpdateNoteAsync(StickyNote note)
    {
        var data = await LoadAsync();
        // Replaces the stored note by Id; an unknown Id is ignored without saving, so this never
        // adds a note.
        var idx = data.Notes.FindIndex(n => n.Id == note.Id);
        if (idx >= 0)
        {
            note.ModifiedUtc = DateTime.UtcNow;
            data.Notes[idx] = note;
            await SaveAsync(data);
        }
    }

    public async Task DeleteNoteAsync(string noteId)
    {
        var data = await LoadAsync();
        // Saves even when no note matched the Id.
        data.Notes.RemoveAll(n => n.Id == noteId);
        await SaveAsync(data);
    }

    public async Task ToggleFavoriteAsync(string noteId)
    {
        var data = await LoadAsync();
        var note = data.Notes.FirstOrDefault(n => n.Id == noteId);
        if (note != null)
        {
            note.IsFavorite = !note.IsFavorite;
            await SaveAsync(data);
        }
    }

    public async Task<List<StickyNote>> GetOpenNotesAsync()
    {
        var data = await LoadAsync();
        // These open flags are what the window manager reopens at start.
        return data.Notes.Where(n => n.IsOpen).ToList();
    }

    public async Task<List<StickyNote>> SearchAsync(string query)
    {
        var data = await LoadAsync();
        // An empty query returns the live list itself, while a filtered search returns a new list.
        if (string.IsNullOrWhiteSpace(query)) return data.Notes;

        var terms = Helpers.SearchTerms.Parse(query);
        if (terms.IsEmpty) return data.Notes;

        // Title, game name, RTF content and tags of each note are all fed to one matcher from the
        // parsed terms, and its Matched result decides inclusion.
        return data.Notes.Where(n =>
        {
            var m = terms.Begin();
            m.Add(n.Title);
            m.Add(n.GameName);
            m.Add(n.ContentRtf);
            m.AddRange(n.Tags);
            return m.Matched;
        }).ToList();
    }

    public async Task<List<IGrouping<string, StickyNote>>> GetGroupedNotesAsync()
    {
        var data = await LoadAsync();
        // Notes with no game fall under "General", sorted by the key "ZZZZ" so it comes after
        // ordinary names, e.g. Apex, Zelda, General.
        return data.Notes
            .GroupBy(n => string.IsNullOrEmpty(n.GameName) ? "General" : n.GameName)
            .OrderBy(g => g.Key == "General" ? "ZZZZ" : g.Key)
            .ToList();
    }

    /// <summary>
    /// Open flag and geometry are changed together and written in one save.
    /// </summary>
    public async Task SetNoteOpenState(string noteId, bool isOpen, double x, double y, double w, double h)
    {
        var data = await LoadAsync();
        var note = data.Notes.FirstOrDefault(n => n.Id == noteId);
        if (note != null)
        {
            note.IsOpen = isOpen;
            note.X = x;
            note.Y = y;
            note.Width = w;
            note.Height = h;
            await SaveAsync(data);
        }
    }

    internal static string Tr(string s) => Helpers.Localization.LocalizationManager.Tr(s);

    /// <summary>
    /// Fixed Id, so the welcome note is the same note on every device and in every copy of the
    /// store.
    /// </summary>
    public const string WelcomeNoteId = "welcome-sticky-note";

    private static StickyNote CreateWelcomeNote()
    {
        // Color table entries 1–3 (light gray body, green accent, gray hint) are picked by
        // \cf1–\cf3; every translated string passes through RtfEscape so braces, backslashes and
        // non-ASCII text stay valid RTF.
        var welcomeRtf = "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Segoe UI;}}" +
            "{\\colortbl;\\red245\\green245\\blue245;\\red76\\green175\\blue80;\\red187\\green187\\blue187;}\n" +
            "\\f0\\fs24\\cf2\\b " + RtfEscape(Tr("Sticky Notes")) + "\\b0\\cf1\\par\n" +
            "\\par\n" +
            "\\fs20 " + RtfEscape(Tr("Your personal notes that float on top of games!")) + "\\par\n" +
            "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Resize")) + "\\b0  \\endash  " + RtfEscape(Tr("drag any edge or corner")) + "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Move")) + "\\b0  \\endash  " + RtfEscape(Tr("drag the note body")) + "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Colors")) + "\\b0  \\endash  " + RtfEscape(Tr("right-click > Note Color")) + "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Images")) + "\\b0  \\endash  " + RtfEscape(Tr("Ctrl+V to paste, or right-click > Add Image")) + "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Opacity")) + "\\b0  \\endash  " + RtfEscape(Tr("right-click > Opacity")) + "\\par\n" +
            "\\cf2\\bullet\\cf1  \\b " + RtfEscape(Tr("Ghost Mode")) + "\\b0  \\endash  " + RtfEscape(Tr("clicks pass through to the game")) + "\\par\n" +
            "\\par\n" +
            "\\cf3\\i " + RtfEscape(Tr("Run games in Borderless/Windowed mode for notes to stay visible.")) + "\\i0\\par\n" +
            "}";

        return new StickyNote
        {
            Id = WelcomeNoteId,
            Title = Tr("Welcome to Sticky Notes!"),
            GameName = "",
            ColorPresetName = "Dark",
            Paper = PaperStyle.Blank,
            TiltDegrees = -1.5,
            FontFamily = "Segoe UI",
            ContentRtf = welcomeRtf,
        };
    }

    // Escapes text into RTF: backslash/brace get a leading backslash, other ASCII passes through (keeps
    // translation text verbatim except the RTF specials), and other chars use the short `\uN?` Unicode escape.
    internal static string RtfEscape(string? s)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new System.Text.StringBuilder(s.Length + 16);
        foreach (char ch in s)
        {
            if (ch == '\\' || ch == '{' || ch == '}') sb.Append('\\').Append(ch);
            else if (ch < 0x80) sb.Append(ch);
            else sb.Append("\\u").Append(((short)ch).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The next LoadAsync rereads the file; store references already held by callers keep their old
    /// instance.
    /// </summary>
    public void InvalidateCache() => _cachedData = null;
}
