/*
 * Builds a read-only display row for one recorded speedrun attempt. The constructor derives each
 * text and flag once from the attempt, the current personal-best time and caller-supplied labels.
 * Only IsNotable can change afterwards, and changing it raises PropertyChanged.
 */
using System;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// View model for a single attempt row in the run-history view.
/// </summary>
public sealed class SpeedrunHistoryAttemptViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Seeded from attempt.IsNotable. Writes through IsNotable notify bindings but leave the
    /// attempt itself unchanged.
    /// </summary>
    private bool _isNotable;

    public SpeedrunAttempt Attempt { get; }

    public string TimeDisplay { get; }
    public bool HasIgt { get; }
    public string IgtDisplay { get; }
    public bool HasDelta { get; }
    public string DeltaDisplay { get; }
    public bool DeltaIsAhead { get; }
    public string DateDisplay { get; }
    public bool HasGold { get; }
    public string GoldDisplay { get; }
    public string ResultLabel { get; }
    public bool IsPb { get; }
    public bool HasRecording { get; }
    public bool HasFlag { get; }
    public string FlagReason { get; }
    public string CategoryName { get; }
    public bool HasAttestation { get; }
    public bool AttestationConfirmed { get; }
    public string AttestationStatus { get; }
    public string VerifyUrl { get; }

    public bool IsNotable
    {
        get => _isNotable;
        set
        {
            // An equal value returns early, so no change event fires.
            if (_isNotable == value) return;
            _isNotable = value;
            OnPropertyChanged();
        }
    }

    public SpeedrunHistoryAttemptViewModel(
        SpeedrunAttempt attempt,
        long? pbMs,
        string categoryName,
        string resultLabel,
        string goldDisplay,
        string attestationStatus)
    {
        Attempt = attempt;
        CategoryName = categoryName ?? string.Empty;
        ResultLabel = resultLabel ?? string.Empty;
        _isNotable = attempt.IsNotable;
        HasRecording = !string.IsNullOrEmpty(attempt.RecordingPath);
        HasFlag = attempt.IsIntegrityFlagged;
        FlagReason = attempt.FlagReason ?? string.Empty;

        string runId = attempt.AttestationRunId ?? string.Empty;
        HasAttestation = !string.IsNullOrEmpty(runId);
        // A run counts as confirmed only when it has an attestation id and no integrity flag.
        AttestationConfirmed = HasAttestation && !HasFlag;
        AttestationStatus = attestationStatus ?? string.Empty;
        VerifyUrl = HasAttestation ? "https://attest.example/verify/" + Uri.EscapeDataString(runId) : string.Empty;

        long? effective = SpeedrunStatsCalculator.EffectiveRtaMs(attempt);
        TimeDisplay = SpeedrunTimeFormat.Format(effective);
        // A finished, non-reset, unflagged run is a PB when its effective RTA exactly equals pbMs,
        // so any attempt tying the PB time is marked.
        IsPb = attempt.Completed && !attempt.Reset && !attempt.IsIntegrityFlagged
            && effective.HasValue && pbMs.HasValue && effective.Value == pbMs.Value;

        HasIgt = attempt.FinalIgtMs.HasValue;
        IgtDisplay = SpeedrunTimeFormat.Format(attempt.FinalIgtMs);

        if (effective.HasValue && pbMs.HasValue)
        {
            long deltaMs = effective.Value - pbMs.Value;
            HasDelta = true;
            // Ties count as ahead. Against pbMs 61000, an effective time of 61000 gives delta 0
            // and 60000 gives -1000, both ahead, while 62000 gives +1000, behind.
            DeltaIsAhead = deltaMs <= 0;
            DeltaDisplay = SpeedrunTimeFormat.FormatDelta(deltaMs);
        }
        else
        {
            HasDelta = false;
            // Without both times, DeltaIsAhead stays false.
            DeltaDisplay = "—";
        }

        int goldCount = attempt.GoldSplitOrders?.Length ?? 0;
        // HasGold comes from the attempt's gold split list, while GoldDisplay is caller-supplied,
        // so the two are set independently.
        HasGold = goldCount > 0;
        GoldDisplay = goldDisplay ?? string.Empty;

        // StartedUtc is converted to local time before formatting.
        DateDisplay = DateDisplayHelper.DateTime(attempt.StartedUtc.ToLocalTime());
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
