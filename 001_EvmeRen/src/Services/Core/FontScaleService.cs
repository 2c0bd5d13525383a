using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Singleton service for managing text scaling across the application.
    /// Updates Application.Resources with scaled font sizes (Scale = size / 10).
    /// </summary>
    public sealed class FontScaleService : INotifyPropertyChanged
    {
        /// <summary>Smallest selectable UI text size.</summary>
        public const int MinTextSize = 8;
        /// <summary>Largest selectable UI text size.</summary>
        public const int MaxTextSize = 16;
        /// <summary>
        /// With Scale = size / 10, this matches DefaultScale of 1.1.
        /// </summary>
        public const int DefaultTextSize = 11;
        /// <summary>Default multiplier: <c>Scale = DefaultTextSize / 10</c>.</summary>
        public const double DefaultScale = 1.1;

        private const string SettingsKey = "TextScale";
        private const string SyncDocKey = "ui.fontscale";
        /// <summary>
        /// Static flag, so the sync push or pull is tried only once per process even if Initialize
        /// runs again.
        /// </summary>
        private static bool _pullAttempted;

        // Serialises background writes; only the most recently requested value is written.
        private static readonly object PersistLock = new object();
        private static int _persistSeq;

        /// <summary>The text size whose scale caps the <see cref="CappedBase12Key"/> resource.</summary>
        public const int CappedTextSize = 10;

        /// <summary>
        /// WPF <c>DynamicResource</c> key that holds the 12pt font size scaled by <see cref="CappedScale"/>,
        /// so it follows the text-size setting but never grows beyond the <see cref="CappedTextSize"/> scale.
        /// </summary>
        public const string CappedBase12Key = "Fs12Max10";

        /// <summary>Scale multiplier for a given literal pt size: <c>Scale = size / 10</c>.</summary>
        public static double ScaleForSize(double size) => size / 10.0;

        /// <summary>Literal pt size for a given scale multiplier; inverse of <see cref="ScaleForSize"/>.</summary>
        public static int SizeForScale(double scale) =>
            Math.Max(MinTextSize, Math.Min(MaxTextSize, (int)Math.Round(scale * 10.0)));

        // Scale persists as a one-number encrypted file in the data folder.
        private static string ScaleFilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "VT5KQ.sysdat");

        private static void MaybePull()
        {
            if (_pullAttempted) return;
            _pullAttempted = true;

            // With a local file the local value wins and is pushed only if nothing was pushed
            // before; without one, the synced value is pulled.
            if (File.Exists(ScaleFilePath))
            {
                SyncedStoreBridge.PushIfNeverPushed(SyncDocKey, () =>
                {
                    var scale = ReadPersistedScale();
                    if (scale == null || scale <= 0) return null;
                    var d = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["scale"] = scale.Value,
                    };
                    return SyncedStoreBridge.ToJson(d);
                });
            }
            else
            {
                _ = PullAndApplyAsync();
            }
        }

        private static async Task PullAndApplyAsync()
        {
            try
            {
                var json = await SyncedStoreBridge.PullAsync(SyncDocKey);
                if (string.IsNullOrWhiteSpace(json)) return;

                // Checked again after the await, because a local save may have happened while the
                // pull was in flight; the local value then wins.
                if (File.Exists(ScaleFilePath)) return;
                var values = SyncedStoreBridge.ParseJson(json);
                double scale = 0;
                // Only a double is accepted; any other stored type leaves scale at 0 and nothing
                // is applied.
                if (values.TryGetValue("scale", out object v) && v is double d)
                    scale = d;

                if (scale > 0)
                {
                    // Resources must be updated on the UI thread, and this continuation may be on
                    // a pool thread.
                    if (Application.Current != null)
                        Application.Current.Dispatcher.Invoke(() => Instance.SetScale(scale));
                    else
                        Instance.SetScale(scale);
                }
            }
            catch
            {
                // silent-suppress: never crash UI
            }
        }

        /// <summary>Singleton instance.</summary>
        public static FontScaleService Instance { get; } = new FontScaleService();

        private double _scale = DefaultScale;

        private FontScaleService()
        {
        }

        /// <summary>Current scale factor (1.0 = normal, 1.1 = 10% larger, etc.).</summary>
        public double Scale
        {
            get => _scale;
            private set
            {
                if (_scale != value)
                {
                    _scale = value;
                    OnPropertyChanged(nameof(Scale));
                }
            }
        }

        /// <summary>Event raised when scale changes.</summary>
        public event Action ScaleChanged;

        /// <summary>Base font sizes (will be scaled).</summary>
        private static readonly double[] BaseSizes = {
            7, 8, 8.5, 9, 9.5, 10, 10.5, 11, 11.5, 12, 12.5, 13, 13.5, 14, 14.5, 15, 16, 16.5,
            17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 30, 32, 34, 36, 38, 40, 42, 44, 46, 48, 52, 56, 58, 64, 66, 68, 74
        };

        /// <summary>Computes the Application.Resources key for a base size (e.g., 10 → "Fs10", 10.5 → "Fs10_5").</summary>
        public static string KeyFor(double baseSize) =>
            "Fs" + baseSize.ToString(CultureInfo.InvariantCulture).Replace(".", "_");

        /// <summary>Returns the scaled font size for a base size using the current Instance scale.</summary>
        public static double Scaled(double baseSize) => EffectiveBase(baseSize) * Instance._scale;

        /// <summary>
        /// Applies the 12pt floor: sizes from 9.0pt up to, but not including, 12.0pt read as 12.0pt;
        /// all other sizes are unchanged.
        /// </summary>
        public static double EffectiveBase(double baseSize) => baseSize >= 9.0 && baseSize < 12.0 ? 12.0 : baseSize;

        /// <summary>
        /// Returns <paramref name="scale"/>, capped at the scale of <see cref="CappedTextSize"/>.
        /// Used for the <see cref="CappedBase12Key"/> resource.
        /// </summary>
        public static double CappedScale(double scale) =>
            scale < ScaleForSize(CappedTextSize) ? scale : ScaleForSize(CappedTextSize);

        /// <summary>Called once at app startup to load the persisted scale and update Application.Resources.</summary>
        public void Initialize()
        {
            double? scale = ReadPersistedScale();
            if (scale == null)
            {
                // Older settings value, used only when no scale file exists; it is copied to the
                // file so later reads find it there.
                double legacy = SettingsService.GetSetting<double>(SettingsKey, 0.0);
                if (legacy > 0)
                {
                    scale = legacy;
                    PersistScale(legacy);
                }
            }

            MaybePull();

            double s = scale ?? DefaultScale;
            // Guards against a non-positive legacy value slipping through as the active scale.
            if (s <= 0) s = DefaultScale;
            _scale = s;

            if (Application.Current != null)
            {
                // Example at scale 1.1: Fs10 becomes 13.2 because 10 reads as 12, and Fs14 becomes
                // 15.4.
                foreach (double baseSize in BaseSizes)
                    Application.Current.Resources[KeyFor(baseSize)] = EffectiveBase(baseSize) * s;

                Application.Current.Resources[CappedBase12Key] = EffectiveBase(12.0) * CappedScale(s);
            }

            // Debug logging
            try
            {
                if (!EvmeRen.Helpers.DebugLog.IsDevMachine) return;
                string logPath = "P:\\Windsurf Projects\\DEBUG FILES\\textscale-init.txt";
                string line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] FontScaleService init: scale={s}, registered {BaseSizes.Length} Fs keys";
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>Sets scale to a new value and updates Application.Resources.</summary>
        public void SetScale(double newScale)
        {
            // Exact equality skip, so re-selecting the current scale does not rewrite resources,
            // persist or raise events.
            if (newScale == _scale) return;

            _scale = newScale;
            // Set directly rather than through the Scale property, so PropertyChanged is raised
            // exactly once here.
            OnPropertyChanged(nameof(Scale));

            if (Application.Current != null)
            {
                foreach (double baseSize in BaseSizes)
                    Application.Current.Resources[KeyFor(baseSize)] = EffectiveBase(baseSize) * newScale;

                Application.Current.Resources[CappedBase12Key] = EffectiveBase(12.0) * CappedScale(newScale);
            }

            // Runs after resources update; writing is in the background, so the file may lag the
            // in-memory scale briefly.
            PersistScale(newScale);
            ScaleChanged?.Invoke();
        }

        private static void PersistScale(double scale)
        {
            string payload = scale.ToString(CultureInfo.InvariantCulture);
            // File and sync work run on the thread pool to keep the UI thread free; overlapping
            // calls run one at a time, and one overtaken by a newer call writes nothing.
            int seq = Interlocked.Increment(ref _persistSeq);
            _ = Task.Run(() =>
            {
                lock (PersistLock)
                {
                    if (seq != Volatile.Read(ref _persistSeq)) return;
                    try
                    {
                        var dir = Path.GetDirectoryName(ScaleFilePath);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllText(ScaleFilePath, EncryptionService.EncryptString(payload));
                    }
                    catch
                    {
                        // silent-suppress: never crash UI
                    }

                    var d = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["scale"] = scale,
                    };
                    // Pushed even when the local write failed, so the synced value can differ from the
                    // file on disk.
                    SyncedStoreBridge.Push(SyncDocKey, SyncedStoreBridge.ToJson(d));
                }
            });
        }

        private static double? ReadPersistedScale()
        {
            try
            {
                if (File.Exists(ScaleFilePath))
                {
                    string enc = File.ReadAllText(ScaleFilePath);
                    string plain = EncryptionService.DecryptString(enc);
                    // Parsed with the invariant culture to match how PersistScale writes it;
                    // non-positive or unparsable values count as absent.
                    if (!string.IsNullOrWhiteSpace(plain) &&
                        double.TryParse(plain.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double s) &&
                        s > 0)
                        return s;
                }
            }
            catch
            {
                // silent-suppress: never crash UI
            }
            return null;
        }

        /// <summary>Raised when any property changes (INotifyPropertyChanged).</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
