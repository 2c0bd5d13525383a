using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

/// <summary>
/// Owns the single user-chosen application UI-scale percentage, persists it, and tells
/// listeners when the effective value changes.
///
/// <para><c>UserPercent &lt;= 0</c> is the sentinel for <c>Automatic</c> — no fixed scale is
/// applied. The percentage is clamped to 70–250 % on read and write so a hand-edited
/// settings file can't shrink the UI into uselessness or break the layout.</para></summary>
public sealed class UiScaleService : INotifyPropertyChanged
{
    public const int MinPercent = 70;
    public const int AbsoluteMaxPercent = 250;
    public const int StepPercent = 5;
    public const int StandardPercent = 100;

    public static UiScaleService Instance { get; } = new UiScaleService();

    // Encrypted file in the data folder holding the percentage as its decrypted content.
    // The value is also synced through SyncedStoreBridge under this key.
    private const string SyncDocKey = "ui.appscale";

    // One pull per process lifetime, fired from Initialize().
    private static bool _pullAttempted;

    // Serialises background writes; only the most recently requested value is written.
    private static readonly object PersistLock = new object();
    private static int _persistSeq;

    private static string ScaleFilePath => Path.Combine(SettingsService.GetDataFolderPath(), "ZW6TP.sysdat");

    private int _userPercent;

    private UiScaleService()
    {
    }

    /// <summary>User's chosen percentage. 0 = Automatic. Otherwise clamped 70–250 %.</summary>
    public int UserPercent => _userPercent;

    /// <summary><see langword="true"/> when <see cref="UserPercent"/> is the Automatic sentinel.</summary>
    public bool IsAutomatic => _userPercent <= 0;

    /// <summary>Effective scale handed to the tree, or null when <see cref="IsAutomatic"/>.</summary>
    public double? DesiredScale => _userPercent <= 0 ? null : Normalize(_userPercent) / 100.0;

    /// <summary>Raised whenever the user-chosen percentage changes.</summary>
    public event Action ScaleChanged;

    /// <summary>Clamp user percent to 70–250 % on 5 % steps.</summary>
    public static int Normalize(int percent)
    {
        const int min = 70, max = 250, step = 5;
        int rounded = (int)Math.Round(percent / (double)step) * step;
        return Math.Max(min, Math.Min(max, rounded));
    }

    /// <summary>Initialize from persisted settings.
    ///
    /// <para>Reads the local file synchronously and applies its stored percent immediately.
    /// Then, once per process, either seeds the cloud copy from the local file or, when no
    /// local file exists, pulls the cloud value in the background and applies it.</para></summary>
    public void Initialize()
    {
        int? saved = ReadPersistedPercent();
        _userPercent = saved ?? 0;
        // Best-effort pull on the first call this process; subsequent calls are no-ops.
        MaybePull();
    }

    private static void MaybePull()
    {
        if (_pullAttempted) return;
        _pullAttempted = true;
        // Local file present → seed the cloud on the first online pass if nothing is
        // there yet. No pull needed; the seed read happens lazily on the next flush.
        if (File.Exists(ScaleFilePath))
            SyncedStoreBridge.PushIfNeverPushed(SyncDocKey, () =>
            {
                int? p = ReadPersistedPercent();
                if (p == null || p <= 0) return null;
                var values = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["percent"] = (double)p.Value,
                };
                return SyncedStoreBridge.ToJson(values);
            });
        else
            _ = PullAndApplyAsync();
    }

    private static async Task PullAndApplyAsync()
    {
        try
        {
            var json = await SyncedStoreBridge.PullAsync(SyncDocKey);
            if (string.IsNullOrWhiteSpace(json)) return;
            // Re-check before applying — a local save may have raced in while the
            // pull was in flight. Local-offline-first always wins.
            if (File.Exists(ScaleFilePath)) return;
            var values = SyncedStoreBridge.ParseJson(json);
            if (!values.TryGetValue("percent", out var v) || !(v is double pct)) return;
            // Marshal onto the WPF main thread so listeners are notified there.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    Instance.SetUserPercent((int)pct));
            }
            else
            {
                Instance.SetUserPercent((int)pct);
            }
        }
        catch
        {
            // A network failure, JSON parse error or Dispatcher race must not
            // propagate as an unobserved Task exception.
        }
    }

    /// <summary>Persist a user-chosen percentage (clamped), update the effective scale, and
    /// raise <see cref="ScaleChanged"/>. No-ops when the clamped value equals the already-
    /// stored one, so the caller can fire on every slider change without cost.
    ///
    /// <para>The file write and cloud push happen in the background.</para></summary>
    public void SetUserPercent(int percent)
    {
        int clamped = Normalize(percent);
        if (clamped == _userPercent)
            return;

        _userPercent = clamped;
        OnPropertyChanged(nameof(UserPercent));
        OnPropertyChanged(nameof(IsAutomatic));
        OnPropertyChanged(nameof(DesiredScale));
        PersistPercent(clamped);
        ScaleChanged?.Invoke();
    }

    /// <summary>Reset to Automatic (sentinel <c>0</c>) — persisted, then announced like
    /// any other percentage change.</summary>
    public void ResetToAutomatic()
    {
        if (_userPercent == 0)
            return;

        _userPercent = 0;
        OnPropertyChanged(nameof(UserPercent));
        OnPropertyChanged(nameof(IsAutomatic));
        OnPropertyChanged(nameof(DesiredScale));
        PersistPercent(0);
        ScaleChanged?.Invoke();
    }

    private static void PersistPercent(int percent)
    {
        // Local encrypted write off the caller's thread; the cloud push is
        // fire-and-forget here too.
        string payload = percent.ToString(CultureInfo.InvariantCulture);
        int seq = Interlocked.Increment(ref _persistSeq);
        Task.Run(() =>
        {
            lock (PersistLock)
            {
            if (seq != Volatile.Read(ref _persistSeq)) return;
            // Encrypted so the value can't simply be edited on disk. ReadPersistedPercent
            // below is the symmetric read path.
            try
            {
                var dir = System.IO.Path.GetDirectoryName(ScaleFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ScaleFilePath, EvmeRen.Services.Security.EncryptionService.EncryptString(payload));
            }
            catch { }
            // Cloud push only for a numeric value — the Automatic sentinel (0) is
            // never pushed.
            if (percent > 0)
            {
                var values = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["percent"] = (double)percent,
                };
                SyncedStoreBridge.Push(SyncDocKey, SyncedStoreBridge.ToJson(values));
            }
            }
        });
    }

    private static int? ReadPersistedPercent()
    {
        try
        {
            if (File.Exists(ScaleFilePath))
            {
                string encrypted = File.ReadAllText(ScaleFilePath);
                string decrypted = EvmeRen.Services.Security.EncryptionService.DecryptString(encrypted);
                if (!string.IsNullOrWhiteSpace(decrypted)
                    && int.TryParse(decrypted.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out int stored)
                    && stored >= 0)
                {
                    return stored == 0 ? 0 : Normalize(stored);
                }
            }
        }
        catch { }

        return null;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
