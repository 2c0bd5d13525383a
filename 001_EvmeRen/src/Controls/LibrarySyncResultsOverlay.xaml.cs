using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Controls
{
    /// <summary>
    /// Results of a library sync: games added per platform, how many are installed, not
    /// installed or skipped. MainWindow mounts one instance; notices wait for their turn in the
    /// shared PopupTrafficController queue and are persisted in PendingModalStore until seen.
    /// </summary>
    public partial class LibrarySyncResultsOverlay : UserControl
    {
        internal const string ModalKind = "LibrarySyncResults";
        private const string TurnId = "LibrarySyncResults";
        private string? _persistId;
        private TaskCompletionSource<bool>? _closed;

        public LibrarySyncResultsOverlay()
        {
            InitializeComponent();
        }

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Persists the results, waits for a turn and shows them on the owner's overlay. The task
        /// completes when the card is closed or skipped; it never faults.
        /// </summary>
        public static Task PresentAsync(MainWindow owner, IReadOnlyDictionary<string, PlatformAddingStats> stats, string? persistId)
        {
            try
            {
                if (owner == null || stats == null) return Task.CompletedTask;
                // Snapshot now: the caller's dictionary may change while the turn waits.
                var rows = stats.Values.Where(s => s != null && (s.GamesAdded > 0 || s.GamesSkipped > 0))
                    .OrderByDescending(s => s.GamesAdded).ToList();
                if (rows.Count == 0) return Task.CompletedTask;
                var recordId = persistId;
                if (string.IsNullOrEmpty(recordId)) recordId = PendingModalStore.Add(ModalKind, BuildPayload(rows));

                var bridge = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                PopupTrafficController.RequestTurn(TurnId, () =>
                {
                    try
                    {
                        owner.LibrarySyncResultsOverlay.Open(rows, recordId)
                            .ContinueWith(_ => bridge.TrySetResult(true), TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        EvmeRen.Helpers.CrashLogger.Breadcrumb("LibrarySyncResultsOverlay.Open (suppressed): " + ex.Message);
                        PopupTrafficController.ReleaseTurn(TurnId);
                        bridge.TrySetResult(true);
                    }
                }, () => owner.LibrarySyncResultsOverlayPeek?.Visibility == Visibility.Visible,
                   false, null, null, recordId);
                return bridge.Task;
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("LibrarySyncResultsOverlay.PresentAsync (suppressed): " + ex.Message);
                return Task.CompletedTask;
            }
        }

        /// <summary>Replays results that were persisted but never seen; game ids resolve through the library.</summary>
        public static void RegisterModalReplay(MainWindow owner, Func<string, GameData> resolveById)
        {
            if (owner == null || resolveById == null) return;
            PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
            {
                List<PersistPlatform>? saved;
                try { saved = System.Text.Json.JsonSerializer.Deserialize<List<PersistPlatform>>(payloadJson ?? string.Empty); }
                catch { saved = null; }
                var stats = new Dictionary<string, PlatformAddingStats>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in saved ?? new List<PersistPlatform>())
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.Platform)) continue;
                    var s = new PlatformAddingStats
                    {
                        Platform = p.Platform, GamesAdded = p.Added, GamesInstalled = p.Installed,
                        GamesNotInstalled = p.NotInstalled, GamesSkipped = p.Skipped,
                    };
                    foreach (var id in p.Ids ?? new List<string>())
                    {
                        GameData? g = null;
                        try { g = resolveById(id); } catch { }
                        if (g != null) s.AddedGames.Add(g);
                    }
                    stats[p.Platform] = s;
                }
                if (stats.Count == 0) { PopupTrafficController.MarkSeen(entryId); return; }
                _ = PresentAsync(owner, stats, entryId);
            });
        }

        private static string BuildPayload(List<PlatformAddingStats> rows)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Serialize(rows.Select(s => new PersistPlatform
                {
                    Platform = s.Platform, Added = s.GamesAdded, Installed = s.GamesInstalled,
                    NotInstalled = s.GamesNotInstalled, Skipped = s.GamesSkipped,
                    Ids = s.AddedGames.Where(g => !string.IsNullOrEmpty(g?.ID)).Select(g => g.ID).ToList(),
                }).ToList());
            }
            catch { return "[]"; }
        }

        private Task Open(List<PlatformAddingStats> rows, string? recordId)
        {
            // A still-open earlier showing is released before the new one takes its place.
            _closed?.TrySetResult(true);
            _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _persistId = recordId;
            TotalText.Text = string.Format(Tr("{0} GAMES ADDED"), rows.Sum(s => s.GamesAdded));
            PlatformRows.ItemsSource = rows.Select(s => new ResultRow(
                s.Platform,
                string.Format(Tr("+{0}"), s.GamesAdded),
                string.Format(Tr("{0} installed · {1} not installed · {2} skipped"), s.GamesInstalled, s.GamesNotInstalled, s.GamesSkipped),
                string.Join(", ", s.AddedGames.Where(g => g != null).Select(g => g.Name).Take(12)))).ToList();
            Visibility = Visibility.Visible;
            return _closed.Task;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Finish();
        private void Scrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Finish();

        private void Finish()
        {
            // Hidden first so the blocker already reports free when the turn is released.
            Visibility = Visibility.Collapsed;
            var pid = _persistId;
            _persistId = null;
            PopupTrafficController.MarkSeen(pid);
            PopupTrafficController.ReleaseTurn(TurnId);
            _closed?.TrySetResult(true);
            _closed = null;
        }

        private sealed record ResultRow(string Platform, string Added, string Detail, string Games);

        private sealed class PersistPlatform
        {
            public string Platform { get; set; } = string.Empty;
            public int Added { get; set; }
            public int Installed { get; set; }
            public int NotInstalled { get; set; }
            public int Skipped { get; set; }
            public List<string> Ids { get; set; } = new();
        }
    }
}
