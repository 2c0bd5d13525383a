using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile
{
    // Autosaves the edit-mode design to the public-profile file as the
    // user edits, debounced so a burst of changes collapses into one
    // write. Each save is also published to the user's account; a
    // failed publish is retried on a slower timer.
    public static class PublicProfileAutoSave
    {
        private const int SettleMs = 600;
        private const int RetryMs = 60_000;

        private static bool _started;
        private static DispatcherTimer? _settle;
        private static DispatcherTimer? _retry;
        private static bool _busy;
        private static bool _again;
        private static string? _lastPublished;

        /// <summary>Fires after a settled edit was saved and confirmed on
        /// the server. Carries the full JSON that was published.</summary>
        public static event Action<string>? Published;

        /// <summary>Begin watching the edit design. Idempotent; call once
        /// the app's dispatcher is running.</summary>
        public static void Start()
        {
            // Start may run before Application.Current or its dispatcher exists; it then returns
            // without setting _started, so a later call can still wire everything up.
            if (_started) return;
            var dispatcher = Application.Current;
            if (dispatcher?.Dispatcher == null) return;

            // Both timers run at Background priority on the UI dispatcher, so their ticks run on
            // that thread and never overlap one another.
            _settle = new DispatcherTimer(DispatcherPriority.Background, dispatcher.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(SettleMs)
            };
            _settle.Tick += (_, _) => Flush();

            _retry = new DispatcherTimer(DispatcherPriority.Background, dispatcher.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(RetryMs)
            };
            _retry.Tick += (_, _) => Flush();

            var design = PublicProfileCustomization.Current;
            // Each change source restarts the same settle timer, so a burst of edits across
            // properties, layout and the four collections yields one Flush 600 ms after the last
            // edit.
            design.PropertyChanged += (_, _) => Nudge();
            design.LayoutChanged += Nudge;
            design.Links.CollectionChanged += (_, _) => Nudge();
            design.Embeds.CollectionChanged += (_, _) => Nudge();
            design.PinnedUnlocks.CollectionChanged += (_, _) => Nudge();
            design.PanelOrder.CollectionChanged += (_, _) => Nudge();

            _started = true;
        }

        private static void Nudge()
        {
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher == null) return;
            // The timers belong to the UI thread, so hop there first.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)Nudge);
                return;
            }
            // Edits made while ApplyState restores a design are not treated as user changes and
            // schedule no save.
            if (PublicProfileCustomization.Current.IsRestoring) return;
            if (_busy)
            {
                // A write is already in flight; let it finish and re-flush
                // with whatever the design holds by then.
                _again = true;
                return;
            }
            // Stopping the retry timer here lets a fresh edit take over from a pending retry; the
            // settle timer is stopped and started again so the 600 ms restarts from this edit.
            _retry?.Stop();
            _settle?.Stop();
            _settle?.Start();
        }

        /// <summary>
        /// async void because it is a timer tick handler. After the await it resumes on the UI
        /// thread, so _busy and _again are only touched on one thread.
        /// </summary>
        private static async void Flush()
        {
            _settle?.Stop();
            _retry?.Stop();
            if (_busy)
            {
                _again = true;
                return;
            }
            _busy = true;
            try
            {
                // Local first.
                bool wroteLocally = PublicProfileStore.Save();
                // A failed local write re-arms the 60 s retry even when the cloud publish below
                // succeeds, so the file gets another attempt.
                if (!wroteLocally) _retry?.Start();

                // Cloud second; unchanged designs are not republished.
                string? json = PublicProfileStore.CaptureJson();
                // Ordinal comparison with the last confirmed payload: identical JSON is not sent
                // again, and _lastPublished changes only after the server confirms.
                if (!string.IsNullOrWhiteSpace(json)
                    && !string.Equals(json, _lastPublished, StringComparison.Ordinal))
                {
                    bool published = false;
                    var client = App.Services?.GetService<ProfileCustomizationClient>();
                    if (client != null)
                    {
                        // Any exception from the publish counts the same as a false result and
                        // leads to a retry.
                        try { published = await client.PublishAsync(json); }
                        catch { published = false; }
                    }
                    if (published)
                    {
                        _lastPublished = json;
                        Published?.Invoke(json);
                    }
                    else
                    {
                        // Not confirmed: re-arm the 60 s timer instead of
                        // busy-looping on pushes while offline.
                        _retry?.Start();
                    }
                }
            }
            catch { }
            finally
            {
                _busy = false;
            }

            // A change that arrived mid-write is kept, not dropped, so the
            // most recent state is always the one that lands.
            if (_again)
            {
                _again = false;
                // Nudge restarts the settle timer and does not flush directly, so edits made
                // during the write still collapse into one later save.
                Nudge();
            }
        }

        /// <summary>Write a pending change on app exit so nothing edited
        /// in the last few hundred milliseconds is lost.</summary>
        public static void FlushOnExit()
        {
            try
            {
                if (!_started) return;
                _settle?.Stop();
                _retry?.Stop();
                // Runs synchronously and writes only the local file; any publish still pending is
                // not attempted at exit.
                PublicProfileStore.Save();
            }
            catch { }
        }
    }
}
