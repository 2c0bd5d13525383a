using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Career
{
    /// <summary>An achievement that has just become claimable.</summary>
    public sealed record ClaimableAchievement(string Key, string Name);

    public partial class AchievementEngine
    {
        /// <summary>Raised whenever the set of claimable achievements changes (an unlock or a claim).</summary>
        public event Action? ClaimReadinessChanged;

        /// <summary>Raised on the UI thread with the achievements an unlock pass made claimable.</summary>
        public event Action<IReadOnlyList<ClaimableAchievement>>? OnClaimsUnlocked;

        /// <summary>Routes claims through the points gatekeeper the app registered, when none was handed in.</summary>
        public void ConfigurePointsResolver()
        {
            _pointsGatekeeperService ??= App.Services?.GetService<PointsGatekeeperService>();
        }

        /// <summary>
        /// Records a system event: counts it in the local activity counters, and unlocks the
        /// achievement keyed by the event when the catalog holds one.
        /// </summary>
        public void RecordSystemEvent(string eventKey)
        {
            if (string.IsNullOrWhiteSpace(eventKey)) return;
            try { _ = App.Services?.GetService<LocalActivityCounterService>()?.IncrementAsync(eventKey); } catch { }
            if (_achievementCatalog.Any(a => a.Id == eventKey)) _ = TriggerAchievementAsync(eventKey);
        }

        private void NotifyClaimsUnlocked(IEnumerable<Achievement> unlocked)
        {
            var claims = unlocked.Where(a => a != null).Select(a => new ClaimableAchievement(a.Id, a.Name)).ToList();
            if (claims.Count == 0) return;
            try { ClaimReadinessChanged?.Invoke(); } catch { }
            var handler = OnClaimsUnlocked;
            if (handler == null) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) handler(claims);
            else dispatcher.BeginInvoke(new Action(() => handler(claims)));
        }
    }
}
