/*
 * Drives a five-step ROM import wizard whose view binds to these properties. ScanFolderAsync turns
 * scanner results into ImportFileItem rows, marking as duplicates any paths already in the library
 * and leaving them unchecked; the console override then rewrites each row's PlatformId.
 * ImportSelectedAsync saves a resume state before the import starts and clears it only after the
 * import service finishes without throwing, so a cancelled run can later be continued by
 * ResumeImportAsync. Pause is a flag read through a delegate handed to the import service. Cancel
 * trips the shared CancellationTokenSource, which each scan or import replaces with a fresh one
 * when it starts.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Retro;

public class RomImportWizardViewModel : INotifyPropertyChanged
{
    private readonly IRomScannerService _scanner;
    private readonly IRomImportService _importService;
    private readonly IPlatformDetector _detector;
    private readonly IRomLibraryService _libraryService;
    private readonly RetroPlatformCatalog _catalog;

    /// <summary>
    /// StepTitle maps steps 1 through 5 to their titles and any other value to a generic wizard
    /// title.
    /// </summary>
    private int _currentStep = 1;
    private string _folderPath = string.Empty;
    private bool _detectPerFile = true;
    /// <summary>
    /// Set to ConsoleOption.Auto in the constructor by writing the field directly, so no rows are
    /// rewritten during construction.
    /// </summary>
    private ConsoleOption _selectedConsoleOverride;
    private bool _ignoreSubfolders;
    private RetroPlatform? _selectedPlatform;
    private FileHandling _fileHandling = FileHandling.InPlace;
    private bool _scrapeMedia = true;
    private bool _scrapeMetadata = true;
    private bool _enableFolderWatch;
    private bool _isScanning;
    private int _scanFoundCount;
    private bool _isImporting;
    private int _importProgress;
    private int _importTotal;
    /// <summary>
    /// Volatile so the delegate handed to ImportFolderAsync sees the latest value written by
    /// PauseImport or ResumeImport.
    /// </summary>
    private volatile bool _importPaused;
    private string _importStatus = string.Empty;
    /// <summary>
    /// Shared by scanning and importing; each scan or import start replaces it, so CancelScan and
    /// CancelImport both cancel whichever operation started last.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public ConsoleOption SelectedConsoleOverride
    {
        get => _selectedConsoleOverride;
        // Setting the override also rewrites the platform of every row already listed, so scanned
        // rows follow the new choice at once.
        set
        {
            _selectedConsoleOverride = value;
            OnPropertyChanged();
            ApplyConsoleOverride();
        }
    }

    private void ApplyConsoleOverride()
    {
        // Null leaves the rows untouched. Auto restores each row's detected platform, undoing an
        // earlier forced choice; any other option forces its platform onto every row, including
        // duplicates and unchecked ones.
        if (_selectedConsoleOverride == null) return;
        foreach (var f in DetectedFiles)
        {
            f.PlatformId = _selectedConsoleOverride.IsAuto
                ? f.DetectedPlatformId
                : _selectedConsoleOverride.Platform.Id;
        }
    }

    /// <summary>
    /// StepTitle is computed from the step, so it is raised as well.
    /// </summary>
    public int CurrentStep { get => _currentStep; set { _currentStep = value; OnPropertyChanged(); OnPropertyChanged(nameof(StepTitle)); } }
    public string StepTitle => _currentStep switch
    {
        1 => LocalizationManager.Tr("CHOOSE SYSTEM & FOLDER"),
        2 => LocalizationManager.Tr("DETECTED GAMES"),
        3 => LocalizationManager.Tr("MEDIA & ACCOUNT"),
        4 => LocalizationManager.Tr("FILE HANDLING"),
        5 => LocalizationManager.Tr("IMPORTING"),
        _ => LocalizationManager.Tr("IMPORT WIZARD")
    };
    public string FolderPath { get => _folderPath; set { _folderPath = value; OnPropertyChanged(); } }
    public bool IgnoreSubfolders { get => _ignoreSubfolders; set { _ignoreSubfolders = value; OnPropertyChanged(); } }
    public bool DetectPerFile { get => _detectPerFile; set { _detectPerFile = value; OnPropertyChanged(); } }
    public RetroPlatform? SelectedPlatform { get => _selectedPlatform; set { _selectedPlatform = value; OnPropertyChanged(); } }
    public FileHandling FileHandling { get => _fileHandling; set { _fileHandling = value; OnPropertyChanged(); } }
    public bool ScrapeMedia { get => _scrapeMedia; set { _scrapeMedia = value; OnPropertyChanged(); } }
    public bool ScrapeMetadata { get => _scrapeMetadata; set { _scrapeMetadata = value; OnPropertyChanged(); } }
    public bool EnableFolderWatch { get => _enableFolderWatch; set { _enableFolderWatch = value; OnPropertyChanged(); } }
    public bool IsScanning { get => _isScanning; set { _isScanning = value; OnPropertyChanged(); } }

    public int ScanFoundCount
    {
        get => _scanFoundCount;
        // ScanStatusText is built from the count, so it is raised along with it.
        set { _scanFoundCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScanStatusText)); }
    }

    /// <summary>
    /// The N0 format adds group separators, e.g. 12345 shows as "12,345 game files found so far…"
    /// in an English culture.
    /// </summary>
    public string ScanStatusText => string.Format(LocalizationManager.Tr("{0:N0} game files found so far…"), _scanFoundCount);
    public bool IsImporting { get => _isImporting; set { _isImporting = value; OnPropertyChanged(); } }
    /// <summary>
    /// ImportPercent follows from this value and uses integer division, so 7 of 9 done gives 700 /
    /// 9 = 77.
    /// </summary>
    public int ImportProgress { get => _importProgress; set { _importProgress = value; OnPropertyChanged(); OnPropertyChanged(nameof(ImportPercent)); } }
    /// <summary>Share of ImportTotal done, 0 to 100.</summary>
    public int ImportPercent => ImportTotal > 0 ? Math.Clamp(ImportProgress * 100 / ImportTotal, 0, 100) : 0;
    public int ImportTotal { get => _importTotal; set { _importTotal = value; OnPropertyChanged(); } }
    public string ImportStatus { get => _importStatus; set { _importStatus = value; OnPropertyChanged(); } }

    public ObservableCollection<ImportFileItem> DetectedFiles { get; } = new();
    public ObservableCollection<RetroPlatform> AllPlatforms { get; } = new();
    public ObservableCollection<ConsoleOption> ConsoleOptions { get; } = new();

    /// <summary>
    /// Duplicates never count as selected even when checked, so SelectedCount matches what
    /// ImportSelectedAsync imports. Both counts are raised only by ScanFolderAsync.
    /// </summary>
    public int SelectedCount => DetectedFiles.Count(f => f.IsSelected && !f.IsDuplicate);
    public int DuplicateCount => DetectedFiles.Count(f => f.IsDuplicate);

    public RomImportWizardViewModel(IRomScannerService scanner, IRomImportService importService, IPlatformDetector detector, IRomLibraryService libraryService, RetroPlatformCatalog catalog)
    {
        _scanner = scanner;
        _importService = importService;
        _detector = detector;
        _libraryService = libraryService;
        _catalog = catalog;

        // Platforms are listed by name; ConsoleOptions puts Auto first, then one option per
        // platform in that same order.
        foreach (var p in catalog.Platforms.OrderBy(p => p.Name))
            AllPlatforms.Add(p);

        ConsoleOptions.Add(ConsoleOption.Auto);
        foreach (var p in AllPlatforms)
            ConsoleOptions.Add(new ConsoleOption(p));

        _selectedConsoleOverride = ConsoleOption.Auto;

        // An empty property name tells bindings that every property changed, so all translated
        // text refreshes after a language switch.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    public void CancelScan() => _cts.Cancel();

    public async Task<bool> ScanFolderAsync()
    {
        // An empty or nonexistent folder returns false without touching any scan state.
        if (string.IsNullOrEmpty(_folderPath) || !Directory.Exists(_folderPath)) return false;

        IsScanning = true;
        ScanFoundCount = 0;
        // Old rows are cleared before scanning, so a cancelled scan leaves an empty list rather
        // than stale rows.
        DetectedFiles.Clear();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // Progress captures the context it is created on, so count updates are posted back
            // there rather than run on the scanner's thread.
            var progress = new Progress<int>(c => ScanFoundCount = c);
            var results = await _scanner.ScanAsync(new[] { _folderPath }, _ignoreSubfolders, _detector, progress, token);

            // A file counts as a duplicate when its path matches an existing game's RomPath,
            // ignoring case.
            var existingPaths = new HashSet<string>(
                _libraryService.Games.Select(g => g.RomPath),
                StringComparer.OrdinalIgnoreCase);

            // When no removed-ROM service is registered, the removed-file filter below is skipped.
            var removedRomService = App.Services.GetService<IRemovedRomService>();

            // Copied into locals so the background work reads fixed values even if the bound
            // properties change while it runs.
            var detectPerFile = _detectPerFile;
            var selectedPlatform = _selectedPlatform;

            // Do the per-file candidate filtering and item construction off the
            // UI thread — with thousands of files on multi-disc / verbose sets
            // this can stall the wizard even after the scan itself finished.
            var built = await Task.Run(() =>
            {
                var items = new List<ImportFileItem>(results.Count);
                foreach (var result in results)
                {
                    // Checked per file so a cancel stops the build quickly; the exception lands in
                    // the catch below.
                    token.ThrowIfCancellationRequested();
                    if (removedRomService != null && removedRomService.Contains(result.FilePath)) continue;
                    // With a fixed platform chosen, files whose candidates do not include it
                    // (ignoring case) are dropped entirely.
                    if (!detectPerFile && selectedPlatform != null)
                    {
                        bool hasSelectedCandidate = result.Candidates.Any(c =>
                            string.Equals(c.PlatformId, selectedPlatform.Id, StringComparison.OrdinalIgnoreCase));
                        if (!hasSelectedCandidate) continue;
                    }

                    var topCandidate = result.Candidates.FirstOrDefault();
                    // Candidates ["snes", "gb"] give "snes" per file, and "gb" when "gb" is the
                    // fixed platform; no candidates and no platform give "unknown".
                    var platformId = detectPerFile
                        ? (topCandidate?.PlatformId ?? "unknown")
                        : (selectedPlatform?.Id ?? topCandidate?.PlatformId ?? "unknown");
                    var isDuplicate = existingPaths.Contains(result.FilePath);

                    // DetectedPlatformId keeps the top candidate for the Auto override to restore,
                    // falling back to the chosen platform when there is none.
                    items.Add(new ImportFileItem
                    {
                        FilePath = result.FilePath,
                        CleanTitle = result.CleanTitle,
                        Region = result.Region,
                        PlatformId = platformId,
                        DetectedPlatformId = topCandidate?.PlatformId ?? platformId,
                        Confidence = topCandidate?.Confidence ?? 0,
                        FileSizeBytes = result.FileSizeBytes,
                        IsDuplicate = isDuplicate,
                        IsSelected = !isDuplicate
                    });
                }
                return items;
            }, token);

            // Rows are added after the await, back on the caller's context, rather than from the
            // background task.
            foreach (var item in built)
                DetectedFiles.Add(item);

            // Both counts are computed, so they are raised explicitly once all rows are in.
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(DuplicateCount));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false with an empty list; other exceptions propagate, and
            // IsScanning is still reset below.
            DetectedFiles.Clear();
            return false;
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Imports the checked files that are not duplicates. It returns at once when there are none,
    /// without touching the import state or the saved resume state.
    /// </summary>
    /// <summary>
    /// Runs the import through the import services: the files picked in the wizard, or else the
    /// interrupted import left to resume: the session handed in, else the first pending one.
    /// onGameReady hears of each game as it is added.
    /// </summary>
    public Task RunImportWithNewServicesAsync(Action<RetroGame>? onGameReady = null, RomImportResumeState? resumeState = null)
    {
        // Checked wizard rows take priority; only when none remain is a resume attempted, and with
        // no pending state nothing runs.
        if (SelectedCount > 0) return ImportSelectedAsync(onGameReady);
        var pending = resumeState ?? RomImportResumeService.LoadState();
        return pending != null ? ResumeImportAsync(pending, onGameReady) : Task.CompletedTask;
    }

    public async Task ImportSelectedAsync(Action<RetroGame>? onGameReady)
    {
        // A snapshot, so editing rows during the import does not change what is being imported.
        var selected = DetectedFiles.Where(f => f.IsSelected && !f.IsDuplicate).ToList();
        if (selected.Count == 0) return;

        IsImporting = true;
        _importPaused = false;
        ImportTotal = selected.Count;
        ImportProgress = 0;
        _cts = new CancellationTokenSource();

        // Each row becomes a scan result with a single candidate holding the row's current
        // platform, so override and manual edits win over the original detection list.
        var scanResults = selected.Select(f => new RomScanResult
        {
            FilePath = f.FilePath,
            CleanTitle = f.CleanTitle,
            Region = f.Region,
            Candidates = new List<DetectionCandidate>
            {
                new DetectionCandidate
                {
                    PlatformId = f.PlatformId,
                    Confidence = f.Confidence,
                    Reason = "User confirmed"
                }
            },
            FileSizeBytes = f.FileSizeBytes
        }).ToList();

        // Locked only when a specific console was forced; Auto or a null override leave it
        // unlocked.
        bool platformLocked = _selectedConsoleOverride != null && !_selectedConsoleOverride.IsAuto;

        // CombineMultiDisc comes from the library settings and defaults to true when the service
        // or its settings are absent.
        var options = new ImportOptions
        {
            FileHandling = _fileHandling,
            ScrapeMedia = _scrapeMedia,
            ScrapeMetadata = _scrapeMetadata,
            CombineMultiDisc = App.Services.GetService<IRomLibraryService>()?.Settings?.CombineMultiDisc ?? true,
            EnableFolderWatch = _enableFolderWatch,
            PlatformLocked = platformLocked,
        };

        // FileHandling is stored by enum name and Region as an int, so ResumeImportAsync can
        // convert them back. Saving before the import starts leaves a session to resume if the run
        // is cut off.
        var resumeState = new RomImportResumeState
        {
            IsInProgress = true,
            StartedAt = DateTime.UtcNow,
            TotalGames = selected.Count,
            GamesImported = 0,
            Options = new RomImportResumeOptions
            {
                FileHandling = _fileHandling.ToString(),
                ScrapeMedia = _scrapeMedia,
                ScrapeMetadata = _scrapeMetadata,
                EnableFolderWatch = _enableFolderWatch,
                FolderPath = _folderPath,
                PlatformLocked = platformLocked,
            },
            RemainingItems = selected.Select(f => new RomImportResumeItem
            {
                FilePath = f.FilePath,
                CleanTitle = f.CleanTitle,
                PlatformId = f.PlatformId,
                Confidence = f.Confidence,
                FileSizeBytes = f.FileSizeBytes,
                Region = (int)f.Region,
            }).ToList(),
        };
        RomImportResumeService.SaveState(resumeState);

        // CompletedJobs counts from zero for this run, so it is used as the progress value
        // directly.
        var progress = new Progress<ScrapeProgress>(p =>
        {
            ImportProgress = p.CompletedJobs;
            ImportStatus = $"Adding {p.CompletedJobs}/{p.TotalJobs} — {p.CurrentGameTitle}";
        });

        try
        {
            // The same resume state object and the pause delegate go to the import service along
            // with the scan results.
            await _importService.ImportFolderAsync(scanResults, options, onGameReady, progress, _cts.Token, resumeState, () => _importPaused);
            // Cleared only after a complete run; cancellation skips this, keeping the session for
            // a later resume.
            RomImportResumeService.ClearState(resumeState.SessionId);
            ImportStatus = $"Done — {ImportProgress} games added";
        }
        catch (OperationCanceledException)
        {
            ImportStatus = $"Cancelled — {ImportProgress} games added";
        }
        finally
        {
            IsImporting = false;
        }
    }

    public async Task ResumeImportAsync(RomImportResumeState resumeState, Action<RetroGame>? onGameReady)
    {
        // An empty session is cleared and the method returns without touching any import
        // properties.
        if (resumeState.RemainingItems.Count == 0)
        {
            RomImportResumeService.ClearState(resumeState.SessionId);
            return;
        }

        IsImporting = true;
        _importPaused = false;
        ImportTotal = resumeState.TotalGames;
        ImportProgress = resumeState.GamesImported;
        // Progress continues from the saved count: with 40 of 100 already imported, 5 completed
        // jobs in this run show 45/100 and 45 percent.
        var baseImported = resumeState.GamesImported;
        _cts = new CancellationTokenSource();

        var scanResults = resumeState.RemainingItems.Select(item => new RomScanResult
        {
            FilePath = item.FilePath,
            CleanTitle = item.CleanTitle,
            Region = (RegionCode)item.Region,
            Candidates = new List<DetectionCandidate>
            {
                new DetectionCandidate
                {
                    PlatformId = item.PlatformId,
                    Confidence = item.Confidence,
                    Reason = "Resume"
                }
            },
            FileSizeBytes = item.FileSizeBytes
        }).ToList();

        FileHandling fileHandling = FileHandling.InPlace;
        // TryParse sets fileHandling to its default on failure, so the fallback to InPlace is
        // assigned explicitly.
        if (!Enum.TryParse(resumeState.Options.FileHandling, out fileHandling))
            fileHandling = FileHandling.InPlace;

        // CombineMultiDisc is read from the current settings rather than from the saved options.
        var options = new ImportOptions
        {
            FileHandling = fileHandling,
            ScrapeMedia = resumeState.Options.ScrapeMedia,
            ScrapeMetadata = resumeState.Options.ScrapeMetadata,
            CombineMultiDisc = App.Services.GetService<IRomLibraryService>()?.Settings?.CombineMultiDisc ?? true,
            EnableFolderWatch = resumeState.Options.EnableFolderWatch,
            PlatformLocked = resumeState.Options.PlatformLocked,
        };

        var progress = new Progress<ScrapeProgress>(p =>
        {
            ImportProgress = baseImported + p.CompletedJobs;
            ImportStatus = $"Resuming {ImportProgress}/{ImportTotal} — {p.CurrentGameTitle}";
        });

        try
        {
            await _importService.ImportFolderAsync(scanResults, options, onGameReady, progress, _cts.Token, resumeState, () => _importPaused);
            RomImportResumeService.ClearState(resumeState.SessionId);
            ImportStatus = $"Done — {ImportProgress} games added";
        }
        catch (OperationCanceledException)
        {
            ImportStatus = $"Cancelled — {ImportProgress} games added";
        }
        finally
        {
            IsImporting = false;
        }
    }

    /// <summary>
    /// Read-only view of the flag; no change notification is raised for it.
    /// </summary>
    public bool IsImportPaused => _importPaused;

    public void PauseImport()
    {
        _importPaused = true;
    }

    public void ResumeImport()
    {
        _importPaused = false;
    }

    public void CancelImport()
    {
        // Only signals the token; IsImporting and ImportStatus are updated by the running import
        // method when it catches the cancellation.
        _cts.Cancel();
        // Resume state is intentionally kept — the user can continue from
        // where they left off.
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
