using System.Net.Http;
using System.Text.Json;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// Player reports: sends one report with its evidence, and reads this account's report state
/// (allowed or not, and what it has reported) for <see cref="ReportGate"/>. Goes through the
/// social API's signed-in requests, so it fails cleanly when signed out or offline.
/// </summary>
public sealed class ReportService : IReportService
{
    private readonly SocialApiClient _api;

    public ReportService(ServerAuthBridge auth)
    {
        _api = new SocialApiClient(auth);
        ReportGate.Instance.Attach(this);
    }

    public Task<SocialActionResult> SubmitAsync(ReportRequest request, CancellationToken ct = default)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.OffenderPublicId))
            return Task.FromResult(new SocialActionResult { Ok = false, Error = "invalid" });
        return _api.PostActionAsync("/api/reports", new
        {
            kind = ToWire(request.Kind),
            offenderPublicId = request.OffenderPublicId.Trim(),
            reason = ToWire(request.Reason),
            details = request.Details,
            surface = request.SurfaceLabel,
            contentId = request.ContentId,
            contentText = request.ContentText,
            contentUrl = request.ContentUrl,
            evidenceImage = request.EvidenceImage is { Length: > 0 } img ? Convert.ToBase64String(img) : null,
            evidenceAudio = request.EvidenceAudio is { Length: > 0 } aud ? Convert.ToBase64String(aud) : null,
        }, ct);
    }

    /// <summary>Null when the state can't be read (signed out, offline, malformed reply).</summary>
    public async Task<ReportGateSnapshot> FetchMineAsync(CancellationToken ct = default)
    {
        using var doc = await _api.SendAsync(HttpMethod.Get, "/api/reports/mine", null, ct).ConfigureAwait(false);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object) return null!;
        var root = doc.RootElement;
        // Only an explicit false turns reporting off.
        var snap = new ReportGateSnapshot
        {
            CanReport = !(root.TryGetProperty("canReport", out var cr) && cr.ValueKind == JsonValueKind.False),
        };
        if (root.TryGetProperty("reports", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in arr.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object || !TryKind(Str(r, "kind"), out var kind)) continue;
                snap.Reported.Add(new ReportRequest
                {
                    Kind = kind,
                    OffenderPublicId = Str(r, "offenderPublicId") ?? "",
                    ContentId = Str(r, "contentId"),
                    ContentUrl = Str(r, "contentUrl"),
                    ContentText = Str(r, "contentText"),
                });
            }
        }
        return snap;
    }

    /// <summary>Wire names are the enum names in snake case: DirectMessage → direct_message.</summary>
    internal static string ToWire<T>(T value) where T : struct, Enum
    {
        var name = value.ToString();
        var sb = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    private static bool TryKind(string? wire, out ReportTargetKind kind)
        => Enum.TryParse((wire ?? "").Replace("_", ""), ignoreCase: true, out kind);

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
