/*
 * Runs a BIOS check for one platform and emulator through the emulator config service and turns
 * the result into per-file rows with a coloured dot, plus a one-line summary. The summary is kept
 * as a step and its numbers rather than as a finished sentence, so StatusText formats it in the
 * current UI language whenever it is read and is re-raised on language change. CheckAsync drives
 * IsChecking, the status, FileStatuses and Result in turn. AddBiosFileAsync copies a chosen file
 * into the emulator's system folder, and GetSystemDir reports that same folder without creating
 * it.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EvmeRen.ViewModels.Retro;

public class BiosCheckViewModel : INotifyPropertyChanged
{
    private readonly EmulatorConfigService _configService;
    private readonly RetroPlatformCatalog _catalog;
    private BiosCheckResult _result;
    private bool _isChecking;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Enum-based status state: the result sentence is re-derived in the current
    /// language by <see cref="StatusText"/>'s getter instead of frozen into the
    /// setter-time string.
    /// </summary>
    private enum StatusStep { None, Checking, AllVerified, PartialVerified, MissingRequired, CheckFailed }
    /// <summary>
    /// These are the arguments for the current step; StatusText decides which ones each step reads.
    /// For example, PartialVerified reads the three ints as verified, total and mismatched, so 3,
    /// 5, 1 reads as 3/5 verified, 1 mismatched.
    /// </summary>
    private StatusStep _statusStep = StatusStep.None;
    private string _statusArg;
    private int _statusInt1, _statusInt2, _statusInt3;
    private Exception _statusException;

    public ObservableCollection<BiosFileStatusItem> FileStatuses { get; } = new();

    public BiosCheckResult Result { get => _result; private set { _result = value; OnPropertyChanged(nameof(Result)); OnPropertyChanged(nameof(HasResult)); } }
    public bool HasResult => _result != null;
    public bool IsChecking { get => _isChecking; private set { _isChecking = value; OnPropertyChanged(nameof(IsChecking)); } }

    public string StatusText
    {
        get => _statusStep switch
        {
            StatusStep.Checking => string.Format(Tr("Checking BIOS files for {0}..."), _statusArg),
            StatusStep.AllVerified => string.Format(Tr("All {0} BIOS files verified ✓"), _statusInt1),
            StatusStep.PartialVerified => string.Format(Tr("{0}/{1} verified, {2} mismatched"), _statusInt1, _statusInt2, _statusInt3),
            StatusStep.MissingRequired => string.Format(Tr("{0} required BIOS file(s) missing"), _statusInt1),
            StatusStep.CheckFailed => string.Format(Tr("BIOS check failed: {0}"), FriendlyError.For(_statusException)),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Every call overwrites all arguments and sets unused ones to null or zero, so values from an
    /// earlier step never carry over into the next sentence.
    /// </summary>
    private void SetStatus(StatusStep step, string arg = null, int int1 = 0, int int2 = 0, int int3 = 0, Exception ex = null)
    {
        _statusStep = step;
        _statusArg = arg;
        _statusInt1 = int1;
        _statusInt2 = int2;
        _statusInt3 = int3;
        _statusException = ex;
        OnPropertyChanged(nameof(StatusText));
    }

    private static string Tr(string s) => Helpers.Localization.LocalizationManager.Tr(s);

    public BiosCheckViewModel(EmulatorConfigService configService, RetroPlatformCatalog catalog)
    {
        _configService = configService;
        _catalog = catalog;

        // StatusText is a re-derived getter over SetStatus's step state (which
        // embeds results like "3/5 verified") — re-raise it so the line reloads
        // when the UI language changes while the dialog is open.
        Helpers.Localization.LanguageChangeListener.Attach(this, () => OnPropertyChanged(nameof(StatusText)));
    }

    public async Task CheckAsync(RetroPlatform platform, EmulatorConfig emulator)
    {
        // The checking status and the cleared list are set before the first await, so the view
        // shows the checking state at once.
        IsChecking = true;
        SetStatus(StatusStep.Checking, platform.Name);
        FileStatuses.Clear();

        try
        {
            var result = await _configService.CheckBiosAsync(platform, emulator);
            // Result is replaced only on success; if the check throws, the previous Result and
            // HasResult stay as they were.
            Result = result;

            foreach (var file in result.Files)
            {
                // A missing actual hash is shown as a dash. Verified and Present both get the
                // green dot, a mismatch gets yellow, a missing file red, and any other status a
                // neutral dot.
                FileStatuses.Add(new BiosFileStatusItem
                {
                    FileName = file.FileName,
                    ExpectedMd5 = file.ExpectedMd5,
                    ActualMd5 = file.ActualMd5 ?? "—",
                    Status = file.Status,
                    StatusDot = file.Status switch
                    {
                        BiosStatus.Verified => "🟢",
                        BiosStatus.Present => "🟢",
                        BiosStatus.Md5Mismatch => "🟡",
                        BiosStatus.Missing => "🔴",
                        _ => "⚪"
                    }
                });
            }

            // The order matters. Full verification wins first. Otherwise, if all required files
            // are present, the summary reports verified out of total with the mismatch count. Only
            // when that also fails is the count of missing files shown.
            if (result.AllVerified)
                SetStatus(StatusStep.AllVerified, int1: result.Files.Count);
            else if (result.AllRequiredPresent)
                SetStatus(StatusStep.PartialVerified, int1: result.VerifiedCount, int2: result.Files.Count, int3: result.MismatchCount);
            else
                SetStatus(StatusStep.MissingRequired, int1: result.MissingCount);
        }
        catch (Exception ex)
        {
            // The exception itself is kept, so its friendly message is built at read time in the
            // current language.
            SetStatus(StatusStep.CheckFailed, ex: ex);
        }
        finally
        {
            // This runs on success and on failure alike, so the busy flag is always cleared.
            IsChecking = false;
        }
    }

    public async Task AddBiosFileAsync(string sourcePath, EmulatorConfig emulator)
    {
        // RetroArch's own system folder takes priority; otherwise the folder is derived from the
        // executable path, so an executable inside a folder Emu gives Emu\system.
        var systemDir = emulator.RetroArchSystemDir;
        if (string.IsNullOrEmpty(systemDir))
        {
            // Fall back to a 'system' subfolder next to the executable for any emulator type
            systemDir = !string.IsNullOrEmpty(emulator.ExecutablePath)
                ? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? string.Empty, "system")
                : string.Empty;
        }

        // CreateDirectory does nothing if the folder already exists. The file is then copied under
        // the source's file name, replacing any file of that name already there.
        Directory.CreateDirectory(systemDir);
        var fileName = Path.GetFileName(sourcePath);
        var destPath = Path.Combine(systemDir, fileName);
        File.Copy(sourcePath, destPath, overwrite: true);
    }

    public string GetSystemDir(EmulatorConfig emulator)
    {
        var dir = emulator.RetroArchSystemDir;
        if (string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(emulator.ExecutablePath))
        {
            // Like AddBiosFileAsync, this falls back to a 'system' folder next to the executable
            // for any emulator type.
            dir = Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? string.Empty, "system");
        }
        // Unlike AddBiosFileAsync, this only computes the path; with neither a system folder nor
        // an executable path it returns an empty string.
        return dir ?? "";
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
