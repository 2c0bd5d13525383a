using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Orchestrates key connection, run assembly, dispatch to speedrun.com and the EvmeRen board, and
/// later status refresh; every dispatch is recorded in the store whatever its outcome.
/// </summary>
public sealed class SpeedrunSubmissionService
{
    private readonly ISpeedrunComClient _srcom;
    private readonly SpeedrunSubmissionStore _store;
    private readonly SpeedrunSubmissionAssembler _assembler;
    private readonly SpeedrunComSubmissionTarget _srcomTarget;
    private readonly EvmeRenBoardSubmissionTarget _boardTarget;
    private readonly YouTubeUploadTarget _youtube;
    private readonly SpeedrunDataStore _dataStore;

    public SpeedrunSubmissionService(ISpeedrunComClient srcom, SpeedrunSubmissionStore store,
        SpeedrunSubmissionAssembler assembler, SpeedrunComSubmissionTarget srcomTarget,
        EvmeRenBoardSubmissionTarget boardTarget, YouTubeUploadTarget youtube, SpeedrunDataStore dataStore)
    {
        _srcom = srcom;
        _store = store;
        _assembler = assembler;
        _srcomTarget = srcomTarget;
        _boardTarget = boardTarget;
        _youtube = youtube;
        _dataStore = dataStore;
    }

    /// <summary>Raised after a submission is recorded or a status refresh changed at least one run.</summary>
    public event System.Action? SubmissionsChanged;

    // ---- credentials surface (view-model + launcher) ----
    public bool IsSpeedrunComConnected => _store.IsSpeedrunComConnected;
    public string? SpeedrunComLogin => _store.SpeedrunComLogin;
    public bool IsYouTubeConnected => _youtube.IsConnected;

    /// <summary>Validates the key and stores it on success. Returns the login, or null when the key
    /// is rejected. Network / transport failures may surface as exceptions for the caller to handle.</summary>
    public async Task<string?> ConnectSpeedrunComAsync(string apiKey)
    {
        var check = await _srcom.ValidateKeyAsync(apiKey).ConfigureAwait(false);
        if (!check.Ok) return null;
        await _store.SetSpeedrunComAsync(apiKey, check.Login).ConfigureAwait(false);
        // A validated key with no login reported still counts as connected, so an empty string is
        // returned to keep null meaning "rejected".
        return check.Login ?? string.Empty;
    }

    /// <summary>
    /// Passing nulls clears both key and login, which makes IsSpeedrunComConnected false and stops
    /// the background poller from querying.
    /// </summary>
    public Task DisconnectSpeedrunComAsync() => _store.SetSpeedrunComAsync(null, null);

    // ---- discovery + assembly ----
    public Task<IReadOnlyList<SpeedrunComGame>> SearchGamesAsync(string query) => _srcom.SearchGamesAsync(query);

    public Task<SpeedrunComGameDetails?> GetGameDetailsAsync(string gameId) => _srcom.GetGameDetailsAsync(gameId);

    public Task<SubmissionPackage> AssembleAsync(SpeedrunAttempt attempt, SpeedrunTarget target, SpeedrunCategory category)
        => _assembler.BuildAsync(attempt, target, category);

    public Task<string?> UploadToYouTubeAsync(string path, string title, IProgress<double>? progress)
        => _youtube.UploadRecordingAsync(path, title, progress);

    // ---- dispatch ----
    /// <summary>Submits to the selected board(s) and persists the confirmed link-back strings.</summary>
    public async Task<IReadOnlyList<SpeedrunSubmission>> SubmitAsync(SubmissionPackage package, SpeedrunCategory category,
        bool toSpeedrunCom, bool toEvmeRen, SpeedrunComGameDetails? discovery)
    {
        var recorded = new List<SpeedrunSubmission>();

        if (toSpeedrunCom)
        {
            // The speedrun.com attempt is recorded even when it failed, so the record carries the
            // error and status for the history view.
            var result = await _srcomTarget.SubmitAsync(package).ConfigureAwait(false);
            // The browser is opened before recording, so the user can finish the submission by
            // hand while the failed or partial result is still stored.
            if (result.RequiresBrowserFallback)
                SpeedrunComBrowserFallback.Open(package, discovery?.WebLink, discovery?.Abbreviation);
            recorded.Add(await RecordAsync(package, "speedrun.com", result).ConfigureAwait(false));
        }
        if (toEvmeRen)
        {
            var result = await _boardTarget.SubmitAsync(package).ConfigureAwait(false);
            recorded.Add(await RecordAsync(package, "evmeren", result).ConfigureAwait(false));
        }

        // Once a run with a local recording has actually been submitted, mark that recording
        // Notable so it is kept. Skipped entirely when nothing was actually submitted.
        if (recorded.Any(r => r.Status is SpeedrunSubmissionStatus.Submitted
                                or SpeedrunSubmissionStatus.Pending
                                or SpeedrunSubmissionStatus.Verified)
            && !string.IsNullOrEmpty(package.RecordingPath))
        {
            // Only Submitted, Pending or Verified results protect the recording; a run rejected or
            // failed on every board leaves it unmarked.
            await ProtectRecordingAsync(package.AttemptId).ConfigureAwait(false);
        }

        // The mapping is remembered even when every board failed, so a retry skips the mapping
        // sheet.
        await RememberMappingAsync(package, category).ConfigureAwait(false);
        // Subscriber exceptions are swallowed so a faulty listener cannot turn a completed
        // submission into a failure.
        try { SubmissionsChanged?.Invoke(); } catch { }
        return recorded;
    }

    /// <summary>Marks the attempt's recording Notable.</summary>
    private async Task ProtectRecordingAsync(string attemptId)
    {
        try
        {
            // _dataStore is checked for null although the constructor never rejects it; any
            // failure here is swallowed because the submission already happened.
            if (string.IsNullOrEmpty(attemptId) || _dataStore is null) return;
            await _dataStore.EnsureLoadedAsync().ConfigureAwait(false);
            var att = _dataStore.GetAllAttempts().FirstOrDefault(a => a.Id == attemptId);
            // Already Notable attempts are left alone to avoid a needless write.
            if (att is null || att.IsNotable) return;
            att.IsNotable = true;
            await _dataStore.UpdateAttemptAsync(att).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>Raised once when a pending speedrun.com run resolves to a terminal state
    /// (verified or rejected) during a later status refresh.
    /// <para>Fires on whichever thread <see cref="RefreshStatusesAsync"/> ran on, so subscribers
    /// that touch UI must marshal themselves.</para></summary>
    public event System.Action<SpeedrunSubmission>? SubmissionResolved;

    /// <summary>Re-checks every submitted or pending speedrun.com run for the target and updates its
    /// persisted status when it changed.</summary>
    public async Task RefreshStatusesAsync(string targetId)
    {
        bool any = false;
        // Only runs with an external id can be looked up; Submitted and Pending are the only
        // non-terminal states re-checked.
        foreach (var sub in _store.GetForTarget(targetId).Where(s => s.BoardKey == "speedrun.com"
                                                                    && !string.IsNullOrEmpty(s.ExternalRunId)
                                                                    && s.Status is SpeedrunSubmissionStatus.Submitted
                                                                              or SpeedrunSubmissionStatus.Pending))
        {
            var st = await _srcom.GetRunStatusAsync(sub.ExternalRunId!).ConfigureAwait(false);
            // A run the site no longer reports (Found false) keeps its last-known status rather
            // than being downgraded.
            if (st.Found && st.Status != sub.Status)
            {
                sub.Status = st.Status;
                // The reason is overwritten on every change, so a later non-rejected status clears
                // an earlier message to whatever the site returns.
                sub.RejectionReason = st.Reason;
                await _store.UpsertAsync(sub).ConfigureAwait(false);
                any = true;
                // SubmissionResolved fires at most once per run, because a Verified or Rejected
                // run is filtered out of every later refresh.
                if (st.Status is SpeedrunSubmissionStatus.Verified or SpeedrunSubmissionStatus.Rejected)
                {
                    try { SubmissionResolved?.Invoke(sub); } catch { }
                }
            }
        }
        // SubmissionsChanged fires once per refresh, and only when at least one run changed.
        if (any)
        {
            try { SubmissionsChanged?.Invoke(); } catch { }
        }
    }

    public IReadOnlyList<SpeedrunSubmission> GetForTarget(string targetId) => _store.GetForTarget(targetId);

    // ---- helpers ----
    private async Task<SpeedrunSubmission> RecordAsync(SubmissionPackage package, string board, SubmissionTargetResult result)
    {
        var sub = new SpeedrunSubmission
        {
            AttemptId = package.AttemptId,
            TargetId = package.TargetId,
            CategoryId = package.CategoryId,
            CategoryName = package.CategoryName,
            GameTitle = package.GameTitle,
            BoardKey = board,
            SpeedrunComGameId = package.SpeedrunComGameId,
            SpeedrunComCategoryId = package.SpeedrunComCategoryId,
            FinalRtaMs = package.FinalRtaMs,
            FinalIgtMs = package.FinalIgtMs,
            Platform = package.PlatformName,
            Region = package.Region,
            Emulated = package.Emulated,
            VideoUrl = package.VideoUrl,
            Comment = package.Comment,
            IncludedProvenanceNote = package.IncludeProvenanceNote,
            RecordingPath = package.RecordingPath,
            RecordingSha256 = package.RecordingSha256,
            AttestationRunId = package.AttestationRunId,
            VerifyUrl = package.VerifyUrl,
            Status = result.Status,
            ExternalRunId = result.ExternalRunId,
            ExternalUrl = result.ExternalUrl,
            RejectionReason = result.Error,
            SubmittedUtc = DateTime.UtcNow
        };
        await _store.UpsertAsync(sub).ConfigureAwait(false);
        return sub;
    }

    /// <summary>Persists the mapped speedrun.com game / category ids (+ variable selections) so the
    /// next attempt skips the mapping sheet.</summary>
    private async Task RememberMappingAsync(SubmissionPackage package, SpeedrunCategory category)
    {
        try
        {
            bool changed = false;
            // Empty ids from the package never overwrite an existing mapping, so a partial package
            // cannot erase what was learned earlier.
            if (!string.IsNullOrEmpty(package.SpeedrunComGameId) && category.SpeedrunComGameId != package.SpeedrunComGameId)
            {
                category.SpeedrunComGameId = package.SpeedrunComGameId;
                changed = true;
            }
            if (!string.IsNullOrEmpty(package.SpeedrunComCategoryId) && category.SpeedrunComCategoryId != package.SpeedrunComCategoryId)
            {
                category.SpeedrunComCategoryId = package.SpeedrunComCategoryId;
                changed = true;
            }
            // Variables are added or updated but never removed; a selection absent from this
            // package keeps its previous value.
            foreach (var kv in package.VariableValues)
            {
                var existingV = category.Variables.FirstOrDefault(v => v.Id == kv.Key);
                if (existingV is null)
                {
                    category.Variables.Add(new SpeedrunVariable { Id = kv.Key, SelectedValueId = kv.Value });
                    changed = true;
                }
                else if (existingV.SelectedValueId != kv.Value)
                {
                    existingV.SelectedValueId = kv.Value;
                    changed = true;
                }
            }
            // The category is saved only on change, but the target-to-game map is written whenever
            // a game id is present.
            if (changed) await _dataStore.SaveCategoryAsync(category).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(package.SpeedrunComGameId))
                await _store.SetMappedGameAsync(package.TargetId, package.SpeedrunComGameId).ConfigureAwait(false);
        }
        catch { /* a persistence hiccup must not fail an already-completed submission */ }
    }
}
