using System;
using System.Threading;
using System.Windows;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// ONE DECODE AT A TIME ACROSS THE APP. A UI THREAD WAITING FOR IT MAKES NEW WORKER CALLERS
    /// HOLD BACK.
    /// </summary>
    public static class ImageDecodeGate
    {
        private static readonly object _sync = new object();

        // UI THREADS WAITING FOR THE LOCK
        private static int _uiWaiting;

        private const int MaxYieldMs = 2000;

        public static T Run<T>(Func<T> decode)
        {
            // IF ITS ALREADY HELD, RE-ENTER!
            if (Monitor.IsEntered(_sync))
                return decode();

            if (IsUiThread())
            {
                // UI gets the low-latency path:
                Interlocked.Increment(ref _uiWaiting);
                try
                {
                    lock (_sync)
                    {
                        return decode();
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _uiWaiting);
                }
            }

            // Workers stand aside for any UI lock waiter for a short, bounded time so that
            // a continuous stream of worker callers can't keep taking _sync
            StandAsideForUi();

            lock (_sync)
            {
                return decode();
            }
        }

        //  ACTION OVERLOAD FOR DECODES WITHOUT A RESULT
        public static void Run(Action decode)
        {
            if (decode == null) return;
            Run<object>(delegate
            {
                decode();
                return null;   // the result is discarded
            });
        }

        //TRUE ON MAIN THREAD. FALSE WHEN NOT.
        private static bool IsUiThread()
        {
            try
            {
                Application app = Application.Current;
                return app != null && app.Dispatcher != null && app.Dispatcher.CheckAccess();
            }
            catch
            {
                // If we can't tell, take the yield path. Never affects correctness.
                return false;
            }
        }

        //  to give any waiter the UI chance to jump the line
        private static void StandAsideForUi()
        {
            if (Volatile.Read(ref _uiWaiting) <= 0)
                return;

            int waited = 0;
            // THE CAP COUNTS SLEEP CALLS, NOT CLOCK TIME. A SLEEP(1) CAN LAST LONGER THAN 1 MS, SO
            // THE REAL WAIT CAN RUN PAST 2000 MS. A WORKER ONLY HOLDS BACK, IT NEVER GIVES UP, AND
            // TAKES THE LOCK AFTERWARDS EITHER WAY.
            while (Volatile.Read(ref _uiWaiting) > 0 && waited < MaxYieldMs)
            {
                try
                {
                    Thread.Sleep(1);   // ~1 ms granularity
                }
                catch
                {
                    return;            // can't sleep (shouldn't happen) - just proceed
                }
                waited++;
            }

        }
    }
}
