/*
 * Handles the career profile page's user actions and the wiring behind its library stats. Each
 * command handler resolves a service from App.Services, awaits it, and reports the outcome by
 * setting a status string (EditStatus, ClaimStatus, PlatformStatus or EmblemPickerStatus) or by
 * showing a DarkMessageBox. Work that touches bound state is marshalled onto the _ui dispatcher,
 * either through CheckAccess/Invoke or by raising OnChanged inside an Invoke block. Playtime
 * changes come back through SubscribePlaytimeUpdates, and both it and
 * EnsureTrackedPlaytimeThenRefreshStatsAsync end in RefreshGameLibraryStats. The platform link and
 * unlink flows reload the platform cards after each server change, and many failures become
 * localized messages instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using Microsoft.Win32;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    // ---- game library stats ----

    private static DateTime? ResolveLastPlayedUtc(GameData game)
    {
        // Uses the tracked playtime record first and parses the library's LastPlaySessionDate
        // string only when there is no service, no id or no non-default record timestamp, or when
        // the lookup throws. Returns null for a null game or when neither source gives a
        // non-default date.
        if (game is null)
            return null;

        try
        {
            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime is not null)
            {
                // Records are keyed by the internal id computed from the game, not by the game
                // object, and an empty id skips the lookup.
                var internalId = InternalIdHelper.ComputeInternalId(game);
                if (!string.IsNullOrEmpty(internalId))
                {
                    var record = playtime.GetRecord(internalId);
                    // A default timestamp means the record was never stamped, so the method falls
                    // through to the library date instead of returning it.
                    if (record is not null && record.LastPlayedUtc != default)
                        return record.LastPlayedUtc;
                }
            }
        }
        catch
        {
            // fall back to the library's last session date
        }

        // TryParse with no provider uses the current culture. A string that fails to parse, or
        // that parses to the default value, ends in null.
        if (DateTime.TryParse(game.LastPlaySessionDate, out var parsed) && parsed != default)
        {
            // A value whose Kind is not Utc is treated as local time and converted. For example,
            // an unspecified 20:00 on a machine at UTC+2 becomes 18:00 UTC.
            return parsed.Kind == DateTimeKind.Utc
                ? parsed
                : DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Hooks the playtime service's PlaytimeUpdated event so the library stats are recomputed
    /// whenever tracked time changes. The service and the handler are kept in fields, which keeps
    /// the exact delegate instance available for a later -= on the same service.
    /// </summary>
    private void SubscribePlaytimeUpdates()
    {
        try
        {
            _playtimeServiceForStats = App.Services?.GetService<GamePlaytimeService>();
            if (_playtimeServiceForStats is null) return;

            _playtimeUpdatedHandler = (_, __) =>
            {
                try
                {
                    // The event can be raised on any thread, so the refresh is forced onto the
                    // dispatcher. Invoke blocks the raising thread until the refresh has finished.
                    _ui.Invoke(new Action(RefreshGameLibraryStats));
                }
                catch
                {
                }
            };
            _playtimeServiceForStats.PlaytimeUpdated += _playtimeUpdatedHandler;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads the persisted playtime before refreshing so RefreshGameLibraryStats can read the
    /// loaded records. If the load fails or the service is missing, the error is ignored and the
    /// refresh still runs.
    /// </summary>
    private async Task EnsureTrackedPlaytimeThenRefreshStatsAsync()
    {
        try
        {
            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime is not null)
                await playtime.LoadAsync();
        }
        catch
        {
        }

        // The refresh is marshalled explicitly because the continuation after the await is not
        // guaranteed to be on the UI thread.
        _ui.Invoke(new Action(RefreshGameLibraryStats));
    }

    /// <summary>
    /// Tells the bindings to reread all twelve library-stats properties in one pass, so each value
    /// derived from a single recomputation updates together.
    /// </summary>
    private void NotifyLibraryStatsChanged()
    {
        OnChanged("TopPlayed");
        OnChanged(nameof(TopGameName));
        OnChanged(nameof(TopGameCoverPath));
        OnChanged(nameof(TopGamePlaytime));
        OnChanged(nameof(TopGameCompletionText));
        OnChanged(nameof(TopGameLastPlayed));
        OnChanged(nameof(PlaytimeByPlatform));
        OnChanged(nameof(PlaytimeByGenre));
        OnChanged(nameof(PlaytimeByPlatformSummary));
        OnChanged(nameof(TotalPlaytimeHours));
        OnChanged(nameof(ClosestTo100));
        OnChanged(nameof(PlatinumGames));
    }

    // ---- emblem picker ----

    public bool HasEquippedEmblem => !string.IsNullOrWhiteSpace(EquippedEmblemKey);

    /// <summary>
    /// This is computed from EquippedEmblemKey on every read, as is HasEquippedEmblem. Bindings see
    /// a new value only when a change notification for this name is raised.
    /// </summary>
    public int EquippedEmblemTier => PrestigeEmblemVisual.TierFromKey(EquippedEmblemKey);

    /// <summary>
    /// The setter is private and ignores unchanged values, so the notification fires only on a real
    /// open or close transition.
    /// </summary>
    public bool IsEmblemPickerOpen
    {
        get => _isEmblemPickerOpen;
        private set
        {
            if (_isEmblemPickerOpen == value) return;
            _isEmblemPickerOpen = value;
            OnChanged(nameof(IsEmblemPickerOpen));
        }
    }

    /// <summary>
    /// Setting the status also notifies HasEmblemPickerStatus, which reads the same backing field.
    /// Without that second notification it would keep its old value.
    /// </summary>
    public string EmblemPickerStatus
    {
        get => _emblemPickerStatus;
        private set
        {
            if (_emblemPickerStatus == value) return;
            _emblemPickerStatus = value;
            OnChanged(nameof(EmblemPickerStatus));
            OnChanged(nameof(HasEmblemPickerStatus));
        }
    }

    public bool HasEmblemPickerStatus => !string.IsNullOrEmpty(_emblemPickerStatus);

    /// <summary>
    /// Both events are raised right after IsEmblemPickerOpen changes, so handlers already see the
    /// new flag.
    /// </summary>
    public event Action EmblemPickerRequested;
    public event Action EmblemPickerClosed;

    /// <summary>
    /// The open command can run only while an emblem is equipped. The async handlers are started
    /// and their tasks discarded, so the commands never observe exceptions from them.
    /// EquipEmblemCommand passes null for any parameter that isn't an EmblemPickerItem, and
    /// EquipEmblemAsync then returns without doing anything.
    /// </summary>
    private void InitEmblem()
    {
        OpenEmblemPickerCommand = new RelayCommand(
            _ => _ = OpenEmblemPickerAsync(),
            _ => HasEquippedEmblem);
        CloseEmblemPickerCommand = new RelayCommand(_ => CloseEmblemPicker());
        EquipEmblemCommand = new RelayCommand(p => _ = EquipEmblemAsync(p as EmblemPickerItem));
    }

    /// <summary>
    /// The picker opens before loading starts, so the "Loading your emblems…" status can show while
    /// the list is fetched.
    /// </summary>
    private async Task OpenEmblemPickerAsync()
    {
        IsEmblemPickerOpen = true;
        EmblemPickerRequested?.Invoke();
        await LoadEmblemsAsync();
    }

    private void CloseEmblemPicker()
    {
        IsEmblemPickerOpen = false;
        EmblemPickerClosed?.Invoke();
    }

    /// <summary>
    /// Sets a loading status, fetches the emblem list and hands it to AssignOwnedEmblemsIfChanged
    /// on the UI thread. CheckAccess avoids a dispatcher hop when the continuation already runs
    /// there. A missing service and a thrown error each leave their own localized status.
    /// </summary>
    private async Task LoadEmblemsAsync()
    {
        EmblemPickerStatus = L("Loading your emblems…");

        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Profile.EmblemService>();
            if (svc is null)
            {
                EmblemPickerStatus = L("Emblems are unavailable right now.");
                return;
            }

            var result = await svc.GetEmblemsAsync();
            if (_ui.CheckAccess())
                AssignOwnedEmblemsIfChanged(result);
            else
                _ui.Invoke(() => AssignOwnedEmblemsIfChanged(result));
        }
        catch
        {
            EmblemPickerStatus = L("We couldn't load your emblems. Please try again.");
        }
    }

    /// <summary>
    /// Picking the emblem that is already equipped just closes the picker, with no server call.
    /// Otherwise the server equip must return Ok before any local state changes, so a rejected
    /// equip keeps the previous emblem and puts a friendly error in the status.
    /// </summary>
    private async Task EquipEmblemAsync(EmblemPickerItem item)
    {
        if (item is null)
            return;

        if (item.IsEquipped)
        {
            CloseEmblemPicker();
            return;
        }

        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Profile.EmblemService>();
            if (svc is null)
            {
                EmblemPickerStatus = L("Emblems are unavailable right now.");
                return;
            }

            var result = await svc.EquipAsync(item.Key);
            if (!result.Ok)
            {
                EmblemPickerStatus = FriendlyEmblemError(result.Error);
                return;
            }

            if (_ui.CheckAccess())
                ApplyEquippedEmblemFromPicker(item);
            else
                _ui.Invoke(() => ApplyEquippedEmblemFromPicker(item));
        }
        catch
        {
            EmblemPickerStatus = L("We couldn't equip that emblem. Please try again.");
        }
    }

    /// <summary>
    /// Computes the Year in Review totals for YirYear from a copy of the library list. With no main
    /// window or no game list, the values reset to zero and a dash. If generation throws, whatever
    /// values were already assigned stay as they are.
    /// </summary>
    private async Task RefreshYirAsync()
    {
        try
        {
            var mw = Application.Current?.MainWindow as MainWindow;
            // Copy on the UI thread: the generator awaits (yield) and would
            // otherwise enumerate the live ObservableCollection mid-removal
            // ("Source array was not long enough" during async syncs).
            var games = mw?.ViewModel?.Games is null
                ? null
                : new List<GameData>(mw.ViewModel.LibraryGames);

            if (games is null)
            {
                YirTotalHours = 0;
                YirGamesCompleted = 0;
                _yirTopGenreRaw = null;
                YirBusiestMonth = "—";
            }
            else
            {
                var svc = new YearInReviewService();
                var data = await svc.GenerateReviewAsync(games, YirYear);
                YirTotalHours = data.TotalHoursPlayed;
                YirGamesCompleted = data.GamesCompleted;
                _yirTopGenreRaw = data.TopGenre;
                // An empty busiest month shows as a dash, the same placeholder used when there is
                // no library.
                YirBusiestMonth = string.IsNullOrEmpty(data.BusiestMonth) ? "—" : data.BusiestMonth;
            }
        }
        catch
        {
            // best-effort -- keep defaults
        }

        // These notifications sit outside the try, so the bindings reread the values after a
        // success, after the reset and after a swallowed failure.
        _ui.Invoke(() =>
        {
            OnChanged(nameof(YirYear));
            OnChanged(nameof(YirTotalHours));
            OnChanged(nameof(YirGamesCompleted));
            OnChanged(nameof(YirTopGenre));
            OnChanged(nameof(YirBusiestMonth));
        });
    }

    /// <summary>
    /// Copies PublicId, or an empty string when it is null. Clipboard.SetText can throw when
    /// another process holds the clipboard, and that case becomes a status message.
    /// </summary>
    private void CopyPublicIdToClipboard()
    {
        try
        {
            System.Windows.Clipboard.SetText(PublicId ?? "");
            EditStatus = L("Public ID copied to clipboard.");
            OnChanged(nameof(EditStatus));
        }
        catch
        {
            EditStatus = L("Clipboard unavailable.");
            OnChanged(nameof(EditStatus));
        }
    }

    /// <summary>
    /// Validates locally, then saves through ProfileSelfEditClient. On success the values returned
    /// by the server replace what was typed: a blank returned display name, or a null bio or
    /// country, falls back to the matching edit field. For example, a null Bio in the result keeps
    /// EditBio. The derived HasBio, HasCountry and CountryFlagUrl are notified alongside their
    /// sources.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        try
        {
            // Only the display name is required here; an empty bio or country code is sent as is.
            if (string.IsNullOrWhiteSpace(EditDisplayName))
            {
                EditStatus = L("Display name can't be empty.");
                OnChanged(nameof(EditStatus));
                return;
            }

            var client = App.Services?.GetService<ProfileSelfEditClient>();
            if (client is null)
            {
                EditStatus = L("Profile client unavailable.");
                OnChanged(nameof(EditStatus));
                return;
            }

            var result = await client.SaveAsync(EditDisplayName, EditBio, EditCountryCode);
            // A failed save with no error text shows "unknown" in the message.
            EditStatus = result.Ok ? L("Saved.") : string.Format(L("Save failed: {0}"), result.Error ?? "unknown");
            OnChanged(nameof(EditStatus));
            if (result.Ok)
            {
                DisplayName = !string.IsNullOrWhiteSpace(result.DisplayName) ? result.DisplayName : EditDisplayName;
                Bio = result.Bio ?? EditBio;
                CountryCode = result.CountryCode ?? EditCountryCode;
                OnChanged(nameof(DisplayName));
                OnChanged(nameof(Bio));
                OnChanged(nameof(HasBio));
                OnChanged(nameof(CountryCode));
                OnChanged(nameof(HasCountry));
                OnChanged(nameof(CountryFlagUrl));
                NotifyProfileEditChanged();
            }
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Save error: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    /// <summary>
    /// Opens the dialog modally over the main window; any failure to create or show it is ignored.
    /// </summary>
    private void OpenChangePasswordDialog()
    {
        try
        {
            var owner = Application.Current?.MainWindow;
            var dialog = new EvmeRen.Views.Dialogs.ChangePasswordDialog { Owner = owner };
            dialog.ShowDialog();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Success is reported whenever RevokeAllAsync completes without throwing, because its return
    /// value is not inspected. Thrown errors become a friendly status message.
    /// </summary>
    private async Task RevokeAllSessionsAsync()
    {
        try
        {
            var client = App.Services?.GetService<SessionsClient>();
            if (client is null)
            {
                EditStatus = L("Sign-out service unavailable.");
                OnChanged(nameof(EditStatus));
                return;
            }

            await client.RevokeAllAsync();
            EditStatus = L("Logged out of all other sessions.");
            OnChanged(nameof(EditStatus));
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Log out everywhere failed: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    /// <summary>
    /// The command parameter must be a non-empty string key. On success the catalog reloads before
    /// the status is set, so the claimed state and the reward text appear together. Awarded false
    /// means the call succeeded but gave no reward, which is shown as already claimed.
    /// </summary>
    private async Task ClaimAchievementAsync(object p)
    {
        if (p is not string key || string.IsNullOrEmpty(key))
            return;

        try
        {
            var claimSvc = App.Services?.GetService<AchievementClaimService>();

            if (claimSvc is null)
            {
                ClaimStatus = L("Claim unavailable (service not ready).");
                return;
            }

            var result = await claimSvc.ClaimAsync(key);
            if (result.Ok)
            {
                await LoadAchievementCatalogAsync();
                // For example, DeltaCr 50, DeltaGs 10 and DeltaXp 200 give "Claimed! +50 CR · +10
                // GS · +200 XP".
                ClaimStatus = result.Awarded
                    ? string.Format(
                        L("Claimed! +{0} CR · +{1} GS · +{2} XP"),
                        result.DeltaCr,
                        result.DeltaGs,
                        result.DeltaXp)
                    : L("Already claimed.");
            }
            else
                ClaimStatus = result.Error != null
                    ? L(result.Error)
                    : L("Couldn't claim right now — please try again.");
        }
        catch (Exception ex)
        {
            ClaimStatus = string.Format(L("Claim error: {0}"), FriendlyError.For(ex));
        }
    }

    private async Task LinkPlatformAsync(object p)
    {
        if (p is not string rawKey || string.IsNullOrEmpty(rawKey)) return;
        // The key is trimmed and lowercased so that a parameter differing only in case or
        // surrounding spaces still matches the literal keys below.
        string key = rawKey.Trim().ToLowerInvariant();

        // The retroachievements key takes its own path. MainWindow's flow returns a bool that
        // separates linked from cancelled, and the cards reload in both cases before the status is
        // set.
        if (string.Equals(key, "retroachievements", StringComparison.OrdinalIgnoreCase))
        {
            if (Application.Current?.MainWindow is not MainWindow mwRa)
            {
                PlatformStatus = L("Unable to link right now — main window unavailable.");
                return;
            }

            try
            {
                // RetroAchievements connection is an API key + username (not a
                // browser OAuth like other platforms) — the popup is the PRIMARY
                // connect surface here, not a fallback.
                var linkedRa = await mwRa.LinkRetroAchievementsFromCareerAsync();
                await LoadPlatformsAsync();
                PlatformStatus = linkedRa
                    ? string.Format(L("{0} linked."), "RetroAchievements")
                    : string.Format(L("{0} link cancelled."), "RetroAchievements");
            }
            catch (Exception ex)
            {
                PlatformStatus = string.Format(L("{0} link failed: {1}"), "RetroAchievements", FriendlyError.For(ex));
            }

            return;
        }

        // Platforms without a platform-linking OAuth flow wired in EvmeRen
        // yet (coming-soon ids) — route to Notify, do not open any picker.
        if (key is not ("steam" or "gog" or "epic" or "xbox" or "ea" or "itch" or "valdemex" or "discord" or "battlenet" or "riot" or "psn"))
        {
            PlatformStatus = L("That platform is coming soon — use Notify me.");
            return;
        }

        // The display name comes from the matching card and falls back to the raw key when no card
        // has that key.
        var display = Platforms.FirstOrDefault(x => x.Key == key)?.DisplayName ?? key;

        // Enforce per-platform account limit before opening OAuth.
        if (IsInScopeMultiAccountPlatform(key))
        {
            // Applies only to platforms accepted by IsInScopeMultiAccountPlatform. A card holding
            // 5 accounts shows the limit dialog and status without starting the link flow, while a
            // card holding 4, or no card at all (count 0), goes on.
            var currentAccounts = Platforms.FirstOrDefault(x => x.Key == key)?.Accounts?.Count ?? 0;
            if (currentAccounts >= 5)
            {
                DarkMessageBox.Show(
                    L("You can link up to 5 accounts per platform."),
                    string.Format(L("{0} account limit"), display),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                PlatformStatus = L("You can link up to 5 accounts per platform.");
                return;
            }
        }

        if (Application.Current?.MainWindow is not MainWindow mw)
        {
            PlatformStatus = L("Unable to link right now — main window unavailable.");
            return;
        }

        try
        {
            // A card already in the Linked state means this link adds another account instead of
            // starting the first one.
            var addAnother = Platforms.FirstOrDefault(x => x.Key == key)?.State == PlatformCardState.Linked;
            var linked = await mw.LinkPlatformFromCareerAsync(key, addAnother: addAnother);
            if (!linked)
            {
                PlatformStatus = string.Format(L("{0} link cancelled."), display);
                return;
            }

            // Cards reload right after linking and again after the library import, so the new
            // account shows before and after its games arrive. The discord key skips the import.
            await LoadPlatformsAsync();
            if (key != "discord")
            {
                await mw.ImportPlatformLibraryFromCareerAsync(key);
                await LoadPlatformsAsync();
            }

            PlatformStatus = string.Format(L("{0} linked."), display);
        }
        catch (Exception ex)
        {
            PlatformStatus = string.Format(L("{0} link failed: {1}"), display, FriendlyError.For(ex));
        }
    }

    /// <summary>
    /// Accepts either an account row, which may remove a single account, or a bare platform key,
    /// which unlinks the whole platform. Any other parameter, or an empty key, returns without
    /// doing anything.
    /// </summary>
    private async Task UnlinkPlatformAsync(object p)
    {
        string key;
        string? providerUserId = null;
        string? accountLabel = null;

        if (p is PlatformAccountRow row)
        {
            key = row.PlatformKey;
            providerUserId = row.ProviderUserId;
            accountLabel = row.ProviderUsername;
        }
        else if (p is string pk && !string.IsNullOrEmpty(pk))
        {
            key = pk;
        }
        else
            return;

        if (string.IsNullOrEmpty(key)) return;

        // The retroachievements key always gets its own confirmation, even for a row parameter.
        // Local sign-out runs first, and the nested server unlink is attempted afterwards with its
        // failures ignored.
        if (string.Equals(key, "retroachievements", StringComparison.OrdinalIgnoreCase))
        {
            var confirmRa = DarkMessageBox.Show(
                L("Are you sure you want to disconnect RetroAchievements? You'll need your username and API key to reconnect."),
                L("Disconnect RetroAchievements?"),
                MessageBoxButton.YesNo,
                MessageBoxImage.None);
            if (confirmRa != MessageBoxResult.Yes) return;

            try
            {
                EvmeRen.Services.Retro.IRetroAchievementsService? raService = App.Services?.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
                raService?.SignOut();

                // Best-effort clear the server-side link so the shared link
                // state doesn't show a stale indicator (default platform_accounts
                // path). Local sign-out is the primary action and has already
                // succeeded above even if this call no-ops (no rows) or fails.
                try
                {
                    var lc = App.Services?.GetService<PlatformLinkClient>();
                    if (lc is not null) await lc.UnlinkAsync("retroachievements");
                }
                catch { /* suppressed — shared-link cleanup is cosmetic */ }

                await LoadPlatformsAsync();
                PlatformStatus = L("RetroAchievements disconnected.");
            }
            catch (Exception ex)
            {
                PlatformStatus = string.Format(L("Couldn't unlink {0}: {1}"), "RetroAchievements", FriendlyError.For(ex));
            }

            return;
        }

        var display = Platforms.FirstOrDefault(x => x.Key == key)?.DisplayName ?? key;
        var mw = Application.Current?.MainWindow as MainWindow;
        // The local account count comes from AuthViewModel, not from the card. It is zero when the
        // main window or its auth view model is missing.
        var linkedCount = mw?.AuthViewModel?.GetAccounts(key).Count ?? 0;
        var hasRealId = !string.IsNullOrWhiteSpace(providerUserId)
                        && !string.Equals(providerUserId, "primary", StringComparison.OrdinalIgnoreCase);
        // Removing a single account needs a real provider id and at least two linked accounts. For
        // example, id "abc" with 2 accounts removes only that account, while the same id with 1
        // account, or id "primary" with 3 accounts, unlinks the whole platform.
        var perAccount = hasRealId && linkedCount > 1;

        // The row's username labels the prompt; without one, the platform display name is used.
        var label = string.IsNullOrWhiteSpace(accountLabel) ? display : accountLabel;
        var confirm = DarkMessageBox.Show(
            perAccount
                ? string.Format(L("Remove the {0} account for {1}? This also removes that account's imported games. Your other {0} accounts stay linked."), display, label)
                : string.Format(L("Are you sure you want to unlink your {0} account? You'll need to sign in again to re-link it."), display),
            perAccount ? string.Format(L("Remove {0} account?"), display) : string.Format(L("Unlink {0}?"), display),
            MessageBoxButton.YesNo,
            MessageBoxImage.None);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            var client = App.Services?.GetService<PlatformLinkClient>();
            if (client is null)
            {
                PlatformStatus = L("Unable to unlink right now — please try again.");
                return;
            }

            if (perAccount)
            {
                // The local cleanup below runs whatever the server returns; ok only chooses
                // between the success and retry messages.
                var ok = await client.UnlinkAsync(key, providerUserId);
                // Drop the removed account's tokens/local sign-in state ONLY — the other
                // linked accounts on this platform stay fully connected.
                mw?.AuthViewModel?.RemoveAccount(key, providerUserId!);
                EvmeRen.Services.Platform.PlatformCredentialStore.Remove(key, providerUserId);
                // The count of removed games decides the wording. For example, 12 gives "...and
                // its 12 games.", while 0 drops the games clause.
                var removedGames = mw?.RemoveGamesForAccount(key, providerUserId!) ?? 0;
                await LoadPlatformsAsync();
                PlatformStatus = ok
                    ? (removedGames > 0
                        ? string.Format(L("Removed the {0} account for {1} and its {2} games."), display, label, removedGames)
                        : string.Format(L("Removed the {0} account for {1}."), display, label))
                    : string.Format(L("Couldn't remove that {0} account — please try again."), display);
            }
            else
            {
                // A whole-platform unlink clears the local sign-in through MainWindow instead of
                // removing accounts one by one.
                var ok = await client.UnlinkAsync(key);
                mw?.ClearPlatformLocalSignInFromCareer(key);
                await LoadPlatformsAsync();
                PlatformStatus = ok
                    ? string.Format(L("{0} unlinked."), display)
                    : string.Format(L("Couldn't unlink {0} — please try again."), display);
            }
        }
        catch (Exception ex)
        {
            PlatformStatus = string.Format(L("Couldn't unlink {0}: {1}"), display, FriendlyError.For(ex));
        }
    }

    /// <summary>
    /// Starts saving the interest without awaiting it, then tells the user right away that they
    /// will be emailed. The save sets PlatformStatus later, when it completes. The dialog uses the
    /// display name of the card matched ignoring case, or a generic phrase when no card matches.
    /// </summary>
    private void NotifyPlatform(object p)
    {
        if (p is not string key || string.IsNullOrEmpty(key)) return;

        _ = PersistPlatformInterestAsync(key);

        var platformDisplay = Platforms.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.DisplayName
            ?? L("this platform");
        var notifyBody = string.Format(L("We'll email you as soon as {0} is available on EvmeRen."), platformDisplay);
        DarkMessageBox.Show(
            notifyBody,
            L("Notify me"),
            MessageBoxButton.OK,
            MessageBoxImage.Information,
            Application.Current?.MainWindow);
    }

    /// <summary>
    /// Keeps a list of platform keys, checked ignoring case, in a settings-folder file read and
    /// written through SecureFileService. The file is rewritten only when the key is new, so
    /// repeated requests leave it unchanged and report "already on the list". Errors are logged as
    /// a breadcrumb and otherwise suppressed, leaving PlatformStatus as it was.
    /// </summary>
    private async Task PersistPlatformInterestAsync(string key)
    {
        try
        {
            var secure = App.Services?.GetService<SecureFileService>();

            if (secure is null) return;

            var path = Path.Combine(SettingsService.GetDataFolderPath(), "PI5NK.sysdat");
            // A null read result, such as a missing file, starts an empty list.
            var existing = await secure.ReadSecure<List<string>>(path) ?? [];
            var already = existing.Contains(key, StringComparer.OrdinalIgnoreCase);

            if (!already)
            {
                existing.Add(key);
                await secure.WriteSecure(path, existing);
            }

            PlatformStatus = already
                ? string.Format(L("You're already on the list for {0} support."), key)
                : string.Format(L("Saved your interest in {0}."), key);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("PersistPlatformInterest (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Exports only the currently filtered activity entries to a CSV file chosen by the user. The
    /// suggested file name carries the UTC time as yyyyMMdd-HHmm. Cancelling the dialog exits
    /// without setting any status.
    /// </summary>
    private void ExportActivityCsv()
    {
        try
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"EvmeRen_{LocalizedFileName.Part("Activity", "EvmeRen")}_{DateTime.UtcNow:yyyyMMdd-HHmm}.csv",
                Filter = LocalizationManager.Tr("CSV Files") + " (*.csv)|*.csv",
                AddExtension = true,
            };

            if (dlg.ShowDialog() != true) return;

            // The headers are localized. Amounts use the invariant culture so the decimal
            // separator does not change with the user's locale.
            string[] headers = [L("Timestamp (UTC)"), L("Type"), L("Amount"), L("Activity")];
            var rows = FilteredActivityEntries.Select(e => new[]
            {
                e.CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                e.TypeLabel,
                e.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                e.Description,
            });
            CsvExporter.WriteRows(dlg.FileName, headers, rows);
            EditStatus = L("Activity exported to CSV.");
            OnChanged(nameof(EditStatus));
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("CSV export failed: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    /// <summary>
    /// Checks the year_in_review feature flag first. When no FeatureGate is configured, the dialog
    /// opens without the check.
    /// </summary>
    private void OpenYearInReviewDialog()
    {
        try
        {
            if (App.FeatureGate is not null && !App.FeatureGate.IsEnabled("feature.year_in_review"))
            {
                DarkMessageBox.Show(L("Year in Review is currently unavailable."), L("Unavailable"), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            var dialog = new YearInReviewDialog { Owner = owner };
            dialog.ShowDialog();
        }
        catch (Exception ex) { EditStatus = "YIR dialog error: " + FriendlyError.For(ex); OnChanged(nameof(EditStatus)); }
    }

    /// <summary>
    /// Asks for confirmation unless AccountPreferences.SkipSignOutConfirmation is set, then calls
    /// AccountSignOutService.SignOutAndRelaunch. A false result means the relaunch didn't happen,
    /// so the user is told to restart by hand.
    /// </summary>
    private void SignOut()
    {
        // Surface a friendly confirmation before signing out (unless the
        // user has opted out of the prompt).
        if (!EvmeRen.Helpers.AccountPreferences.SkipSignOutConfirmation)
        {
            var confirm = DarkMessageBox.Show(
                L("Sign out of EvmeRen on this device? The app will restart and return to the sign-in screen."),
                L("Sign out"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                Application.Current?.MainWindow);
            if (confirm != MessageBoxResult.Yes)
                return;
        }

        if (!AccountSignOutService.SignOutAndRelaunch())
        {
            EditStatus = L("Sign-out could not restart the app. Please close and reopen EvmeRen to finish signing out.");
            OnChanged(nameof(EditStatus));
        }
    }

    /// <summary>
    /// After confirmation, asks the server to prestige. A success shows a toast on the main content
    /// grid, titled with the prestige number from the result; when the grid is missing, the success
    /// passes silently. A failure shows a message chosen from the error code.
    /// </summary>
    private async Task DoPrestigeAsync()
    {
        var confirm = DarkMessageBox.Show(
            L("Prestige now? Your visible rank resets to level 1 and you earn your next Prestige badge. Your lifetime XP, CR, GameScore, and achievements are all untouched."),
            L("Prestige"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            Application.Current?.MainWindow);
        if (confirm != MessageBoxResult.Yes)
            return;

        var client = App.Services?.GetService<ServerEconomyClient>();
        if (client is null)
        {
            DarkMessageBox.Show(
                L("Prestige is unavailable right now — please try again."),
                L("Prestige"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                Application.Current?.MainWindow);
            return;
        }

        var result = await client.PrestigeAsync();
        if (result.Ok)
        {
            var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (mw?.MainContentGrid is not null)
            {
                AchievementToast.ShowPrestigeToast(
                    mw.MainContentGrid,
                    string.Format(L("Prestige {0}"), result.Prestige),
                    L("You prestiged! Your rank reset to 1 and a new Prestige badge is yours."), 0, 0);
            }

            return;
        }

        // For example, "not_eligible" gives the level 55 message, while "not_signed_in" and
        // "unauthorized" share the sign-in message. Any other value, including null, gives the
        // generic retry text.
        var msg = result.Error switch
        {
            "not_eligible" => L("You need to reach level 55 before you can prestige."),
            "prestige_max"  => L("You've reached Prestige Master — the highest prestige."),
            "not_signed_in"
            or "unauthorized" => L("Please sign in to prestige."),
            _              => L("Couldn't prestige right now — please try again."),
        };

        DarkMessageBox.Show(msg, L("Prestige"), MessageBoxButton.OK, MessageBoxImage.Information, Application.Current?.MainWindow);
    }

    /// <summary>
    /// Shows the delete-account warning modally over the main window; this method does nothing with
    /// the dialog's result.
    /// </summary>
    private void OpenDeleteAccountDialog()
    {
        var dialog = new DeleteAccountWarningDialog
        {
            Owner = Application.Current?.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Non-string or empty parameters are ignored. A valid id is passed to ProfileOpener.Open
    /// together with "CareerProfile".
    /// </summary>
    private void OpenLeaderboardProfile(object p)
    {
        if (p is string uid && !string.IsNullOrEmpty(uid))
            EvmeRen.Helpers.Profile.ProfileOpener.Open(uid, "CareerProfile");
    }

    /// <summary>
    /// A blank server icon becomes "trophy". Every other value, listed or not, is returned
    /// unchanged, so the named cases map each name to itself.
    /// </summary>
    private static string IconFor(string serverIcon) =>
        string.IsNullOrWhiteSpace(serverIcon) ? "trophy" : serverIcon switch
        {
            "flame" => "flame",
            "trophy" => "trophy",
            "link" => "link",
            _ => serverIcon,
        };
}
