using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Services.Core;

public sealed partial class PulseService
{
    /// <summary>
    /// Reports a read or bookmark to the points service without waiting; the server keys it per
    /// story, so a repeat never pays twice. A missing service or a failure is ignored.
    /// </summary>
    partial void ReportActivity(ActivityType activity, string context)
    {
        try
        {
            var gatekeeper = App.Services?.GetService<PointsGatekeeperService>();
            if (gatekeeper == null) return;
            _ = gatekeeper.AwardPointsAsync(activity, context);
        }
        catch { }
    }
}
