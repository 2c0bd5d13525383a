using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Rig;
using EvmeRen.Models.Rig;
using EvmeRen.Services;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Holds the user's detected hardware for the My Rig page: CPU, RAM, GPU, drives, devices and the Rig Score,
/// exposed as formatted display strings and ObservableCollections. Change notifications are re-raised through
/// <see cref="LanguageChangeListener"/> so a language switch re-labels in place.
/// </summary>
public sealed class MyRigViewModel : INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _photo;
    /// <summary>
    /// Anything at or below zero hides the rank badge.
    /// </summary>
    private long _pcRank; // spot on the Best-Rig leaderboard; 0 = unranked (hidden)
    private DispatcherTimer? _rankTimer;

    public MyRigViewModel()
    {
        Drives = new ObservableCollection<RigDrive>();
        Controllers = new ObservableCollection<RigDevice>();
        Audio = new ObservableCollection<RigDevice>();
        Displays = new ObservableCollection<RigDevice>();
        Peripherals = new ObservableCollection<RigDevice>();
        AllDevices = new ObservableCollection<RigDevice>();
        AttachedDevices = new ObservableCollection<RigDevice>();
        LanguageChangeListener.Attach(this, RaiseAll);
    }

    private RigSpecs _specs = new RigSpecs();
    public RigSpecs Specs
    {
        get => _specs;
        // Replacing Specs re-raises every derived display property, because they all read _specs.
        private set { _specs = value; RaiseAll(); }
    }

    // Drive rows for the Drives ItemsControl; cleared and repopulated in Load().
    public ObservableCollection<RigDrive> Drives { get; }

    // Hardware device lists, populated from RigSpecs.Controllers / .Audio / .Displays in Load(). Each is a stable
    // ObservableCollection so the bound ItemsControls re-render in place.
    public ObservableCollection<RigDevice> Controllers { get; }
    public ObservableCollection<RigDevice> Audio { get; }
    public ObservableCollection<RigDevice> Displays { get; }
    // Peripherals: populated from RigSpecs.Peripherals in Load().
    public ObservableCollection<RigDevice> Peripherals { get; }

    // Roll-ups built in Load(). AttachedDevices keeps only devices whose Name carries a recognized brand mark
    // (RigBrandLogo); AllDevices is every controller + audio + peripheral + display device.
    public ObservableCollection<RigDevice> AllDevices { get; }
    /// <summary>
    /// Both roll-ups hold the same RigDevice instances as the per-category lists.
    /// </summary>
    public ObservableCollection<RigDevice> AttachedDevices { get; }

    // ---- Photo ---------------------------------------------------------------

    public System.Windows.Visibility NoDevicesVisibility => AllDevices.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    // The machine's own photo; shown only when one exists.
    public System.Windows.Media.ImageSource? PhotoSource
    {
        get => _photo;
        private set
        {
            _photo = value;
            OnPropertyChanged(nameof(PhotoSource));
            OnPropertyChanged(nameof(HasPhotoVisibility));
            OnPropertyChanged(nameof(NoPhotoVisibility));
        }
    }

    public System.Windows.Visibility HasPhotoVisibility => _photo != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility NoPhotoVisibility => _photo == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// (Re)reads the saved photo into <see cref="PhotoSource"/> (null = placeholder). A cleared or missing photo,
    /// or a failed decode, leaves PhotoSource null. Bounded decode via GatedBitmap.
    /// </summary>
    public void LoadPhoto()
    {
        try
        {
            var p = RigPhotoPreferences.GetPhotoPath();
            // Decode is capped at 1600 through GatedBitmap; a blank path means the placeholder is
            // shown.
            PhotoSource = string.IsNullOrWhiteSpace(p) ? null : GatedBitmap.FromFile(p, 1600);
        }
        catch
        {
            PhotoSource = null;
        }
    }

    public System.Windows.Visibility NoAttachedVisibility => AttachedDevices.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility NoDisplaysVisibility => Displays.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public string ControllerCount => Count(Sum(Controllers), "controller", "controllers");
    public string AudioCount => Count(Sum(Audio), "device", "devices");
    public string DisplayCount => Count(Sum(Displays), "monitor", "monitors");
    public string DeviceCount => Count(Sum(AllDevices), "device", "devices");
    public string AttachedCount => Count(Sum(AttachedDevices), "device", "devices");

    /// <summary>
    /// Chooses singular only for exactly 1, so 0 reads "0 controllers".
    /// </summary>
    private static string Count(int n, string one, string many) => n + " " + (n == 1 ? one : many);

    // An item can stand for several units; an unreported Count (0 or less) counts as 1.
    private static int Sum(System.Collections.Generic.IEnumerable<RigDevice> devices)
    {
        int n = 0;
        // Example: items with Count 2, 0 and -1 sum to 2 + 1 + 1 = 4.
        foreach (var d in devices) n += d.Count > 0 ? d.Count : 1;
        return n;
    }

    public string CpuName => Dash(_specs.CpuName);
    public string CpuVendor => Dash(_specs.CpuVendor);
    public string CpuTopology => Dash(_specs.CpuTopology);
    /// <summary>
    /// Zero or negative values mean "not measured" and show a dash; this holds for every numeric
    /// field below.
    /// </summary>
    public string CpuClock => _specs.CpuBaseClockGhz > 0 ? _specs.CpuBaseClockGhz.ToString("0.0") + " GHz" : "—";
    public string GpuName => Dash(_specs.GpuName);
    public string GpuVendor => Dash(_specs.GpuVendor);
    public string GpuVram => _specs.GpuVramGb > 0 ? _specs.GpuVramGb.ToString("0") + " GB" : "—";
    public string GpuCoreClock => _specs.GpuCoreClockMhz > 0 ? _specs.GpuCoreClockMhz.ToString("#,0") + " MHz" : "—";
    public string GpuMemoryClock => _specs.GpuMemoryClockMhz > 0 ? _specs.GpuMemoryClockMhz.ToString("#,0") + " MHz" : "—";
    public string GpuDriver => Dash(_specs.GpuDriver);
    public string RamSummary => Dash(_specs.RamSummary);
    public string RamType => Dash(_specs.RamType);
    public string RamSpeed => _specs.RamSpeedMhz > 0 ? _specs.RamSpeedMhz.ToString("#,0") + " MHz" : "—";
    public string RamCapacity => _specs.RamGb > 0 ? _specs.RamGb.ToString("0") + " GB" : "—";
    /// <summary>
    /// Used-slot count is shown even when it is zero, as long as the total slot count is known.
    /// </summary>
    public string RamSlots => _specs.RamSlotsTotal > 0
        ? string.Format(Tr("{0} of {1} slots"), _specs.RamSlotsUsed, _specs.RamSlotsTotal)
        : "—";

    // Brand and part number joined with a single space and trimmed, used as the key for the logo lookup.
    public string RamBrandKey => (_specs.RamBrand + " " + _specs.RamPartNumber).Trim();

    public string Windows => Dash(_specs.Windows);
    public string Motherboard => Dash(_specs.Motherboard);
    public string Display
    {
        get
        {
            // Without a resolution, a multi-monitor count is still shown; a single display shows a
            // dash.
            if (string.IsNullOrWhiteSpace(_specs.Resolution))
                return _specs.DisplayCount > 1 ? string.Format(Tr("{0} displays"), _specs.DisplayCount) : "—";
            var d = _specs.Resolution;
            if (_specs.RefreshHz > 0) d += "  ·  " + _specs.RefreshHz + " Hz";
            if (_specs.DisplayCount > 1) d += "  ·  " + string.Format(Tr("{0} displays"), _specs.DisplayCount);
            return d;
        }
    }
    public string StorageTotal => Dash(_specs.StorageTotalDisplay);
    // Occupancy caption: "N FREE OF TOTAL". Suppressed (empty) when there are no drives or no measured capacity.
    public string StorageFreeOfTotal
    {
        get
        {
            if (_specs.Drives.Count == 0 || _specs.StorageTotalGb <= 0) return "";
            return string.Format(Tr("{0} FREE OF {1}"), _specs.StorageFreeDisplay, _specs.StorageTotalDisplay);
        }
    }
    // "N drives", plus a parenthetical naming any RAID arrays and, when known, their level.
    public string DriveCount
    {
        get {
            // Example: 3 drives plus 1 RAID array at level "5" reads "3 drives (1 RAID 5 array)".
            var drives = _specs.DriveCountForDisplay;
            var label = drives == 1 ? Tr("1 drive") : string.Format(Tr("{0} drives"), drives);
            var arrays = _specs.RaidArrayCount;
            if (arrays <= 0) return label;
            var tier = _specs.RaidLevel;
            // Assumes RaidLevel is not null; an empty level drops the level word from the text.
            var raid = tier.Length > 0
                ? (arrays == 1 ? string.Format(Tr("{0} RAID {1} array"), arrays, tier)
                               : string.Format(Tr("{0} RAID {1} arrays"), arrays, tier))
                : (arrays == 1 ? string.Format(Tr("{0} RAID array"), arrays)
                               : string.Format(Tr("{0} RAID arrays"), arrays));
            return label + " (" + raid + ")";
        }
    }
    /// <summary>
    /// Always formatted, so an unscored rig shows "0" rather than a dash.
    /// </summary>
    public string RigScore => _specs.RigScore.ToString("#,0");

    // Benchmark display strings, formatted here rather than in the XAML binding.
    public string GpuSpeedDisplay => _specs.GpuBandwidthGbs > 0 ? _specs.GpuBandwidthGbs.ToString("#,0") + " GB/s" : "—";
    public string RamSpeedMeasured => _specs.RamBandwidthGbs > 0 ? _specs.RamBandwidthGbs.ToString("#,0") + " GB/s" : "—";
    public string CpuMultiDisplay => _specs.CpuMultiMops > 0 ? _specs.CpuMultiMops.ToString("#,0") + " M ops/s" : "—";
    public string CpuSingleDisplay => _specs.CpuSingleMops > 0 ? _specs.CpuSingleMops.ToString("#,0") + " M ops/s" : "—";
    public System.Windows.Visibility SpeedVisibility => _specs.BenchMeasured ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility SpeedMissingVisibility => _specs.BenchMeasured ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    // GPU link kind and the second card of a linked/dual-GPU setup.
    public string GpuLinkKind => _specs.GpuLinkKind ?? "";
    public string SecondGpuName => _specs.GpuSecondName ?? "";
    public System.Windows.Visibility GpuLinkVisibility => (_specs.GpuLinked && !string.IsNullOrWhiteSpace(_specs.GpuLinkKind))
        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility SecondGpuVisibility => (_specs.GpuLinked || !string.IsNullOrWhiteSpace(_specs.GpuSecondName))
        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    // ---- Owner header ---------------------------------------------------------

    private string _ownerName = "";

    /// <summary>The rig owner's display name, used in <see cref="RigTitle"/>. Null is stored as empty; empty
    /// restores the plain "My Rig" title.</summary>
    public string OwnerName
    {
        get => _ownerName;
        set
        {
            var v = value ?? "";
            if (_ownerName == v) return;
            _ownerName = v;
            OnPropertyChanged(nameof(OwnerName));
            OnPropertyChanged(nameof(RigTitle));
        }
    }

    /// <summary>The heading title: the localized "{0} Rig" with the owner's name, else the localized
    /// "My Rig". Re-raised on every language switch via RaiseAll.</summary>
    public string RigTitle => string.IsNullOrWhiteSpace(_ownerName)
        ? Tr("My Rig")
        : string.Format(Tr("{0} Rig"), _ownerName);

    // Localizes a string via the LocalizationManager; falls back to the English source.
    private static string Tr(string english)
    {
        // A missing or empty translation, or any lookup exception, returns the English text, so
        // labels never go blank.
        try
        {
            var v = EvmeRen.Helpers.Localization.LocalizationManager.Instance[english];
            return string.IsNullOrEmpty(v) ? english : v;
        }
        catch { return english; }
    }

    /// <summary>
    /// A default timestamp means never updated and shows a dash; otherwise UTC is converted to
    /// local time.
    /// </summary>
    public string UpdatedDisplay => _specs.UpdatedUtc != default
        ? _specs.UpdatedUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt")
        : "—";

    public void Load(RigSpecs specs)
    {
        // A null scan is ignored and the previous data stays on screen.
        if (specs == null) return;
        Drives.Clear();
        // Assumes specs.Drives is not null, unlike the device lists, which Fill checks for null.
        foreach (var d in specs.Drives) Drives.Add(d);
        // Device lists: clear + repopulate in scan order.
        Fill(Controllers, specs.Controllers);
        Fill(Audio, specs.Audio);
        Fill(Displays, specs.Displays);
        Fill(Peripherals, specs.Peripherals);
        // Roll-ups, rebuilt in the same pass. AttachedDevices = recognized-brand subset,
        // AllDevices = every controller + audio + peripheral + display device.
        AllDevices.Clear();
        AttachedDevices.Clear();
        // These loops read specs.Controllers and the others directly; unlike Fill, a null list
        // here throws.
        foreach (var d in specs.Controllers)
        {
            AllDevices.Add(d);
            if (HasBrandMark(d)) AttachedDevices.Add(d);
        }
        foreach (var d in specs.Audio)
        {
            AllDevices.Add(d);
            if (HasBrandMark(d)) AttachedDevices.Add(d);
        }
        foreach (var d in specs.Peripherals)
        {
            AllDevices.Add(d);
            if (HasBrandMark(d)) AttachedDevices.Add(d);
        }
        foreach (var d in specs.Displays) AllDevices.Add(d); // displays are never counted as "attached"
        // Specs is set last so RaiseAll fires only after every collection is filled, and the count
        // and visibility bindings read the new contents.
        Specs = specs;
    }

    private static bool HasBrandMark(RigDevice? device)
    {
        if (device == null) return false;
        // A logo-lookup failure counts as no brand mark instead of aborting Load.
        try { return RigBrandLogo.HasAny(device.Name); }
        catch { return false; }
    }

    private static void Fill(ObservableCollection<RigDevice> target, System.Collections.Generic.List<RigDevice>? source)
    {
        target.Clear();
        if (source == null) return;
        foreach (var d in source) target.Add(d);
    }

    private static string Dash(string v) => string.IsNullOrWhiteSpace(v) ? "—" : v;

    /// <summary>
    /// Every computed property must be listed here; a new display property left out would not
    /// refresh on load or on a language switch.
    /// </summary>
    private void RaiseAll()
    {
        foreach (var p in new[]
        {
            nameof(Specs), nameof(RigTitle),
            nameof(CpuName), nameof(CpuVendor), nameof(CpuTopology), nameof(CpuClock),
            nameof(GpuName), nameof(GpuVendor), nameof(GpuVram), nameof(GpuCoreClock), nameof(GpuMemoryClock), nameof(GpuDriver),
            nameof(RamSummary), nameof(RamType), nameof(RamSpeed), nameof(RamCapacity), nameof(RamSlots), nameof(RamBrandKey),
            nameof(Windows), nameof(Motherboard), nameof(Display),
            nameof(StorageTotal), nameof(StorageFreeOfTotal), nameof(DriveCount),
            nameof(RigScore), nameof(UpdatedDisplay),
            nameof(ControllerCount), nameof(AudioCount), nameof(DisplayCount), nameof(DeviceCount), nameof(AttachedCount),
            nameof(NoDevicesVisibility), nameof(NoDisplaysVisibility), nameof(NoAttachedVisibility),
            nameof(CpuTopology), nameof(GpuSpeedDisplay), nameof(RamSpeedMeasured), nameof(CpuMultiDisplay), nameof(CpuSingleDisplay),
            nameof(SpeedVisibility), nameof(SpeedMissingVisibility),
            nameof(GpuLinkKind), nameof(SecondGpuName), nameof(GpuLinkVisibility), nameof(SecondGpuVisibility)
        }) OnPropertyChanged(p);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string PcRankDisplay => _pcRank > 0 ? "#" + _pcRank.ToString("#,0") : "";
    public System.Windows.Visibility PcRankVisibility => _pcRank > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public long PcRank => _pcRank;

    // Best-effort Best-Rig leaderboard spot, refreshed on a 20s timer while the page is up;
    // 0 (no record / offline) hides the badge.
    private static readonly TimeSpan RankRefresh = TimeSpan.FromSeconds(20);

    public void StartRankWatch()
    {
        try
        {
            // Refreshes immediately rather than waiting for the first 20-second tick.
            _ = RefreshRankAsync();
            // The timer is created once and reused, so repeated start calls add no extra Tick
            // handlers.
            if (_rankTimer == null)
            {
                _rankTimer = new DispatcherTimer { Interval = RankRefresh };
                // Ticks fire on the UI thread; the fetch is fire-and-forget, and its own catch
                // keeps failures from escaping.
                _rankTimer.Tick += (_, __) => { _ = RefreshRankAsync(); };
            }
            _rankTimer.Start();
        }
        catch { }
    }

    public void StopRankWatch()
    {
        try
        {
            _rankTimer?.Stop();
        }
        catch { }
    }

    internal const string BestRigBoardKey = "best_rig";

    public async Task RefreshRankAsync()
    {
        try
        {
            var client = App.Services?.GetService<EvmeRen.Services.Server.LeaderboardsClient>();
            if (client == null) return;
            // Fetches only the top 10 entries; the board's YourRank field is what supplies the
            // machine's own rank.
            var snap = await client.FetchBoardAsync(BestRigBoardKey, "all", "global", 10, null);
            var rank = snap?.YourRank ?? 0;
            // Change notifications are raised only when the rank actually changes, so steady ticks
            // cause no rebinding.
            if (rank == _pcRank) return;
            _pcRank = rank;
            OnPropertyChanged(nameof(PcRankDisplay));
            OnPropertyChanged(nameof(PcRankVisibility));
            OnPropertyChanged(nameof(PcRank));
        }
        catch { /* leave the badge as-is on a transient fetch failure */ }
    }
}
