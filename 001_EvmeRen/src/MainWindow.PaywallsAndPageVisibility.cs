/*
 * Runs the main window's page paywalls, decides which page container is visible, and handles a few
 * PC games toolbar buttons and a PARTY UP context menu. Entitlement snapshot events and VIEW-AS
 * changes both reach the UI thread and call ClearOwnedPaywalls. That pass sets every page's
 * paywall flag from ownership, clears the Effect on unlocked content, closes owned nag overlays,
 * and then calls EnforceActivePageVisibility. Nag overlays are tracked in _activeNagPaywalls by
 * feature id, and that dictionary is shared by their own handlers, DismissNagPaywallForFeature,
 * ClearOwnedPaywalls and navigation cleanup. The visibility rule is wired once through
 * ViewModel.PropertyChanged and runs again on each page change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using EvmeRen.Helpers;
using System.Diagnostics;
using System.Text.Json;
using System.Text;
using System.Windows.Threading;
using System.Windows.Data;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.Services.Economy;
using ScreenRecorderLib;
using NAudio.Wave;
using System.Runtime.InteropServices;
using EvmeRen.Views;
using EvmeRen.Controls;
using DiscordRPC;
using DiscordRPC.Logging;
using Microsoft.Web.WebView2.Core;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using SKColors = SkiaSharp.SKColors;
using SKPoint = SkiaSharp.SKPoint;

namespace EvmeRen;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Syncs the PARTY UP submenu's header to the current state (mute active?
    /// until when?) and availability.
    /// </summary>
    private static void ApplyPartyUpMenuState(ContextMenu ctx, EvmeRen.Models.GameData game)
    {
        // Any exception is logged as a breadcrumb and swallowed, so a failure partway leaves the
        // items updated so far as they are and does not reach the caller.
        try
        {
            var loc = EvmeRen.Helpers.Localization.LocalizationManager.Instance;
            // muted selects the pause header and the resume item's visibility. canUse sets both
            // the PARTY UP enable state and the co-op header text.
            bool muted = EvmeRen.Helpers.Social.PartyUp.IsMuted(game);
            bool canUse = EvmeRen.Helpers.Social.PartyUp.IsAvailable(game);

            var partyUp = FindItemByTag(ctx, "PartyUpItem");
            if (partyUp != null)
            {
                partyUp.Visibility = Visibility.Visible;
                // The item is made visible in every case, but it is enabled only when the game is
                // available and IsPartyUpReady also agrees. A game that is available but not ready
                // shows a disabled item.
                partyUp.IsEnabled = canUse && IsPartyUpReady(game);
            }

            var pause = FindItemByTag(ctx, "PartyUpPauseItem");
            if (pause != null)
            {
                pause.Visibility = Visibility.Visible;
                // There are three headers. Not muted gives "Pause invites". Muted with no end
                // gives "Invites paused". Muted with an end time gives the end taken from
                // game.PartyUpMutedUntilUtc and formatted by FormatPauseEnd.
                if (!muted) pause.Header = loc["Pause invites"];
                else if (EvmeRen.Helpers.Social.PartyUp.IsMutedIndefinitely(game))
                    pause.Header = loc["Invites paused"];
                else
                    pause.Header = string.Format(loc["Invites paused until {0}"],
                        FormatPauseEnd(game.PartyUpMutedUntilUtc));

                // The resume item is looked up inside the pause submenu, not the top-level menu,
                // and is shown only while invites are muted.
                var resume = FindItemByTag(pause, "PartyUpResume");
                if (resume != null)
                {
                    resume.Header = loc["Turn invites back on now"];
                    resume.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
                }
                foreach (var item in pause.Items)
                {
                    // The separator is matched by its string Tag straight from the pause item's
                    // Items and follows the same muted rule as the resume item.
                    if (item is Separator sep && (sep.Tag as string) == "PartyUpResumeSep")
                        sep.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            var coop = FindItemByTag(ctx, "CoopToggleItem");
            if (coop != null)
            {
                coop.Visibility = Visibility.Visible;
                // The header names the action a click would take. When PARTY UP is available it
                // offers to turn co-op off; otherwise it offers to turn it on.
                coop.Header = canUse ? loc["Turn off Co-op/Multiplayer"] : loc["Turn on Co-op/Multiplayer"];
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("ApplyPartyUpMenuState (suppressed): " + ex.Message);
        }
    }

    internal void ShowJournalPaywallExternally()
    {
        try
        {
            // Off the UI thread the method queues itself through BeginInvoke and returns at once,
            // so from a background thread the journal opens later. Journal_Click receives a null
            // sender and null args here, and any exception is swallowed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ShowJournalPaywallExternally));
                return;
            }
            this.Journal_Click(null, null);
        }
        catch { }
    }

    // "Not Now" only dismisses: land somewhere neutral. It must never open the Store.
    private void DismissPaywallToPCGames()
    {
        // _previousPage is logged so the diagnostic trail records which page the user left when
        // dismissing.
        EvmeRen.Helpers.NavDiag.Log($"Paywall dismissed (Not Now) from '{_previousPage}' -> PC GAMES");
        NavigateToPCGamesSplitView();
    }

    // Paywall overlay used by the nag-pages. Sets no page-active flag — callers own their own
    // paywall state flags.
    private async Task ShowPaywallOverlay(string featureId, string title, string description, string? previewImagePath = null)
    {
        // No overlay is shown while the onboarding lock reports locked. If resolving the lock
        // service throws, the error is ignored and the overlay goes ahead.
        try
        {
            var lockSvc = App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>();
            if (lockSvc?.IsLocked == true) return;
        }
        catch { }
        try
        {
            EvmeRen.Services.Economy.StoreInventoryService? storeInventoryService = App.Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
            // These defaults stay when the store service is missing or no catalog entry matches.
            // For example, featureId "page.retro" with no match shows price 0 and StoreItemId
            // "page.retro".
            int price = 0;
            string resolvedStoreItemId = featureId;

            if (storeInventoryService != null)
            {
                var catalog = await storeInventoryService.GetCatalogAsync();
                // Only the first catalog entry whose FeatureFlagId equals featureId is used; any
                // later entries with the same id are ignored.
                var storeItem = catalog.FirstOrDefault(item => item.FeatureFlagId == featureId);
                if (storeItem != null)
                {
                    price = (int)storeItem.PriceCredits;
                    resolvedStoreItemId = storeItem.Id;
                }
            }

            Panel? parentContainer = MainContentGrid;
            EvmeRen.Helpers.NavDiag.Log($"ShowPaywallOverlay featureId='{featureId}' title='{title}' container='{parentContainer?.Name}' activePage='{ViewModel.ActivePage}' price={price}");

            // ShowPaywall may return null. In that case nothing is tracked and no handlers are
            // attached.
            var overlay = EvmeRen.Controls.PaywallOverlay.ShowPaywall(parentContainer, featureId, title, description, price, previewImagePath);
            if (overlay != null)
            {
                overlay.StoreItemId = resolvedStoreItemId;
                // Tracking by feature id lets ClearOwnedPaywalls, DismissNagPaywallForFeature and
                // navigation cleanup find this overlay later. The indexer assignment overwrites
                // any entry already stored under that id.
                _activeNagPaywalls[featureId] = overlay;
                // Purchase and dismissal both detach the overlay from its panel and drop it from
                // tracking. Neither one navigates, unlike the page-specific Dismissed handlers
                // below.
                overlay.PurchaseCompleted += (sender, e) =>
                {
                    if (overlay.Parent is Panel panel) panel.Children.Remove(overlay);
                    _activeNagPaywalls.Remove(featureId);
                };
                overlay.Dismissed += (sender, e) =>
                {
                    if (overlay.Parent is Panel panel) panel.Children.Remove(overlay);
                    _activeNagPaywalls.Remove(featureId);
                };
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the catalog fetch or overlay creation, falls back to a plain
            // information dialog with the title and description, so the user still sees that the
            // feature is locked.
            System.Diagnostics.Debug.WriteLine($"Failed to show paywall overlay: {ex.Message}");
            EvmeRen.Views.MessageDialog.Show($"{title}: {description}", "Feature Locked", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BacklogPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        // Removing the overlay, clearing the content Effect and resetting the flag together unlock
        // the page. UpdateBacklogButtonStatesAsync is started without being awaited.
        if (BacklogPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(BacklogPaywallOverlay);
        BacklogMainContentGrid.Effect = null;
        ViewModel.IsBacklogPaywallActive = false;
        ViewModel.UpdateBacklogButtonStatesAsync();
    }

    /// <summary>
    /// Every page Dismissed handler routes to DismissPaywallToPCGames, and most of them leave the
    /// page's paywall flag set, so the page stays locked.
    /// </summary>
    private void BacklogPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void HistoryPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        if (HistoryPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(HistoryPaywallOverlay);
        HistoryPageViewControl.Effect = null;
        ViewModel.IsHistoryPaywallActive = false;
        // Of these purchase handlers, History is the only one that loads its page data and then
        // starts loading thumbnails after unlocking.
        HistoryPageViewControl.LoadData(ViewModel.HistoricalGames, ViewModel.Games);
        LoadHistoryThumbnailsAsync();
    }

    private void HistoryPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void JournalPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        if (JournalPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(JournalPaywallOverlay);
        // Journal, Retro, Spotlight and Completed null-check their content element before clearing
        // its Effect, while Backlog and History do not.
        if (JournalPageContent != null) JournalPageContent.Effect = null;
        ViewModel.IsJournalPaywallActive = false;
    }

    private void JournalPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void RetroPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        if (RetroPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(RetroPaywallOverlay);
        if (RetroPageContent != null) RetroPageContent.Effect = null;
        ViewModel.IsRetroPaywallActive = false;
    }

    private void RetroPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void SpotlightPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        if (SpotlightPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(SpotlightPaywallOverlay);
        if (SpotlightPageContent != null) SpotlightPageContent.Effect = null;
        ViewModel.IsSpotlightPaywallActive = false;
    }

    private void SpotlightPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void CompletedPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        if (CompletedPaywallOverlay?.Parent is Panel panel) panel.Children.Remove(CompletedPaywallOverlay);
        if (CompletedPageContent != null) CompletedPageContent.Effect = null;
        ViewModel.IsCompletedPaywallActive = false;
    }

    private void CompletedPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    /// <summary>
    /// Speedrun has only a Dismissed handler here. Its flag and content Effect are cleared through
    /// ClearOwnedPaywalls.
    /// </summary>
    private void SpeedrunPaywallOverlay_Dismissed(object? sender, EventArgs e) => DismissPaywallToPCGames();

    private void CrosshairPaywallOverlay_Dismissed(object? sender, EventArgs e)
    {
        // Unlike the other Dismissed handlers, Crosshair clears its content Effect and its paywall
        // flag before navigating away. The next ClearOwnedPaywalls pass sets the flag again from
        // ownership.
        if (CrosshairPageContent != null) CrosshairPageContent.Effect = null;
        ViewModel.IsCrosshairPaywallActive = false;
        DismissPaywallToPCGames();
    }

    private void CrosshairPaywallOverlay_PurchaseCompleted(object? sender, EvmeRen.Controls.PurchaseCompletedEventArgs e)
    {
        // The crosshair overlay is collapsed rather than removed from its parent, so it stays in
        // the visual tree.
        if (CrosshairPaywallOverlay != null) CrosshairPaywallOverlay.Visibility = Visibility.Collapsed;
        if (CrosshairPageContent != null) CrosshairPageContent.Effect = null;
        ViewModel.IsCrosshairPaywallActive = false;
    }

    private void DismissNagPaywallForFeature(string featureId)
    {
        // Any tracked nag overlay for featureId is removed first. The switch then resets page
        // state only for the six "page.*" ids it lists; any other id affects the dictionary alone.
        if (_activeNagPaywalls.TryGetValue(featureId, out var overlay))
        {
            if (overlay.Parent is Panel panel) panel.Children.Remove(overlay);
            _activeNagPaywalls.Remove(featureId);
        }
        switch (featureId)
        {
            case "page.backlog":
                BacklogMainContentGrid.Effect = null;
                ViewModel.IsBacklogPaywallActive = false;
                ViewModel.UpdateBacklogButtonStatesAsync();
                break;
            case "page.history":
                // Here History only drops its flag and Effect and does not reload its data or
                // thumbnails as HistoryPaywallOverlay_PurchaseCompleted does.
                HistoryPageViewControl.Effect = null;
                ViewModel.IsHistoryPaywallActive = false;
                break;
            case "page.journal":
                if (JournalPageContent != null) JournalPageContent.Effect = null;
                ViewModel.IsJournalPaywallActive = false;
                break;
            case "page.retro":
                if (RetroPageContent != null) RetroPageContent.Effect = null;
                ViewModel.IsRetroPaywallActive = false;
                break;
            case "page.spotlight":
                if (SpotlightPageContent != null) SpotlightPageContent.Effect = null;
                ViewModel.IsSpotlightPaywallActive = false;
                break;
            case "page.completed":
                if (CompletedPageContent != null) CompletedPageContent.Effect = null;
                ViewModel.IsCompletedPaywallActive = false;
                break;
        }
    }

    // On every entitlement snapshot, clear the page paywalls the account owns. SnapshotChanged
    // may fire off the UI thread, so the handler marshals to the Dispatcher if needed.
    internal void EnableEntitlementPaywallAutoClear()
    {
        try
        {
            // The cache is stored in _paywallAutoClearCache. Call this method once, because each
            // call adds another subscription to both SnapshotChanged and ViewAs Changed.
            _paywallAutoClearCache = App.Services.GetService<EvmeRen.Services.Server.L6DB2Cache>();
            if (_paywallAutoClearCache != null) _paywallAutoClearCache.SnapshotChanged += OnEntitlementSnapshotForPaywallClear;

            // VIEW-AS changes arrive on their own channel; re-run the gates when the role changes.
            EvmeRen.Services.Economy.ViewAsService? viewAs = App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>();
            if (viewAs != null) viewAs.Changed += OnViewAsChangedForPaywallClear;

            // An immediate pass applies the current entitlement state without waiting for the next
            // change event.
            ClearOwnedPaywalls();
        }
        catch { }
    }

    private void OnViewAsChangedForPaywallClear()
    {
        try
        {
            // On the UI thread the pass runs inline; from another thread it is queued with
            // BeginInvoke and runs later.
            if (Dispatcher.CheckAccess()) ClearOwnedPaywallsForViewAs();
            else Dispatcher.BeginInvoke(new Action(ClearOwnedPaywallsForViewAs));
        }
        catch { }
    }

    /// <summary>
    /// Runs the owned-paywall pass for a VIEW-AS change; the flag keeps that pass from
    /// opening a page tour.
    /// </summary>
    private void ClearOwnedPaywallsForViewAs()
    {
        // The flag is read inside ClearOwnedPaywalls to suppress the tour. Because the pass runs
        // synchronously on the UI thread, no other pass can see the flag set. The finally block
        // resets it even if the pass throws.
        _paywallClearFromViewAs = true;
        try { ClearOwnedPaywalls(); }
        finally { _paywallClearFromViewAs = false; }
    }

    private void OnEntitlementSnapshotForPaywallClear(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
    {
        try
        {
            // The pass reads ownership again from EntitlementsService, and marshalling matters
            // because it writes ViewModel flags and element Effects.
            if (Dispatcher.CheckAccess()) ClearOwnedPaywalls();
            else Dispatcher.BeginInvoke(new Action(ClearOwnedPaywalls));
        }
        catch { }
    }

    private void ClearOwnedPaywalls()
    {
        try
        {
            EvmeRen.Services.Economy.EntitlementsService? ent = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
            // Without EntitlementsService no flag changes; only a diagnostic line is written.
            if (ent == null) { NavDiag.Log("ClearOwnedPaywalls: EntitlementsService null"); return; }
            var snapProbe = App.Services.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Current;
            // entKeys logs -1 when the cache, its Current snapshot or its EntitlementKeys array is
            // null.
            NavDiag.Log($"ClearOwnedPaywalls: snapLoaded={ent.IsSnapshotLoaded} cr={snapProbe?.Cr} entKeys={snapProbe?.EntitlementKeys?.Length ?? -1} ownsJournal={ent.IsOwned("journal_page_unlocked")} ownsHistory={ent.IsOwned("history_page_unlocked")} ownsRetro={ent.IsOwned("retro_page_unlocked")} ownsSpotlight={ent.IsOwned("spotlight_page_unlocked")} ownsCompleted={ent.IsOwned("completed_page_unlocked")}");
            // Until a snapshot is loaded, IsOwned results are not applied, so pages keep their
            // current paywall flags.
            if (!ent.IsSnapshotLoaded) return; // no snapshot yet

            string activePage = ViewModel.ActivePage;
            // This is captured before the flags change so the tour check below can spot a
            // locked-to-unlocked change on the page the user is viewing.
            bool wasPaywallActive = IsPaywallActiveFor(activePage);

            // Each flag is the negation of ownership, so this pass can lock pages as well as
            // unlock them.
            ViewModel.IsHistoryPaywallActive = !ent.IsOwned("history_page_unlocked");
            ViewModel.IsBacklogPaywallActive = !ent.IsOwned("backlog_page_unlocked");
            ViewModel.IsJournalPaywallActive = !ent.IsOwned("journal_page_unlocked");
            ViewModel.IsRetroPaywallActive = !ent.IsOwned("retro_page_unlocked");
            ViewModel.IsSpotlightPaywallActive = !ent.IsOwned("spotlight_page_unlocked");
            ViewModel.IsCompletedPaywallActive = !ent.IsOwned("completed_page_unlocked");
            // Crosshair also unlocks for Pro accounts. For example, IsPro true with no "crosshair"
            // key gives false, which means no paywall.
            ViewModel.IsCrosshairPaywallActive = !ent.IsOwned("crosshair") && !ent.IsPro;
            ViewModel.IsSpeedrunPaywallActive = !ent.IsOwned("speedrun_page_unlocked");

            // The Effect is cleared only for unlocked pages. Locking a page here does not reapply
            // an Effect.
            if (!ViewModel.IsHistoryPaywallActive && HistoryPageViewControl != null) HistoryPageViewControl.Effect = null;
            if (!ViewModel.IsBacklogPaywallActive && BacklogMainContentGrid != null) BacklogMainContentGrid.Effect = null;
            if (!ViewModel.IsJournalPaywallActive && JournalPageContent != null) JournalPageContent.Effect = null;
            if (!ViewModel.IsRetroPaywallActive && RetroPageContent != null) RetroPageContent.Effect = null;
            if (!ViewModel.IsSpotlightPaywallActive && SpotlightPageContent != null) SpotlightPageContent.Effect = null;
            if (!ViewModel.IsCompletedPaywallActive && CompletedPageContent != null) CompletedPageContent.Effect = null;
            if (!ViewModel.IsCrosshairPaywallActive && CrosshairPageContent != null) CrosshairPageContent.Effect = null;
            if (!ViewModel.IsSpeedrunPaywallActive && SpeedrunPageContent != null) SpeedrunPageContent.Effect = null;

            // Close any nag-paywall overlays whose feature is now owned.
            if (_activeNagPaywalls.Count > 0)
            {
                // ToList takes a copy so entries can be removed from the dictionary during the
                // loop. Keys are the raw feature ids given to ShowPaywallOverlay and are checked
                // directly with IsOwned.
                foreach (var kvp in _activeNagPaywalls.ToList())
                {
                    if (ent.IsOwned(kvp.Key))
                    {
                        if (kvp.Value.Parent is Panel p) p.Children.Remove(kvp.Value);
                        _activeNagPaywalls.Remove(kvp.Key);
                    }
                }
            }

            // Centralised page-visibility pass.
            EnforceActivePageVisibility();

            // Reassert page visibility once more after layout has loaded, so the bindings read the
            // just-updated state.
            Dispatcher.BeginInvoke(new Action(EnforceActivePageVisibility), DispatcherPriority.Loaded);

            // Open the tour only when this pass just unlocked the active page, and not for a
            // VIEW-AS change.
            if (wasPaywallActive && !IsPaywallActiveFor(activePage) && !_paywallClearFromViewAs) TryShowTourForActivePage(activePage);

            // Nav lock states are refreshed last, once every flag has its final value.
            ViewModel.RefreshNavLockStates();
        }
        catch { }
    }

    // Subscribe VM.PropertyChanged once so the visibility rule is reasserted when ActivePage or
    // IsBacklogPaywallActive changes.
    internal void WirePageVisibilityEnforcement()
    {
        try
        {
            // The bool field stops the handler from being added twice. Enforcement and
            // WireDetailPanelHeal still run on every call.
            if (ViewModel != null && !_pageVisibilityEnforcementWired)
            {
                ViewModel.PropertyChanged += OnActivePageForVisibilityEnforcement;
                _pageVisibilityEnforcementWired = true;
            }
            EnforceActivePageVisibility();
            WireDetailPanelHeal();
        }
        catch { }
    }

    private void OnActivePageForVisibilityEnforcement(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any navigation re-runs the visibility rule and closes surfaces that must not outlive
        // their page.
        if (e.PropertyName == "ActivePage" || e.PropertyName == "IsBacklogPaywallActive") EnforceActivePageVisibility();
        // A Backlog paywall change only re-runs visibility, which the Backlog toolbar depends on.
        // Closing surfaces happens only when the page itself changes.
        if (e.PropertyName == "ActivePage") CloseSurfacesThatMustNotSurviveNavigation();
    }

    /// <summary>
    /// A fresh array is built on each call. Entries may be null and are skipped by callers.
    /// PCGamesMainContainer is not in this list and is handled separately.
    /// </summary>
    private System.Windows.FrameworkElement?[] AllPageContainers() => new System.Windows.FrameworkElement?[]
    {
        HomePageGrid, GamesListContainer, HistoryPageGrid, CareerProfilePageGrid, StorePageContainer,
        BacklogPageGrid, RetroPageContainer, JournalPageGrid, RankingsPageContainer, FriendsPageContainer,
        CompletedPageGrid, SpotlightPageGrid, PulsePageGrid, SpeedrunPageGrid, SocialPageContainer,
        CrosshairPageContainer, PublicProfilePageContainer, StreamPageGrid
    };

    // Toggle each page container's Visibility explicitly based on ActivePage.
    // Calls from other threads are marshalled to the Dispatcher.
    internal void EnforceActivePageVisibility()
    {
        try
        {
            // Off the UI thread the call queues itself and returns, so visibility is applied
            // later.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(EnforceActivePageVisibility)); return; }

            // ONBOARDING LOCK REDIRECT: while onboarding is locked, switch to the lock page.
            // Guarded so the redirect can't loop.
            try
            {
                // Setting ActivePage raises PropertyChanged, which (once
                // WirePageVisibilityEnforcement has run) calls this method again.
                // _lockRedirectInFlight stops that nested call from redirecting a second time, and
                // the nested call goes on to apply visibility for the lock page.
                var lockSvc = App.Services.GetService<EvmeRen.Services.Core.OnboardingLockService>();
                if (lockSvc != null && lockSvc.IsLocked && ViewModel != null &&
                    ViewModel.ActivePage != OnboardingLockPageKey && !_lockRedirectInFlight)
                {
                    _lockRedirectInFlight = true;
                    try { ViewModel.ActivePage = OnboardingLockPageKey; }
                    finally { _lockRedirectInFlight = false; }
                }
            }
            catch { }

            // Containers are compared to this result by reference, so if it is null every listed
            // container collapses.
            var activeContainer = GetActivePageContainer();

            foreach (var c in AllPageContainers())
            {
                if (c == null) continue;
                var desired = ReferenceEquals(c, activeContainer) ? Visibility.Visible : Visibility.Collapsed;
                // Visibility is written only when it differs, which avoids repeated property sets
                // on each pass.
                if (c.Visibility != desired) c.Visibility = desired;
            }

            if (PCGamesMainContainer != null)
            {
                // The PC games container follows only the "PCGAMES" key, separately from
                // GetActivePageContainer.
                var desired = ViewModel?.ActivePage == "PCGAMES" ? Visibility.Visible : Visibility.Collapsed;
                if (PCGamesMainContainer.Visibility != desired) PCGamesMainContainer.Visibility = desired;
            }
            if (BacklogTopToolbar != null)
            {
                // The Backlog toolbar stays hidden while its paywall is active, even on the
                // Backlog page.
                var desired = ViewModel?.ActivePage == "Backlog" && ViewModel?.IsBacklogPaywallActive != true ? Visibility.Visible : Visibility.Collapsed;
                if (BacklogTopToolbar.Visibility != desired) BacklogTopToolbar.Visibility = desired;
            }

            // Re-set the page paywall Visibility bindings so they resolve with
            // BoolToVisibilityConverter applied.
            ReassertPagePaywallVisibilityBindings();
        }
        catch { }
    }

    // Leaving a page exits backlog bulk mode and closes any open nag paywalls.
    private void CloseSurfacesThatMustNotSurviveNavigation()
    {
        try
        {
            // Bulk mode is exited only when the new page is not Backlog.
            if (ViewModel != null && ViewModel.ActivePage != "Backlog" && ViewModel.IsBacklogBulkMode) ExitBulkMode();
        }
        catch { }
        try
        {
            // Every nag overlay is removed on any ActivePage change, whatever its feature, and the
            // dictionary is cleared. Null entries are tolerated.
            if (_activeNagPaywalls.Count > 0)
            {
                foreach (var kvp in _activeNagPaywalls.ToList())
                {
                    if (kvp.Value?.Parent is Panel p) p.Children.Remove(kvp.Value);
                }
                _activeNagPaywalls.Clear();
            }
        }
        catch { }
    }

    internal void ReassertPagePaywallVisibilityBindings()
    {
        try
        {
            // Without the converter resource nothing is rebound and the peek elements keep their
            // existing Visibility.
            var converter = TryFindResource("BoolToVisibilityConverter") as IValueConverter;
            if (converter == null) return;

            var peeks = new (System.Windows.FrameworkElement? Element, string Name)[]
            {
                (JournalPaywallOverlayPeek, "Journal"),
                (HistoryPaywallOverlayPeek, "History"),
                (BacklogPaywallOverlayPeek, "Backlog"),
                (RetroPaywallOverlayPeek, "Retro"),
                (CompletedPaywallOverlayPeek, "Completed"),
                (SpotlightPaywallOverlayPeek, "Spotlight"),
                (SpeedrunPaywallOverlayPeek, "Speedrun")
            };

            foreach (var (element, name) in peeks)
            {
                if (element == null) continue;
                // The path is built from the name, so "Retro" gives
                // "ViewModel.IsRetroPaywallActive". The binding finds the nearest ancestor Window
                // and replaces any existing binding or local value on Visibility. Crosshair is not
                // in this list.
                var binding = new System.Windows.Data.Binding("ViewModel.Is" + name + "PaywallActive")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(System.Windows.Window), 1),
                    Converter = converter
                };
                element.SetBinding(UIElement.VisibilityProperty, binding);
            }
        }
        catch { }
    }

    private void PcGamesRandomButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (GamesListControl == null) return;
            int count = GamesListControl.Items.Count;
            if (count <= 0) return;
            // Next(count) returns an index from 0 to count - 1, and a new Random is created on
            // each click.
            int index = new Random().Next(count);
            // Items follows the control's current view, so the pick comes from what the list
            // presently holds.
            object pick = GamesListControl.Items[index];
            if (pick == null) return;
            GamesListControl.SelectedItem = pick;
            GamesListControl.ScrollIntoView(pick);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("PcGamesRandomButton_Click (suppressed): " + ex.Message);
        }
    }

    private void PcGamesJumpTopButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (GamesListControl == null || GamesListControl.Items.Count == 0) return;
            // Scrolling to the first item returns the list to its top without changing the
            // selection.
            GamesListControl.ScrollIntoView(GamesListControl.Items[0]);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("PcGamesJumpTopButton_Click (suppressed): " + ex.Message);
        }
    }

    private void PcGamesCopyListButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (GamesListControl == null || GamesListControl.Items.Count == 0) return;
            var sb = new StringBuilder();
            int copied = 0;
            foreach (var item in GamesListControl.Items)
            {
                // Only GameData items with non-blank names are copied, one per line. For example,
                // three items with one blank name copy two lines and the toast reports 2.
                if (item is EvmeRen.Models.GameData game && !string.IsNullOrWhiteSpace(game.Name))
                {
                    sb.AppendLine(game.Name);
                    copied++;
                }
            }
            // If nothing qualified, the clipboard is left untouched and no toast is shown.
            if (copied == 0) return;
            // A clipboard failure is caught below and only logged as a breadcrumb.
            Clipboard.SetText(sb.ToString());
            ShowPcGamesBarToast(string.Format(Tr("Copied {0} game names to the clipboard."), copied));
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("PcGamesCopyListButton_Click (suppressed): " + ex.Message);
        }
    }

    internal void UpdatePcGamesGroupButtonState()
    {
        try
        {
            if (PcGamesGroupByTitleButton == null) return;
            string tag = ViewModel?.GroupLibraryByTitle == true ? "active" : string.Empty;
            // The ordinal comparison writes Tag only on change. A null Tag does not equal the
            // empty string, so the first call with grouping off still sets Tag to empty.
            if (!string.Equals(PcGamesGroupByTitleButton.Tag as string, tag, StringComparison.Ordinal)) PcGamesGroupByTitleButton.Tag = tag;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("UpdatePcGamesGroupButtonState (suppressed): " + ex.Message);
        }
    }
}
