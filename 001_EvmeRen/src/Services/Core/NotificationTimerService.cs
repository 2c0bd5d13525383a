/*
 * Holds one nullable, publicly settable DispatcherTimer for fullscreen notification text.
 */
using System.Windows.Threading;

namespace EvmeRen.Services.Core
{
    public static class NotificationTimerService
    {
        public static DispatcherTimer? FullscreenNotificationTextTimer;
    }
}
