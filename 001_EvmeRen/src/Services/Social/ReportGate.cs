using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

/// <summary>
/// What the server says about this account's reports: whether it may report at all, and what it
/// has already reported.
/// </summary>
public sealed class ReportGateSnapshot
{
    public bool CanReport { get; set; } = true;
    /// <summary>Only the identifying fields (kind, offender, content id, address, text) are used.</summary>
    public List<ReportRequest> Reported { get; set; } = new();
}

/// <summary>
/// The session's report state, shared by every report surface: whether reporting is allowed for
/// this account, and which content it has already reported, so a menu can show "already
/// reported" instead of offering a second report. Filled from the server at start-up
/// (<see cref="RefreshAsync"/>), kept current by pushes and by each accepted report, and emptied
/// on sign-out.
/// </summary>
public sealed class ReportGate
{
    public static ReportGate Instance { get; } = new();

    private readonly object _gate = new();
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    private bool _canReport = true;
    private IReportService? _service;

    /// <summary>Raised when reporting is allowed or refused, or the reported set changes.</summary>
    public event EventHandler? StateChanged;

    public bool CanReport { get { lock (_gate) return _canReport; } }

    /// <summary>Called by the report service when the program creates it, so the gate can fetch
    /// the account's report state.</summary>
    internal void Attach(IReportService service) => _service = service;

    /// <summary>
    /// The key is the kind, the offender and whichever of content id, address and text the
    /// surface has. The offender compares without case; the content fields compare exactly, so the
    /// same offender's other content is still reportable.
    /// </summary>
    internal static string Key(ReportTargetKind kind, string? publicId, string? contentId, string? contentUrl, string? contentText)
        => string.Join('\u001F', kind.ToString(), (publicId ?? "").Trim().ToLowerInvariant(),
            contentId ?? "", contentUrl ?? "", contentText ?? "");

    public bool HasReported(ReportTargetKind kind, string? publicId, string? contentId = null,
        string? contentUrl = null, string? contentText = null)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return false;
        lock (_gate) return _reported.Contains(Key(kind, publicId, contentId, contentUrl, contentText));
    }

    public bool HasReported(ReportRequest? request)
        => request is not null && HasReported(request.Kind, request.OffenderPublicId,
            request.ContentId, request.ContentUrl, request.ContentText);

    /// <summary>Records an accepted (or duplicate) report for the rest of the session.</summary>
    public void MarkReported(ReportRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.OffenderPublicId)) return;
        bool added;
        lock (_gate) added = _reported.Add(Key(request.Kind, request.OffenderPublicId,
            request.ContentId, request.ContentUrl, request.ContentText));
        if (added) Raise();
    }

    public void SetCanReport(bool canReport)
    {
        lock (_gate)
        {
            if (_canReport == canReport) return;
            _canReport = canReport;
        }
        Raise();
    }

    /// <summary>Forgets everything; the next account starts allowed and with nothing reported.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _reported.Clear();
            _canReport = true;
        }
        Raise();
    }

    /// <summary>Replaces the state with the server's. Without a service, signed out or offline,
    /// the state is left as it is.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var service = _service;
        if (service is null) return;
        ReportGateSnapshot? snap;
        try { snap = await service.FetchMineAsync(ct).ConfigureAwait(false); }
        catch { return; }
        if (snap is null) return;
        Apply(snap);
    }

    public void Apply(ReportGateSnapshot snap)
    {
        lock (_gate)
        {
            _canReport = snap.CanReport;
            _reported.Clear();
            foreach (var r in snap.Reported)
                if (!string.IsNullOrWhiteSpace(r.OffenderPublicId))
                    _reported.Add(Key(r.Kind, r.OffenderPublicId, r.ContentId, r.ContentUrl, r.ContentText));
        }
        Raise();
    }

    private void Raise()
    {
        try { StateChanged?.Invoke(this, EventArgs.Empty); } catch { /* a view's refresh must not break the gate */ }
    }

    /// <summary>Menu text for content this account has already reported.</summary>
    public static string AlreadyReportedLabel(ReportTargetKind kind) => kind switch
    {
        ReportTargetKind.User => LocalizationManager.Tr("You reported this player"),
        ReportTargetKind.DirectMessage => LocalizationManager.Tr("You reported this message"),
        _ => LocalizationManager.Tr("You reported this"),
    };

    /// <summary>Tooltip for report controls while reporting is turned off for the account.</summary>
    public static string ReportingDisabledLabel() => LocalizationManager.Tr("Reporting is turned off for your account.");
}
