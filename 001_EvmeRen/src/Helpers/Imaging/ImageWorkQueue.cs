using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// The shared lane for image work (decodes, logo and cover loads) off the UI thread: jobs run
    /// one after another, in the order queued, on one background thread. A job that throws is
    /// dropped and the queue carries on.
    /// </summary>
    public static class ImageWorkQueue
    {
        private static readonly BlockingCollection<Action> _jobs = new(new ConcurrentQueue<Action>());

        static ImageWorkQueue()
        {
            var worker = new Thread(Run) { IsBackground = true, Name = "ImageWorkQueue", Priority = ThreadPriority.BelowNormal };
            worker.TrySetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        public static void Enqueue(Action job)
        {
            if (job != null) _jobs.Add(job);
        }

        private static void Run()
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                try { job(); }
                catch (Exception ex) { try { CrashLogger.Breadcrumb($"ImageWorkQueue job failed: {ex.Message}"); } catch { } }
            }
        }
    }
}
