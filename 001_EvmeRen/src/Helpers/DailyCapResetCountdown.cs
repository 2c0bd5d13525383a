/*
 * Returns the time left until the next UTC midnight, never below zero.
 */
using System;

namespace EvmeRen.Helpers
{
    public static class DailyCapResetCountdown
    {
        public static TimeSpan TimeUntilReset()
        {
            DateTime utcNow = DateTime.UtcNow;
            // At 22:30 UTC this gives 1 hour 30 minutes.
            DateTime next = utcNow.Date.AddDays(1);
            TimeSpan left = next - utcNow;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }

        public static string Text()
            => EvmeRen.Services.Core.ResetTimeService.Instance.DailyCapText;
    }
}
