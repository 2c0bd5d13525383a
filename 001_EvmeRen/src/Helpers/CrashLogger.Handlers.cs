using System;
using System.Threading.Tasks;
using System.Windows;

namespace EvmeRen.Helpers
{
    public static partial class CrashLogger
    {
        /// <summary>
        /// Logs exceptions that reach the UI thread or go unobserved in tasks. Each is written as a
        /// recovered crash and marked handled, so one faulty handler does not end the program.
        /// </summary>
        public static void InstallHandlers(Application app)
        {
            if (app == null) return;
            app.DispatcherUnhandledException += (s, e) =>
            {
                LogFatal("DispatcherUnhandledException (recovered)", e.Exception, isTerminating: false);
                e.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogFatal("TaskScheduler.UnobservedTaskException (recovered)", e.Exception, isTerminating: false);
                e.SetObserved();
            };
        }
    }
}
