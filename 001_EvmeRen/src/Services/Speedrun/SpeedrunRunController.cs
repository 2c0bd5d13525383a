using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Drives one armed run: configures the timer for the chosen category, turns the global hotkeys
/// into timer actions, asks the host whether a reset run is kept, and hands every recorded attempt
/// to the integrity check (and, when a recording was started for the run, binds it to the
/// attempt).
/// </summary>
public sealed class SpeedrunRunController
{
    private readonly SpeedrunTimerEngine _engine;
    private readonly SpeedrunHotkeyService _hotkeys;
    private SpeedrunTarget? _target;
    private SpeedrunCategory? _category;
    private bool _armed;
    private bool _recordingStartedByRun;
    private SpeedrunAttestationClient? _attestationClient;
    private Task<SpeedrunAttestationClient.StartResult>? _attestation;

    /// <summary>Raised when a reset hotkey hits a live run; the host answers with <see cref="ResolveReset"/>.</summary>
    public event Action? ResetRequested;

    /// <summary>Raised when a hotkey could not be registered (another program holds it).</summary>
    public event Action<SpeedrunHotkeyAction>? HotkeyRegistrationFailed;

    /// <summary>Raised with a title and message when a recorded attempt was flagged by the integrity check.</summary>
    public event Action<string, string>? IntegrityNoticeRequested;

    public SpeedrunRunController(SpeedrunTimerEngine engine, SpeedrunHotkeyService hotkeys)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _hotkeys = hotkeys ?? throw new ArgumentNullException(nameof(hotkeys));

        _hotkeys.SplitRequested += (_, _) => { if (_armed) _engine.SplitOrStart(); };
        _hotkeys.PauseResumeRequested += (_, _) => { if (_armed) _engine.PauseResume(); };
        _hotkeys.UndoSplitRequested += (_, _) => { if (_armed) _engine.UndoSplit(); };
        _hotkeys.SkipSplitRequested += (_, _) => { if (_armed) _engine.SkipSplit(); };
        _hotkeys.ResetRequested += (_, _) => OnResetHotkey();
        _hotkeys.RegistrationFailed += a => HotkeyRegistrationFailed?.Invoke(a);

        _engine.RunStarted += OnRunStarted;
        _engine.RunDiscarded += OnRunDiscarded;
        _engine.AttemptRecorded += OnAttemptRecorded;
    }

    public bool IsArmed => _armed;

    /// <summary>Configures the timer for the category and turns the hotkeys on.</summary>
    public void Arm(SpeedrunTarget target, SpeedrunCategory category,
        IReadOnlyList<SpeedrunSplit> splits, IReadOnlyList<SpeedrunAttempt> history)
    {
        if (target is null || category is null) return;
        _target = target;
        _category = category;
        _engine.Configure(target.Id, category, splits, history);
        _armed = true;
        _hotkeys.Enable();
    }

    /// <summary>Turns the hotkeys off; the timer keeps whatever state it has.</summary>
    public void Disarm()
    {
        _armed = false;
        _hotkeys.Disable();
    }

    /// <summary>The host's answer to <see cref="ResetRequested"/>: keep (true) or discard the run.</summary>
    public void ResolveReset(bool saveAttempt) => _engine.Reset(saveAttempt);

    private void OnResetHotkey()
    {
        if (!_armed) return;
        var phase = _engine.Snapshot().Phase;
        // A live run asks first; a finished run was already saved, so it simply goes back to idle.
        if (phase is SpeedrunRunPhase.Running or SpeedrunRunPhase.Paused)
        {
            if (ResetRequested is null) _engine.Reset(true);
            else ResetRequested.Invoke();
        }
        else if (phase == SpeedrunRunPhase.Finished)
        {
            _engine.Reset(true);
        }
    }

    private void OnRunStarted()
    {
        var target = _target;
        var category = _category;
        if (target is null || category is null) return;
        // The server brackets the run: a nonce now, the provenance when it ends.
        _attestationClient = App.Services?.GetService<SpeedrunAttestationClient>();
        _attestation = _attestationClient?.StartAsync(target, category);
        var recording = App.Services?.GetService<SpeedrunRecordingService>();
        if (recording is null || recording.IsRecording || !recording.Config.AutoRecord) return;
        _ = StartRecordingAsync(recording, target, category);
    }

    private async Task StartRecordingAsync(SpeedrunRecordingService recording, SpeedrunTarget target, SpeedrunCategory category)
    {
        try { _recordingStartedByRun = await recording.StartAsync(target, category).ConfigureAwait(false); }
        catch { _recordingStartedByRun = false; }
    }

    private void OnRunDiscarded()
    {
        _attestation = null;
        if (!_recordingStartedByRun) return;
        _recordingStartedByRun = false;
        var recording = App.Services?.GetService<SpeedrunRecordingService>();
        if (recording is not null) _ = recording.StopOnlyAsync();
    }

    private void OnAttemptRecorded(SpeedrunAttempt attempt)
    {
        var target = _target;
        var category = _category;
        if (attempt is null || target is null || category is null) return;
        bool bindRecording = _recordingStartedByRun;
        _recordingStartedByRun = false;
        var attestation = _attestation;
        _attestation = null;
        _ = FinishAttemptAsync(attempt, target, category, bindRecording, attestation);
    }

    private async Task FinishAttemptAsync(SpeedrunAttempt attempt, SpeedrunTarget target, SpeedrunCategory category, bool bindRecording,
        Task<SpeedrunAttestationClient.StartResult>? attestation)
    {
        try
        {
            // The recording is bound first so the provenance record carries its path and hash.
            if (bindRecording)
            {
                var recording = App.Services?.GetService<SpeedrunRecordingService>();
                if (recording is not null) await recording.StopAndBindAsync(attempt).ConfigureAwait(false);
            }
            var integrity = App.Services?.GetService<SpeedrunIntegrityService>();
            if (integrity is null) return;
            var outcome = await integrity.EvaluateAndRegisterAsync(attempt, target, category).ConfigureAwait(false);
            // A clean finished run is attested with its provenance; its run id gives the verify link.
            if (!outcome.IsFlagged && attempt.Completed && attestation is not null && outcome.Provenance is not null
                && await attestation.ConfigureAwait(false) is { } started
                && !string.IsNullOrEmpty(await _attestationClient!.FinishAsync(started.RunId, started.ServerNonce, outcome.Provenance).ConfigureAwait(false)))
            {
                attempt.AttestationRunId = started.RunId;
                var store = App.Services?.GetService<SpeedrunDataStore>();
                if (store is not null) await store.UpdateAttemptAsync(attempt).ConfigureAwait(false);
            }
            if (outcome.IsFlagged)
            {
                IntegrityNoticeRequested?.Invoke(
                    LocalizationManager.Tr("Run flagged"),
                    outcome.FlagReason ?? string.Empty);
            }
        }
        catch { }
    }
}
