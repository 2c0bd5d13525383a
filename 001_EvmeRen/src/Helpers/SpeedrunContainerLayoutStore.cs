/*
 * Stores the speedrun overlay's container layout in one encrypted JSON file and sends every save
 * to server sync. The layout covers positions, sizes, side panels, backgrounds, decorations and
 * visibility flags. Every public getter takes the shared lock and calls Read, which decrypts,
 * deserializes and normalizes the whole file, and then returns one field; every setter goes
 * through Update, which reads, changes and writes back the full state. No state is kept in memory
 * between calls. On first use the static constructor either seeds the server from an existing file
 * or pulls a layout in the background. While that pull is pending, Read does not create the file
 * from the legacy settings keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Speedrun;
using EvmeRen.Helpers.Sync;

namespace EvmeRen.Helpers;

public static class SpeedrunContainerLayoutStore
{
    /// <summary>
    /// Guards every read and every read-modify-write of the file, including the background pull and
    /// the server seed callback, so two saves in this process cannot interleave and drop each
    /// other's changes.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Set while the startup server pull runs. It is volatile because the pull clears it on a
    /// thread-pool thread, while Read checks it on whatever thread calls a property.
    /// </summary>
    private static volatile bool _pullPending;

    // Backup-only settings keys, read once when migrating to the file layout.
    private const string LegacySplitsX = "Speedrun.ContainerSplitsX";
    private const string LegacySplitsY = "Speedrun.ContainerSplitsY";
    private const string LegacyWebcamX = "Speedrun.ContainerWebcamX";
    private const string LegacyWebcamY = "Speedrun.ContainerWebcamY";

    /// <summary>
    /// These sizes are both the State initializers and the values Clamp returns for zero, negative
    /// or NaN input.
    /// </summary>
    private const double DefaultThickness = 320d;
    private const double DefaultSplitsWidth = 300d;
    private const double DefaultWebcamWidth = 300d;
    private const double DefaultChatWidth = 300d;
    private const double DefaultChatHeight = 320d;

    /// <summary>
    /// Resolved on every access, so it follows whatever SettingsService.GetDataFolderPath returns
    /// at that moment.
    /// </summary>
    private static string FilePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "CN4TX.sysdat");

    /// <summary>
    /// Serialized shape of the whole layout, written to the file as JSON and pushed to server sync
    /// under one key. Property names are the JSON keys, so renaming one makes saved files and
    /// pulled data fall back to that property's initializer.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Coordinates start at -1, and Normalize's chat migration treats negative chat coordinates
        /// as unset.
        /// </summary>
        public double SplitsX { get; set; } = -1;
        public double SplitsY { get; set; } = -1;
        public double WebcamX { get; set; } = -1;
        public double WebcamY { get; set; } = -1;
        public double TwitchChatX { get; set; } = -1;
        public double TwitchChatY { get; set; } = -1;
        public double YouTubeChatX { get; set; } = -1;
        public double YouTubeChatY { get; set; } = -1;
        public double SplitsWidth { get; set; } = DefaultSplitsWidth;
        public double WebcamWidth { get; set; } = DefaultWebcamWidth;

        public double TwitchChatWidth { get; set; } = DefaultChatWidth;
        public double TwitchChatHeight { get; set; } = DefaultChatHeight;
        public double YouTubeChatWidth { get; set; } = DefaultChatWidth;
        public double YouTubeChatHeight { get; set; } = DefaultChatHeight;
        public double LeftWidth { get; set; } = DefaultThickness;
        public double RightWidth { get; set; } = DefaultThickness;
        public double TopHeight { get; set; } = DefaultThickness;
        public double BottomHeight { get; set; } = DefaultThickness;
        /// <summary>
        /// These have no initializer, so they stay null when the file has no such keys. Normalize
        /// uses that all-null case to copy LeftBackgroundImage to all four sides.
        /// </summary>
        public string LeftBg { get; set; }
        public string RightBg { get; set; }
        public string TopBg { get; set; }
        public string BottomBg { get; set; }
        public double LeftBgScale { get; set; } = 1.0;
        public double RightBgScale { get; set; } = 1.0;
        public double TopBgScale { get; set; } = 1.0;
        public double BottomBgScale { get; set; } = 1.0;
        public double LeftOpacity { get; set; } = 1.0;
        public double RightOpacity { get; set; } = 1.0;
        public double TopOpacity { get; set; } = 1.0;
        public double BottomOpacity { get; set; } = 1.0;
        public List<SideDecoration> LeftDecor { get; set; } = new();
        public List<SideDecoration> RightDecor { get; set; } = new();
        public List<SideDecoration> TopDecor { get; set; } = new();
        public List<SideDecoration> BottomDecor { get; set; } = new();
        public bool SplitsTransparent { get; set; }
        /// <summary>
        /// Nullable so that Normalize and the getters can tell an absent value from false and apply
        /// a default per flag.
        /// </summary>
        public bool? ShowLeftSide { get; set; }
        public bool? ShowRightSide { get; set; }
        public bool? ShowTopSide { get; set; }
        public bool? ShowBottomSide { get; set; }
        public bool? ShowSplits { get; set; }
        public bool? ShowWebcam { get; set; }
        public bool? ShowTwitchChat { get; set; }
        public bool? ShowYouTubeChat { get; set; }

        // Legacy: kept on the read path so old .sysdat files deserialize
        // cleanly. Migrated to TwitchChatX/Y + flags on load.
        public double ChatX { get; set; } = -1;
        public double ChatY { get; set; } = -1;
        public bool? ShowChat { get; set; }

        // Legacy Splits-only side. Migrated into Show*Side flags on load.
        public string SplitsSide { get; set; } = "Left";
        public string LeftBackgroundImage { get; set; } = "";
    }

    /// <summary>
    /// Returns a new, normalized State on every call, and callers hold _lock. A file that exists
    /// but fails to decrypt or parse, or holds blank or null JSON, yields defaults without the file
    /// being touched, and the next Update overwrites it.
    /// </summary>
    private static State Read()
    {
        if (File.Exists(FilePath))
        {
            try
            {
                var enc = File.ReadAllText(FilePath);
                var json = EncryptionService.DecryptString(enc);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var parsed = JsonSerializer.Deserialize<State>(json);
                    if (parsed != null) return Normalize(parsed);
                }
            }
            catch
            {
            }
            return Normalize(new State());
        }

        // There is no file yet, so the old settings keys are read. Unless a server pull is still
        // pending, the Write below creates the file, and later reads take the file branch.
        var migrated = new State();
        try
        {
            migrated.SplitsX = SettingsService.GetSetting<double>(LegacySplitsX, -1);
            migrated.SplitsY = SettingsService.GetSetting<double>(LegacySplitsY, -1);
            migrated.WebcamX = SettingsService.GetSetting<double>(LegacyWebcamX, -1);
            migrated.WebcamY = SettingsService.GetSetting<double>(LegacyWebcamY, -1);
        }
        catch
        {
        }

        migrated.ShowLeftSide = false;
        migrated.ShowRightSide = true;
        migrated.ShowTopSide = false;
        migrated.ShowBottomSide = false;
        // While the startup pull is pending, writing here would create the file and make the pull
        // discard the server layout. So the migrated state is returned unsaved, and the settings
        // keys are read again on the next call.
        if (_pullPending) return Normalize(migrated);
        // Write also pushes to server sync, so the first successful migration uploads the migrated
        // state.
        Write(migrated);
        return Normalize(migrated);
    }

    /// <summary>
    /// Fills values that older file shapes lack and brings sizes, scales and opacities back into
    /// range. It changes and returns the same instance and runs on every Read, so out-of-range
    /// values stored by setters are corrected when read, not when saved.
    /// </summary>
    private static State Normalize(State s)
    {
        s.LeftBackgroundImage ??= "";
        // Any casing of Right becomes Right; every other value, null included, becomes Left.
        s.SplitsSide = string.Equals(s.SplitsSide, "Right", StringComparison.OrdinalIgnoreCase) ? "Right" : "Left";

        // Runs only when both flags are absent. For example, an old file with SplitsSide "right"
        // is normalized to Right, giving ShowRightSide true and ShowLeftSide false, while the top
        // and bottom flags stay null.
        if (s.ShowLeftSide == null && s.ShowRightSide == null)
        {
            var useRight = string.Equals(s.SplitsSide, "Right", StringComparison.OrdinalIgnoreCase);
            s.ShowRightSide = useRight;
            s.ShowLeftSide = !useRight;
        }

        // Copies the old single chat position only when both Twitch coordinates are unset and at
        // least one old coordinate is non-negative. For example, ChatX 40 and ChatY -1 give
        // TwitchChatX 40 and TwitchChatY -1.
        if (s.TwitchChatX < 0 && s.TwitchChatY < 0 && (s.ChatX >= 0 || s.ChatY >= 0))
        {
            s.TwitchChatX = s.ChatX;
            s.TwitchChatY = s.ChatY;
        }

        // When all four are null, each side takes the one legacy image. If even one side is set,
        // the stored values are kept, and any nulls become empty text on the next line.
        if (s.LeftBg == null && s.RightBg == null && s.TopBg == null && s.BottomBg == null)
        {
            var legacy = s.LeftBackgroundImage ?? "";
            s.LeftBg = legacy;
            s.RightBg = legacy;
            s.TopBg = legacy;
            s.BottomBg = legacy;
        }

        s.LeftBg ??= ""; s.RightBg ??= ""; s.TopBg ??= ""; s.BottomBg ??= "";

        // ClampScale turns zero, negative or NaN into 1.0 and limits the rest to 0.1 through 8.0,
        // so 12 becomes 8.0 and 0.05 becomes 0.1. ClampOpacity turns NaN into 1.0 and limits the
        // rest to 0 through 1, so -0.5 becomes 0.
        s.LeftBgScale = ClampScale(s.LeftBgScale);
        s.RightBgScale = ClampScale(s.RightBgScale);
        s.TopBgScale = ClampScale(s.TopBgScale);
        s.BottomBgScale = ClampScale(s.BottomBgScale);
        s.LeftOpacity = ClampOpacity(s.LeftOpacity);
        s.RightOpacity = ClampOpacity(s.RightOpacity);
        s.TopOpacity = ClampOpacity(s.TopOpacity);
        s.BottomOpacity = ClampOpacity(s.BottomOpacity);

        s.LeftDecor ??= new List<SideDecoration>();
        s.RightDecor ??= new List<SideDecoration>();
        s.TopDecor ??= new List<SideDecoration>();
        s.BottomDecor ??= new List<SideDecoration>();

        // An absent Twitch flag takes the old ShowChat flag, and shows chat when that is absent
        // too.
        if (s.ShowTwitchChat == null) s.ShowTwitchChat = s.ShowChat ?? true;

        // For SplitsWidth, 50 becomes 120, 1000 becomes 900, and 0 or NaN becomes the 300 default.
        s.SplitsWidth = Clamp(s.SplitsWidth, 120, 900, DefaultSplitsWidth);
        s.WebcamWidth = Clamp(s.WebcamWidth, 120, 900, DefaultWebcamWidth);
        s.TwitchChatWidth = Clamp(s.TwitchChatWidth, 160, 900, DefaultChatWidth);
        s.TwitchChatHeight = Clamp(s.TwitchChatHeight, 140, 4320, DefaultChatHeight);
        s.YouTubeChatWidth = Clamp(s.YouTubeChatWidth, 160, 900, DefaultChatWidth);
        s.YouTubeChatHeight = Clamp(s.YouTubeChatHeight, 140, 4320, DefaultChatHeight);
        s.LeftWidth = Clamp(s.LeftWidth, 160, 1200, DefaultThickness);
        s.RightWidth = Clamp(s.RightWidth, 160, 1200, DefaultThickness);
        s.TopHeight = Clamp(s.TopHeight, 160, 1200, DefaultThickness);
        s.BottomHeight = Clamp(s.BottomHeight, 160, 1200, DefaultThickness);

        return s;
    }

    /// <summary>
    /// Zero and negative values get the fallback rather than min, so a zeroed size goes back to the
    /// default instead of the smallest allowed size.
    /// </summary>
    private static double Clamp(double v, double min, double max, double fallback)
    {
        if (double.IsNaN(v) || v <= 0) return fallback;
        if (v < min) return min;
        if (v > max) return max;
        return v;
    }

    private static double ClampScale(double v) => (double.IsNaN(v) || v <= 0) ? 1.0 : Math.Max(0.1, Math.Min(v, 8.0));
    private static double ClampOpacity(double v) => double.IsNaN(v) ? 1.0 : Math.Max(0.0, Math.Min(v, 1.0));

    /// <summary>
    /// Saves the state as given, without normalizing it. A failed file write is swallowed, yet the
    /// server push below still runs, so the server can hold a layout that the local file does not.
    /// </summary>
    private static void Write(State state)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(state);
            File.WriteAllText(FilePath, EncryptionService.EncryptString(json));
        }
        catch
        {
        }

        // Server-sync: push the whole layout state. Keep this model's
        // property names / types stable once a build has shipped.
        SpeedrunSyncHelper.PushFireAndForget("speedrun.containerlayout", state);
    }

    /// <summary>
    /// Runs once, before the first member of this class is used, so the choice between seeding and
    /// pulling is made before any Read.
    /// </summary>
    static SpeedrunContainerLayoutStore()
    {
        TryHydrateFromServerFireAndForget();
    }

    // If a local CN4TX.sysdat exists, seed the server once; otherwise pull
    // the saved layout from the server in the background. Never overwrites
    // an existing local file.
    private static void TryHydrateFromServerFireAndForget()
    {
        if (File.Exists(FilePath))
        {
            // The callback runs Read under the lock, so the pushed JSON is the normalized state at
            // the moment the callback runs.
            SyncedStoreBridge.PushIfNeverPushed("speedrun.containerlayout", () =>
            {
                State snapshot;
                lock (_lock) { snapshot = Read(); }
                return JsonSerializer.Serialize(snapshot, JsonOptionsProvider.Compact);
            });
            return;
        }
        // Set before the task starts, so any Read during the pull skips the legacy migration
        // write.
        _pullPending = true;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var pulled = await SpeedrunSyncHelper
                    .TryPullAsync<State>("speedrun.containerlayout")
                    .ConfigureAwait(false);
                // On a null result the file stays absent, and once the flag clears in finally, a
                // later Read migrates from the settings keys.
                if (pulled == null) return;
                lock (_lock)
                {
                    // Checked again under the lock because a save made during the pull may have
                    // created the file; in that case the local layout wins.
                    if (File.Exists(FilePath)) return;
                    // Write also pushes the pulled state back to server sync.
                    Write(Normalize(pulled));
                }
            }
            catch { }
            finally { _pullPending = false; }
        });
    }

    /// <summary>
    /// Read, mutate and Write run under one hold of the lock, so each save rewrites and pushes the
    /// whole state. A mutation that throws skips the write.
    /// </summary>
    private static void Update(Action<State> mutate)
    {
        lock (_lock)
        {
            var s = Read();
            mutate(s);
            Write(s);
        }
    }

    /// <summary>
    /// Each getter decrypts and parses the whole file, and returns -1 when neither the file nor the
    /// legacy keys hold that position.
    /// </summary>
    public static double SplitsX { get { lock (_lock) return Read().SplitsX; } }
    public static double SplitsY { get { lock (_lock) return Read().SplitsY; } }
    public static double WebcamX { get { lock (_lock) return Read().WebcamX; } }
    public static double WebcamY { get { lock (_lock) return Read().WebcamY; } }
    public static double TwitchChatX { get { lock (_lock) return Read().TwitchChatX; } }
    public static double TwitchChatY { get { lock (_lock) return Read().TwitchChatY; } }
    public static double YouTubeChatX { get { lock (_lock) return Read().YouTubeChatX; } }
    public static double YouTubeChatY { get { lock (_lock) return Read().YouTubeChatY; } }

    /// <summary>
    /// Both coordinates are saved in one Update, which means one file write and one push per move.
    /// </summary>
    public static void SaveSplitsPosition(double x, double y) => Update(s => { s.SplitsX = x; s.SplitsY = y; });
    public static void SaveWebcamPosition(double x, double y) => Update(s => { s.WebcamX = x; s.WebcamY = y; });
    public static void SaveTwitchChatPosition(double x, double y) => Update(s => { s.TwitchChatX = x; s.TwitchChatY = y; });
    public static void SaveYouTubeChatPosition(double x, double y) => Update(s => { s.YouTubeChatX = x; s.YouTubeChatY = y; });

    /// <summary>
    /// Setters store the raw value and the getter returns it clamped through Normalize, so setting
    /// 50 reads back as 120.
    /// </summary>
    public static double SplitsWidth { get { lock (_lock) return Read().SplitsWidth; } set => Update(s => s.SplitsWidth = value); }
    public static double WebcamWidth { get { lock (_lock) return Read().WebcamWidth; } set => Update(s => s.WebcamWidth = value); }
    public static double TwitchChatWidth { get { lock (_lock) return Read().TwitchChatWidth; } set => Update(s => s.TwitchChatWidth = value); }
    public static double TwitchChatHeight { get { lock (_lock) return Read().TwitchChatHeight; } set => Update(s => s.TwitchChatHeight = value); }
    public static double YouTubeChatWidth { get { lock (_lock) return Read().YouTubeChatWidth; } set => Update(s => s.YouTubeChatWidth = value); }
    public static double YouTubeChatHeight { get { lock (_lock) return Read().YouTubeChatHeight; } set => Update(s => s.YouTubeChatHeight = value); }
    public static double LeftWidth { get { lock (_lock) return Read().LeftWidth; } set => Update(s => s.LeftWidth = value); }
    public static double RightWidth { get { lock (_lock) return Read().RightWidth; } set => Update(s => s.RightWidth = value); }
    public static double TopHeight { get { lock (_lock) return Read().TopHeight; } set => Update(s => s.TopHeight = value); }
    public static double BottomHeight { get { lock (_lock) return Read().BottomHeight; } set => Update(s => s.BottomHeight = value); }

    /// <summary>
    /// A null passed to a setter is stored as empty text, and the getter never returns null.
    /// </summary>
    public static string LeftBg { get { lock (_lock) return Read().LeftBg ?? ""; } set => Update(s => s.LeftBg = value ?? ""); }
    public static string RightBg { get { lock (_lock) return Read().RightBg ?? ""; } set => Update(s => s.RightBg = value ?? ""); }
    public static string TopBg { get { lock (_lock) return Read().TopBg ?? ""; } set => Update(s => s.TopBg = value ?? ""); }
    public static string BottomBg { get { lock (_lock) return Read().BottomBg ?? ""; } set => Update(s => s.BottomBg = value ?? ""); }

    /// <summary>
    /// Side names match exactly and are case-sensitive. Anything else, including null or "left",
    /// gets the Bottom value.
    /// </summary>
    public static double GetBgScale(string side)
    {
        lock (_lock) {
            var s = Read();
            return side switch {
                "Left" => s.LeftBgScale,
                "Right" => s.RightBgScale,
                "Top" => s.TopBgScale,
                _ => s.BottomBgScale
            };
        }
    }

    /// <summary>
    /// Uses the same matching as GetBgScale, so an unknown side writes the Bottom scale. The value
    /// is clamped on the next read, not here.
    /// </summary>
    public static void SetBgScale(string side, double v) => Update(s => {
        switch(side) {
            case "Left": s.LeftBgScale = v; break;
            case "Right": s.RightBgScale = v; break;
            case "Top": s.TopBgScale = v; break;
            default: s.BottomBgScale = v; break;
        }
    });

    public static double GetOpacity(string side)
    {
        lock (_lock) {
            var s = Read();
            return side switch {
                "Left" => s.LeftOpacity,
                "Right" => s.RightOpacity,
                "Top" => s.TopOpacity,
                _ => s.BottomOpacity
            };
        }
    }

    /// <summary>
    /// An unknown side writes the Bottom opacity. An out-of-range value stays in the file and reads
    /// back clamped.
    /// </summary>
    public static void SetOpacity(string side, double v) => Update(s => {
        switch(side) {
            case "Left": s.LeftOpacity = v; break;
            case "Right": s.RightOpacity = v; break;
            case "Top": s.TopOpacity = v; break;
            default: s.BottomOpacity = v; break;
        }
    });

    /// <summary>
    /// Returns the list from a freshly read State, so editing it changes nothing on disk; pass the
    /// edited list to SetDecor to save it.
    /// </summary>
    public static List<SideDecoration> GetDecor(string side)
    {
        lock (_lock) {
            var s = Read();
            return side switch {
                "Left" => s.LeftDecor,
                "Right" => s.RightDecor,
                "Top" => s.TopDecor,
                _ => s.BottomDecor
            };
        }
    }

    /// <summary>
    /// The given list is stored and serialized. A null list reads back as empty, because Normalize
    /// replaces null decoration lists.
    /// </summary>
    public static void SetDecor(string side, List<SideDecoration> list) => Update(s => {
        switch(side) {
            case "Left": s.LeftDecor = list; break;
            case "Right": s.RightDecor = list; break;
            case "Top": s.TopDecor = list; break;
            default: s.BottomDecor = list; break;
        }
    });

    /// <summary>
    /// Absent flags mean shown for splits, webcam and Twitch chat, and hidden for YouTube chat.
    /// </summary>
    public static bool ShowSplits { get { lock (_lock) return Read().ShowSplits ?? true; } set => Update(s => s.ShowSplits = value); }
    public static bool ShowWebcam { get { lock (_lock) return Read().ShowWebcam ?? true; } set => Update(s => s.ShowWebcam = value); }
    public static bool ShowTwitchChat { get { lock (_lock) return Read().ShowTwitchChat ?? true; } set => Update(s => s.ShowTwitchChat = value); }
    public static bool ShowYouTubeChat { get { lock (_lock) return Read().ShowYouTubeChat ?? false; } set => Update(s => s.ShowYouTubeChat = value); }
    public static bool SplitsTransparent { get { lock (_lock) return Read().SplitsTransparent; } set => Update(s => s.SplitsTransparent = value); }

    /// <summary>
    /// These defaults match the migration in Read, where only the right side is shown.
    /// </summary>
    public static bool ShowLeftSide { get { lock (_lock) return Read().ShowLeftSide ?? false; } set => Update(s => s.ShowLeftSide = value); }
    public static bool ShowRightSide { get { lock (_lock) return Read().ShowRightSide ?? true; } set => Update(s => s.ShowRightSide = value); }
    public static bool ShowTopSide { get { lock (_lock) return Read().ShowTopSide ?? false; } set => Update(s => s.ShowTopSide = value); }
    public static bool ShowBottomSide { get { lock (_lock) return Read().ShowBottomSide ?? false; } set => Update(s => s.ShowBottomSide = value); }

    /// <summary>Copy every container-layout field (position/size/visibility/transparency) for a stream-layout snapshot.</summary>
    public static SpeedrunStreamLayout CaptureCurrent(string id, string name)
    {
        lock (_lock)
        {
            // One Read under the lock, so every field comes from the same saved state. Nullable
            // flags get the same defaults as the getters, and decoration lists go through
            // CloneDecorations.
            var s = Read();
            return new SpeedrunStreamLayout
            {
                Id = id,
                Name = name ?? "",
                SplitsX = s.SplitsX,
                SplitsY = s.SplitsY,
                WebcamX = s.WebcamX,
                WebcamY = s.WebcamY,
                TwitchChatX = s.TwitchChatX,
                TwitchChatY = s.TwitchChatY,
                YouTubeChatX = s.YouTubeChatX,
                YouTubeChatY = s.YouTubeChatY,
                SplitsWidth = s.SplitsWidth,
                WebcamWidth = s.WebcamWidth,
                TwitchChatWidth = s.TwitchChatWidth,
                TwitchChatHeight = s.TwitchChatHeight,
                YouTubeChatWidth = s.YouTubeChatWidth,
                YouTubeChatHeight = s.YouTubeChatHeight,
                LeftWidth = s.LeftWidth,
                RightWidth = s.RightWidth,
                TopHeight = s.TopHeight,
                BottomHeight = s.BottomHeight,
                LeftBg = s.LeftBg ?? "",
                RightBg = s.RightBg ?? "",
                TopBg = s.TopBg ?? "",
                BottomBg = s.BottomBg ?? "",
                LeftBgScale = s.LeftBgScale,
                RightBgScale = s.RightBgScale,
                TopBgScale = s.TopBgScale,
                BottomBgScale = s.BottomBgScale,
                LeftOpacity = s.LeftOpacity,
                RightOpacity = s.RightOpacity,
                TopOpacity = s.TopOpacity,
                BottomOpacity = s.BottomOpacity,
                LeftDecor = SpeedrunStreamLayout.CloneDecorations(s.LeftDecor),
                RightDecor = SpeedrunStreamLayout.CloneDecorations(s.RightDecor),
                TopDecor = SpeedrunStreamLayout.CloneDecorations(s.TopDecor),
                BottomDecor = SpeedrunStreamLayout.CloneDecorations(s.BottomDecor),
                SplitsTransparent = s.SplitsTransparent,
                ShowLeftSide = s.ShowLeftSide ?? false,
                ShowRightSide = s.ShowRightSide ?? true,
                ShowTopSide = s.ShowTopSide ?? false,
                ShowBottomSide = s.ShowBottomSide ?? false,
                ShowSplits = s.ShowSplits ?? true,
                ShowWebcam = s.ShowWebcam ?? true,
                ShowTwitchChat = s.ShowTwitchChat ?? true,
                ShowYouTubeChat = s.ShowYouTubeChat ?? false
            };
        }
    }

    /// <summary>
    /// A null layout is ignored. Otherwise every field is replaced in one Update, which means one
    /// write and one push, and values are stored as given and clamped only when read back.
    /// </summary>
    public static void ApplySnapshot(SpeedrunStreamLayout layout)
    {
        if (layout == null) return;
        Update(s => {
            s.SplitsX = layout.SplitsX;
            s.SplitsY = layout.SplitsY;
            s.WebcamX = layout.WebcamX;
            s.WebcamY = layout.WebcamY;
            s.TwitchChatX = layout.TwitchChatX;
            s.TwitchChatY = layout.TwitchChatY;
            s.YouTubeChatX = layout.YouTubeChatX;
            s.YouTubeChatY = layout.YouTubeChatY;
            s.SplitsWidth = layout.SplitsWidth;
            s.WebcamWidth = layout.WebcamWidth;
            s.TwitchChatWidth = layout.TwitchChatWidth;
            s.TwitchChatHeight = layout.TwitchChatHeight;
            s.YouTubeChatWidth = layout.YouTubeChatWidth;
            s.YouTubeChatHeight = layout.YouTubeChatHeight;
            s.LeftWidth = layout.LeftWidth;
            s.RightWidth = layout.RightWidth;
            s.TopHeight = layout.TopHeight;
            s.BottomHeight = layout.BottomHeight;
            s.LeftBg = layout.LeftBg ?? "";
            s.RightBg = layout.RightBg ?? "";
            s.TopBg = layout.TopBg ?? "";
            s.BottomBg = layout.BottomBg ?? "";
            s.LeftBgScale = layout.LeftBgScale;
            s.RightBgScale = layout.RightBgScale;
            s.TopBgScale = layout.TopBgScale;
            s.BottomBgScale = layout.BottomBgScale;
            s.LeftOpacity = layout.LeftOpacity;
            s.RightOpacity = layout.RightOpacity;
            s.TopOpacity = layout.TopOpacity;
            s.BottomOpacity = layout.BottomOpacity;
            // Decorations pass through CloneDecorations rather than taking the snapshot's list
            // objects directly.
            s.LeftDecor = SpeedrunStreamLayout.CloneDecorations(layout.LeftDecor);
            s.RightDecor = SpeedrunStreamLayout.CloneDecorations(layout.RightDecor);
            s.TopDecor = SpeedrunStreamLayout.CloneDecorations(layout.TopDecor);
            s.BottomDecor = SpeedrunStreamLayout.CloneDecorations(layout.BottomDecor);
            s.SplitsTransparent = layout.SplitsTransparent;
            s.ShowLeftSide = layout.ShowLeftSide;
            s.ShowRightSide = layout.ShowRightSide;
            s.ShowTopSide = layout.ShowTopSide;
            s.ShowBottomSide = layout.ShowBottomSide;
            s.ShowSplits = layout.ShowSplits;
            s.ShowWebcam = layout.ShowWebcam;
            s.ShowTwitchChat = layout.ShowTwitchChat;
            s.ShowYouTubeChat = layout.ShowYouTubeChat;
        });
    }
}
