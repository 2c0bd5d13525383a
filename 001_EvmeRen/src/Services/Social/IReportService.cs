/*
 * Contract for submitting a report and for fetching a ReportGateSnapshot of the user's own
 * reports.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

public interface IReportService
{
    Task<SocialActionResult> SubmitAsync(ReportRequest request, CancellationToken ct = default);
    Task<ReportGateSnapshot> FetchMineAsync(CancellationToken ct = default);
}
