using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls;

/// <summary>
/// The "you finished a whole set" card: which set, what pieces, how rare,
/// what it paid out, the player's rank and any unlocked achievement.
///
/// Multiple completions cannot overlap — PopupTrafficController is the
/// single arbiter; a second set-complete just becomes the next turn.
///
/// Every fact line collapses when there is nothing to say — a set we have
/// no share data for shows no "%" claim at all.
/// </summary>
public partial class SetCompleteOverlay : UserControl
{
    /// <summary>Stable modal kind used for persistence and replay.</summary>
    internal const string ModalKind = "SetComplete";

    // States retained for LocalizationRefresh
    private double? _lastSharePercent;
    private long _lastCr, _lastGs, _lastXp;
    private int? _lastRank;

    // The card goes through PopupTrafficController: it waits for its turn while
    // another card of its kind is visible, and is persisted so it can be
    // replayed if it was never dismissed.
    private const string TurnId = "SetComplete";
    private static SetCompleteOverlay? _current;
    private static bool _blockerRegistered;
    // Persistent modal id; marked seen only when the celebration is dismissed.
    private static string? _persistId;

    // RegisterModalReplay() hands this a row's saved payload so a set-complete that was never
    // dismissed can be put back on screen (PendingModalStore contract).
    private sealed class PersistPayload
    {
        public string SetName { get; set; } = string.Empty;
        public List<string> Pieces { get; set; } = new();
        public string AchievementName { get; set; } = string.Empty;
        public double? SharePercent { get; set; }
        public long Cr { get; set; }
        public long Gs { get; set; }
        public long Xp { get; set; }
        public int? Rank { get; set; }
    }

    // Persistence payload: the set-complete card holds pieces + name + rewards.
    // Serialized with System.Text.Json.
    private static string BuildPayload(string setName, List<Piece> pieces,
        double? sharePercent, long cr, long gs, long xp,
        string achievementName, int? rank)
    {
        try
        {
            var p = new PersistPayload
            {
                SetName = setName ?? string.Empty,
                SharePercent = sharePercent,
                Cr = cr, Gs = gs, Xp = xp,
                AchievementName = achievementName ?? string.Empty,
                Rank = rank
            };
            // Only piece names are serialized. The artwork is saved separately by SaveArtwork and
            // found again by name on replay.
            foreach (var piece in pieces ?? new List<Piece>())
                p.Pieces.Add(piece?.Name ?? string.Empty);
            return System.Text.Json.JsonSerializer.Serialize(p);
        }
        catch { return string.Empty; }
    }

    // Write each piece's already-rendered artwork through PendingModalImageStore so the
    // restored modal paints without the caller live. Pieces without artwork or
    // name are skipped; a failure is logged and never stops the record save.
    private static void SaveArtwork(string recordId, List<Piece> pieces)
    {
        if (string.IsNullOrEmpty(recordId)) return;
        try
        {
            var all = pieces ?? new List<Piece>();
            for (int i = 0; i < all.Count; i++)
            {
                var x = all[i];
                // Pieces are skipped here, but the loop index i is kept, so each saved image keeps
                // its position in the original list.
                if (x?.Artwork == null || string.IsNullOrWhiteSpace(x.Name)) continue;
                PendingModalImageStore.SaveImage(recordId, x.Artwork, x.Name, i);
            }
        }
        catch (System.Exception ex)
        {
            CrashLogger.Breadcrumb($"SetCompleteOverlay.SaveArtwork (suppressed): {ex.Message}");
        }
    }

    // Rebuilds the card from a saved payload and re-queues it under its
    // existing row; an unreadable payload is marked seen and dropped.
    public static void RegisterModalReplay()
    {
        PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
        {
            PersistPayload? p;
            try { p = System.Text.Json.JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
            catch { p = null; }
            // A payload that cannot be parsed, or has no set name, is marked seen so it is not
            // replayed on every start.
            if (p == null || string.IsNullOrWhiteSpace(p.SetName)) { PendingModalStore.MarkSeen(entryId); return; }
            var pieces = new List<Piece>();
            foreach (var name in p.Pieces ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                pieces.Add(new Piece
                {
                    Name = name,
                    Artwork = PendingModalImageStore.Load(PendingModalImageStore.Find(entryId, name))
                });
            }
            // Passing persistId reuses the existing row instead of recording a duplicate.
            Show(p.SetName, pieces, p.SharePercent, p.Cr, p.Gs, p.Xp,
                p.AchievementName ?? string.Empty, p.Rank, persistId: entryId);
        });
    }

    private SetCompleteOverlay()
    {
        InitializeComponent();
        // The halo starts on Loaded, not in Present, so the animations begin only once the control
        // is in the visual tree.
        Loaded += (_, _) => StartHalo();
        // Re-populate on a language switch while the card is visible.
        LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            // A hidden or dismissed card is not repopulated. The cached values below make a re-run
            // give the same card in the new language.
            if (Visibility != Visibility.Visible) return;
            Populate(_lastSetName, _lastPieces, _lastSharePercent, _lastCr, _lastGs, _lastXp, _lastAchievementName, _lastRank);
        });
    }

    /// <summary>
    /// Show the set-complete card.
    /// <paramref name="pieces"/> are the set's pieces, each with its
    /// already-loaded artwork.
    /// <paramref name="sharePercent"/> is null when there is no share data
    /// for this set, and the rarity line is then omitted entirely rather than
    /// inventing a number.
    /// </summary>
    public static void Show(string setName, IEnumerable<Piece> pieces,
                            double? sharePercent, long cr, long gs, long xp,
                            string achievementName, int? rank,
                            System.Action? onRecorded = null,
                            string? persistId = null)
    {
        // Snapshot now — the caller's objects shouldn't be assumed to outlive a
        // traffic-queue wait.
        var pieceList = pieces?.ToList() ?? new List<Piece>();
        // A replay passes the row it is restoring; a new set-complete is recorded
        // before anything queues.
        var effectivePersistId = persistId;
        // A replay arrives with its existing row id and must not add a second row. Only a fresh
        // completion writes the payload and artwork here, before the card queues, so a card that
        // was never shown can still be restored.
        if (string.IsNullOrEmpty(effectivePersistId))
        {
            effectivePersistId = PendingModalStore.Add(ModalKind,
                BuildPayload(setName, pieceList, sharePercent, cr, gs, xp, achievementName, rank));
            SaveArtwork(effectivePersistId, pieceList);
        }
        // onRecorded lets the caller persist its own side once the modal row is
        // committed. A callback throw is logged and swallowed.
        try { onRecorded?.Invoke(); }
        catch (System.Exception ex) { CrashLogger.Breadcrumb($"SetCompleteOverlay onRecorded (suppressed): {ex.Message}"); }
        var card = new PendingCard(setName, pieceList, sharePercent, cr, gs, xp, achievementName, rank, effectivePersistId);
        EnsureBlockerRegistered();
        // The deferral check and the registered blocker use the same test: a set-complete card is
        // on screen. A second completion therefore waits its turn and is never stacked over the
        // first.
        PopupTrafficController.RequestTurn(
            TurnId,
            () => Present(card),
            // Defers while another set-complete card is still on screen.
            () => SetCompleteOverlay._current?.Visibility == Visibility.Visible,
            true,
            null,
            null,
            effectivePersistId);
    }

    // One-time registration of this turn's blocker.
    private static void EnsureBlockerRegistered()
    {
        // The flag is static, so the blocker is registered once per process no matter how many
        // cards are shown.
        if (_blockerRegistered) return;
        _blockerRegistered = true;
        PopupTrafficController.RegisterBlocker(TurnId, () => SetCompleteOverlay._current?.Visibility == Visibility.Visible);
    }

    // Called by the arbiter when the turn reaches us. Mount + populate + intro
    // as one step; any failure releases the turn so the queue never wedges on
    // a show that didn't happen.
    private static void Present(PendingCard card)
    {
        try
        {
            var overlay = new SetCompleteOverlay();
            overlay.Populate(card.SetName, card.Pieces, card.SharePercent, card.Cr, card.Gs, card.Xp, card.AchievementName, card.Rank);
            // If the host refuses the mount, the turn is released at once. Otherwise the queue
            // would wait for a dismiss that can never happen.
            if (!OverlayHost.Mount(overlay, 99_029))
            {
                PopupTrafficController.ReleaseTurn(TurnId);
                return;
            }
            // _current and _persistId are set only after a successful mount. The blocker and the
            // dismiss handler rely on these to find the visible card.
            _current = overlay;
            _persistId = card.PersistId;
            overlay.Visibility = Visibility.Visible;
            overlay.PlayIntro();
        }
        catch (System.Exception ex)
        {
            CrashLogger.Breadcrumb($"SetCompleteOverlay.Present (suppressed): {ex.Message}");
            // _current is cleared on failure so the blocker does not see a half-built card as
            // visible.
            _current = null;
            PopupTrafficController.ReleaseTurn(TurnId);
        }
    }

    /// <summary>Shows a sample card with placeholder pieces and rewards.</summary>
    public static void ShowSample()
    {
        var pieces = new List<Piece>
        {
            new Piece { Name = "Ration Coin", Artwork = Art("Trinket.RationCoin") },
            new Piece { Name = "Issue Watch", Artwork = Art("Trinket.IssueWatch") },
            new Piece { Name = "Sealed Orders", Artwork = Art("Trinket.SealedOrders") },
            new Piece { Name = "Courier Satchel", Artwork = Art("Trinket.CourierSatchel") }
        };
        Show("THE REQUISITION", pieces, 3.4, 750, 250, 1500, "Quartermaster's Favor", 12);
    }

    private static ImageSource? Art(string key)
    {
        try
        {
            return Application.Current?.TryFindResource(key) as ImageSource;
        }
        catch
        {
            return null;
        }
    }

    private sealed record PendingCard(string SetName, List<Piece> Pieces,
                                      double? SharePercent, long Cr, long Gs, long Xp,
                                      string AchievementName, int? Rank, string PersistId);

    public sealed class Piece
    {
        public string Name { get; set; } = string.Empty;
        public ImageSource? Artwork { get; set; }
    }

    // Stored for LocalizationRefresh so populate() is repeatable
    private string _lastSetName = "";
    private List<Piece> _lastPieces = new();
    private string _lastAchievementName = "";

    /// <summary>Fill every element.</summary>
    private void Populate(string setName, IEnumerable<Piece> pieces,
                          double? sharePercent, long cr, long gs, long xp,
                          string achievementName, int? rank)
    {
        _lastSetName = setName ?? string.Empty;
        _lastPieces = pieces?.ToList() ?? new List<Piece>();
        _lastSharePercent = sharePercent;
        _lastCr = cr;
        _lastGs = gs;
        _lastXp = xp;
        _lastAchievementName = achievementName ?? string.Empty;
        _lastRank = rank;

        var localized = LocalizationManager.Instance;
        HeadlineText.Text = string.Format(localized["You completed {0}!"], setName);
        var pieceList = _lastPieces;
        SubHeadText.Text = string.Format(localized["Every one of the {0} pieces is on the wall. That set is finished for good."], pieceList.Count);

        PiecesList.ItemsSource = pieceList;

        // Rarity — only when we have a real number to stand behind.
        if (sharePercent.HasValue)
        {
            var pct = sharePercent.Value;
            RarityText.Text = string.Format(localized["Only {0}% of players have finished this set."],
                pct < 0.1 ? "0.1" : pct.ToString("0.#"));
        }
        else
        {
            // Each fact panel only ever collapses here; none is made visible again. A language
            // refresh with the same values keeps the same panels hidden.
            RarityPanel.Visibility = Visibility.Collapsed;
        }

        // One bold, coloured run per currency.
        if (cr > 0 || gs > 0 || xp > 0)
        {
            // All three currencies are listed once any one of them is positive, so a zero shows as
            // "0 GS" next to the others.
            BuildRewardLine(cr, gs, xp);
        }
        else
        {
            RewardPanel.Visibility = Visibility.Collapsed;
        }

        // A null, zero or negative rank hides the rank panel.
        if (rank is {} r && r > 0)
            RankText.Text = string.Format(localized["You are now #{0} on the board."], r.ToString("N0"));
        else
            RankPanel.Visibility = Visibility.Collapsed;

        if (!string.IsNullOrWhiteSpace(achievementName))
            AchievementText.Text = string.Format(localized["Unlocked: {0}"], achievementName);
        else
            AchievementPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds <see cref="RewardText"/>'s inlines with a bold, currency-
    /// coloured run for each value. XP takes the gold brush for a player
    /// with at least one prestige step, the blue one otherwise. If the runs
    /// fail to build, this falls back to a single plain-text line.
    /// </summary>
    private void BuildRewardLine(long cr, long gs, long xp)
    {
        try
        {
            // Inlines are cleared first because Populate runs again on a language change, and the
            // runs would otherwise pile up.
            RewardText.Inlines.Clear();
            bool prestige = IsPrestigePlayer();
            // The first separator is a stored Run added once; the second needs a new Run because
            // one inline can only have one parent.
            var sep = new Run("  ·  ");
            RewardText.Inlines.Add(MetalRun(cr.ToString("N0") + " CR", "CrMetalGreenTextBrush"));
            RewardText.Inlines.Add(sep);
            RewardText.Inlines.Add(MetalRun(gs.ToString("N0") + " GS", "GsMetalGoldTextBrush"));
            RewardText.Inlines.Add(new Run("  ·  "));
            // XP takes the gold brush for a prestige player so it matches GS, and the blue brush
            // otherwise.
            RewardText.Inlines.Add(MetalRun(xp.ToString("N0") + " XP", prestige ? "GsMetalGoldTextBrush" : "XpMetalBlueTextBrush"));
        }
        catch
        {
            // Resource lookup / Run construction failed — the plain
            // single-Run line is still perfectly readable on its own.
            try { RewardText.Text = cr.ToString("N0") + " CR  ·  " + gs.ToString("N0") + " GS  ·  " + xp.ToString("N0") + " XP"; }
            catch { /* the panel was visible with nothing in it; not a crash */ }
        }
    }

    // A bold run; a missing brush falls through to the parent TextBlock's
    // inherited Foreground.
    private static Run MetalRun(string text, string brushKey)
    {
        var run = new Run(text) { FontWeight = FontWeights.Bold };
        if (Application.Current?.TryFindResource(brushKey) is Brush b) run.Foreground = b;
        return run;
    }

    /// <summary>True once the current player's level qualifies them for at
    /// least one Prestige step. Reads the main window's loaded account level;
    /// any lookup failure falls back to false.</summary>
    private static bool IsPrestigePlayer()
    {
        try
        {
            // A missing main window, view model or level reads as level 0, which is treated as not
            // prestige.
            int level = (Application.Current?.MainWindow as MainWindow)?.AccountDisplayVm?.Level ?? 0;
            return CareerXpHelper.PrestigeForLevel(level) >= 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Staggered breathing glow behind the seal — three rings at the same
    /// point in their cycle reads as a strobe; offset phases read as living.
    /// </summary>
    private void StartHalo()
    {
        // All rings share a 1500 ms period and start 0.25 s apart, so they keep a fixed phase gap
        // instead of pulsing together.
        Pulse(Halo1, peak: 0.85, phaseSeconds: 0.00, periodMs: 1500);
        Pulse(Halo2, peak: 0.55, phaseSeconds: 0.25, periodMs: 1500);
        Pulse(Halo3, peak: 0.32, phaseSeconds: 0.50, periodMs: 1500);
    }

    private static void Pulse(UIElement target, double peak, double phaseSeconds, int periodMs)
    {
        var anim = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(phaseSeconds)
        };
        // The cycle begins and ends at 0.06, the rings' XAML opacity, so each repeat loops with no
        // jump. For example, Halo1 peaks at 0.85 at 750 ms and is back to 0.06 at 1500 ms.
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.06, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(peak, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(periodMs / 2.0)),
            new SineEase { EasingMode = EasingMode.EaseInOut }));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(periodMs)),
            new SineEase { EasingMode = EasingMode.EaseInOut }));
        target.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    /// <summary>Title pops in with an overshoot; the card fades on.</summary>
    private void PlayIntro()
    {
        try
        {
            var pop = new DoubleAnimationUsingKeyFrames();
            // Scale goes 0.7 to 1.06 by 260 ms, then settles to 1.0 by 400 ms. The one timeline
            // drives X and Y so the headline scales evenly.
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(0.7, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)),
                new CubicEase { EasingMode = EasingMode.EaseInOut }));
            HeadlineScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            HeadlineScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
            Card.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }
        catch { }
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stop repetitive animations
            Halo1.BeginAnimation(UIElement.OpacityProperty, null);
            Halo2.BeginAnimation(UIElement.OpacityProperty, null);
            Halo3.BeginAnimation(UIElement.OpacityProperty, null);

            Visibility = Visibility.Collapsed;
            OverlayHost.Unmount(this);
        }
        catch { }

        // Mark the persisted row seen before releasing the turn.
        var ended = _persistId; _persistId = null; PopupTrafficController.MarkSeen(ended);
        // Only clear _current if it still points at this card, so a later card already stored
        // there is never unset.
        if (ReferenceEquals(_current, this)) _current = null;
        // The turn is released even if unmounting threw, so the queue always moves on after a
        // dismiss.
        PopupTrafficController.ReleaseTurn(TurnId);
    }
}
