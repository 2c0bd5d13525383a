/*
 * Drives the career page's Challenges tab and its platform cards. The weekly meter rounds the
 * completed share, so 2 of 3 done gives 67, and an empty week gives 0. Permanent challenge tiles
 * come from PermanentChallengeService and are filtered by entitlement. Each tile is given a
 * claimed, claimable or locked state, then RebuildPermanentGroups stores the tiles, updates the
 * totals and reapplies the filter. A ProgressChanged subscription, kept in
 * _permanentProgressChangedHandler so it can be detached, and a successful claim both go through
 * ReloadPermanentChallengesAsync. Platform cards are split into store, connection and coming-soon
 * groups, and GetLocalPlatformLink reads the main window's AuthViewModel to decide whether a
 * platform is linked on this machine.
 */
using System.Linq;
using System.Windows;

namespace EvmeRen.ViewModels.Pages;

// Challenges tab: challenge meters, permanent challenge tiles, and the platform cards.
public sealed partial class CareerProfilePageViewModel
{
    // -- Challenge meters --
    //
    // Weekly meter fills with the share of this week's challenges that are complete.
    public int WeeklyChallengePercent =>
        WeeklyChallenges.Count == 0
            ? 0
            : (int)System.Math.Round(100.0 * WeeklyChallenges.Count(c => c.IsCompleted) / WeeklyChallenges.Count);

    /// <summary>
    /// Returns an empty list when the service can't be resolved. Completions are fetched once, then
    /// progress is awaited for each challenge in turn. An exception part way through is swallowed
    /// and the tiles built so far are returned, so a partial list is possible.
    /// </summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<PermanentChallengeTile>>
        BuildPermanentChallengeTilesAsync()
    {
        var tiles = new System.Collections.Generic.List<PermanentChallengeTile>();
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Career.PermanentChallengeService>();
            if (svc == null) return tiles;

            var completions = await svc.GetCompletionsAsync();
            // Completion keys are matched ignoring case, so a completion stored as "Foo" marks the
            // challenge "foo" as claimed; repeated keys collapse into one entry.
            var earned = new System.Collections.Generic.HashSet<string>(
                completions.Select(c => c.Key), System.StringComparer.OrdinalIgnoreCase);

            foreach (var c in svc.GetAll())
            {
                // Challenges the player isn't entitled to are left out entirely, so they appear
                // neither as tiles nor in the totals.
                if (!IsPermanentChallengeAvailable(c)) continue;

                int progress = await svc.GetProgressAsync(c.Key);
                // Claimed wins whenever the key was completed. Otherwise claimable needs a
                // positive target that has been reached: with RequiredCount 10, progress 10 is
                // claimable and 9 is locked, while a target of 0 or less stays locked until
                // claimed.
                string state = earned.Contains(c.Key)
                    ? "claimed"
                    : (c.RequiredCount > 0 && progress >= c.RequiredCount ? "claimable" : "locked");

                // When no destination resolves, both destination fields on the tile are null.
                var destination = EvmeRen.Helpers.Challenges.ChallengeDestination.Resolve(c.RequiredActivity);
                tiles.Add(new PermanentChallengeTile(
                    Key: c.Key,
                    Title: c.Title,
                    Description: c.Description,
                    Tier: c.Tier,
                    ThemeKey: c.ThemeKey,
                    IconKey: c.IconKey,
                    Progress: progress,
                    Target: c.RequiredCount,
                    State: state,
                    RewardXp: c.RewardXp,
                    RewardGs: c.RewardGs,
                    DestinationPage: destination?.PageToken,
                    DestinationLocKey: destination?.LocKey));
            }
        }
        catch
        {
            // Best-effort: the Challenges tab still loads if the service is unavailable.
        }
        return tiles;
    }

    /// <summary>
    /// A challenge without an entitlement key is always available. Otherwise it is available only
    /// when EntitlementsService resolves and reports the key as owned; a missing service or an
    /// exception hides the challenge.
    /// </summary>
    private static bool IsPermanentChallengeAvailable(EvmeRen.Models.PermanentChallenge c)
    {
        string entitlement = c.RequiresEntitlementKey;
        if (string.IsNullOrWhiteSpace(entitlement)) return true;
        try
        {
            var e = App.Services?.GetService<EvmeRen.Services.Economy.EntitlementsService>();
            // Comparing with true turns the null from a missing service into false.
            return e?.IsOwned(entitlement) == true;
        }
        catch
        {
            return false;
        }
    }

    // ---- Permanent-challenge live progress ----
    //
    // Each ProgressChanged tick reloads the tiles; the reload marshals the rebuild
    // onto the UI Dispatcher, since the collections are bound to the page.
    private void SubscribePermanentChallengeProgress()
    {
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Career.PermanentChallengeService>();
            if (svc == null) return;
            // The delegate is kept in a field because removing an event handler needs the same
            // delegate instance. The returned task is discarded, and the reload swallows its own
            // errors.
            _permanentProgressChangedHandler = () => ReloadPermanentChallengesAsync();
            svc.ProgressChanged += _permanentProgressChangedHandler;
        }
        catch { }
    }

    private void UnsubscribePermanentChallengeProgress()
    {
        try
        {
            if (_permanentProgressChangedHandler == null) return;
            var svc = App.Services?.GetService<EvmeRen.Services.Career.PermanentChallengeService>();
            if (svc != null) svc.ProgressChanged -= _permanentProgressChangedHandler;
            // The field is cleared even if the service can no longer be resolved.
            _permanentProgressChangedHandler = null;
        }
        catch { }
    }

    private async System.Threading.Tasks.Task ClaimPermanentChallengeAsync(object p)
    {
        // The command parameter must be a non-blank string challenge key; anything else is
        // ignored.
        if (p is not string key || string.IsNullOrWhiteSpace(key)) return;
        // Respect the remote challenges kill switch.
        if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.challenges")) return;
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Career.PermanentChallengeService>();
            if (svc == null) return;
            // When FeatureGate is null the claim goes ahead. After CompleteAsync the tiles are
            // rebuilt so the claimed state and totals show, and a failure in either step is shown
            // through EditStatus as a friendly message.
            await svc.CompleteAsync(key);
            await ReloadPermanentChallengesAsync();
        }
        catch (System.Exception ex)
        {
            EditStatus = string.Format(L("Claim error: {0}"), EvmeRen.Helpers.FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    private async System.Threading.Tasks.Task ReloadPermanentChallengesAsync()
    {
        try
        {
            // Tiles are built before _ui.Invoke, and only the collection and total updates run
            // inside it. Any failure leaves the previous tiles in place.
            var tiles = await BuildPermanentChallengeTilesAsync();
            _ui.Invoke(() => RebuildPermanentGroups(tiles));
        }
        catch { }
    }

    // Stores the freshly built tile set, updates the totals and reapplies the
    // category filter.
    private void RebuildPermanentGroups(System.Collections.Generic.IReadOnlyList<PermanentChallengeTile> tiles)
    {
        _allPermanentTiles = tiles;
        PermanentChallengeTotal = tiles.Count;
        PermanentChallengeCompletedTotal = tiles.Count(t => t.IsUnlocked);
        ApplyPermanentChallengeFilters();
        // The completion percent is derived from the two totals, so it is raised only after both
        // are set.
        OnChanged(nameof(PermanentChallengeCompletionPercent));
    }

    // Per-tier group header loc key, reusing the achievement class labels.
    private static string TierGroupTitleKey(string tier) => tier switch
    {
        "hard" => "AchClass_Hard",
        "legendary" => "AchClass_Legendary",
        "confidential" => "AchClass_Confidential",
        _ => "AchClass_Normal",
    };

    /// <summary>
    /// Both meters are computed from the challenge lists and notify nothing themselves, so this
    /// must be called after those lists change.
    /// </summary>
    private void RaiseChallengeMeterPercents()
    {
        OnChanged(nameof(DailyChallengePercent));
        OnChanged(nameof(WeeklyChallengePercent));
    }

    public string PlatformsViewMode
    {
        get => _platformsViewMode;
        set
        {
            // An unchanged value returns early, so settings are saved only on a real change, using
            // ordinal string comparison.
            if (_platformsViewMode == value) return;
            _platformsViewMode = value;
            EvmeRen.Services.Core.SettingsService.SaveCareerPlatformsViewModeToSettings(value);
            OnChanged(nameof(PlatformsViewMode));
        }
    }
    public System.Windows.Input.ICommand SetPlatformsViewModeCommand { get; }

    // The platform card whose detail is currently shown. Null = none selected.
    private PlatformCard? _selectedPlatformCard;
    public PlatformCard? SelectedPlatformCard
    {
        get => _selectedPlatformCard;
        // Unlike the other setters here, this raises a change notice even when the same card is
        // assigned again.
        set { _selectedPlatformCard = value; OnChanged(nameof(SelectedPlatformCard)); }
    }
    public System.Windows.Input.ICommand SelectPlatformCommand { get; }

    public double LinkedFraction { get; private set; }
    public bool HasAnyLinkedPlatform => LinkedPlatformCount > 0;

    private bool _isPlatformsLoading;
    public bool IsPlatformsLoading
    {
        get => _isPlatformsLoading;
        set
        {
            if (_isPlatformsLoading == value) return;
            _isPlatformsLoading = value;
            OnChanged(nameof(IsPlatformsLoading));
        }
    }

    // Splits Platforms into the linkable store/connection groups and the coming-soon
    // block, then picks the initially selected card.
    private void RebuildPlatformSubCollections()
    {
        // All four groups are cleared first so a repeated rebuild doesn't duplicate cards; cards
        // keep their order from Platforms.
        LinkablePlatforms.Clear();
        StorePlatforms.Clear();
        ConnectionPlatforms.Clear();
        ComingSoonPlatforms.Clear();
        foreach (var card in Platforms)
        {
            // Coming soon platforms get their own block regardless of which of the
            // other two sections their key would have placed them in.
            if (card.State == PlatformCardState.ComingSoon) { ComingSoonPlatforms.Add(card); continue; }

            // Every card that isn't coming soon goes into LinkablePlatforms and into exactly one
            // of the connection or store groups.
            LinkablePlatforms.Add(card);
            if (PlatformCard.IsNonGamingKey(card.Key)) ConnectionPlatforms.Add(card);
            else StorePlatforms.Add(card);
        }
        // Select the first linked platform, or the first card when none is linked.
        SelectedPlatformCard = LinkablePlatforms.FirstOrDefault(c => c.State == PlatformCardState.Linked)
                               ?? LinkablePlatforms.FirstOrDefault();
        // Hero platforms are rebuilt after the split and selection. LifetimeGameAchievements is
        // raised because it sums the refilled StorePlatforms, where a null AchievementsUnlocked
        // counts as 0.
        RebuildHeroPlatforms();
        OnChanged(nameof(LifetimeGameAchievements));
    }

    // Total achievements unlocked across store platforms only; connection platforms
    // are not counted.
    public int LifetimeGameAchievements =>
        StorePlatforms.Sum(p => p.AchievementsUnlocked ?? 0);

    /// <summary>
    /// Returns whether a platform is linked locally and the profile name to show, which can be null
    /// even when linked. The key match is exact and case-sensitive. An unknown key, a missing main
    /// window or AuthViewModel, or an exception yields (false, null). Most platforms count as
    /// linked when their authenticated flag is set or their stored credentials carry a usable
    /// field.
    /// </summary>
    private (bool Linked, string? Name) GetLocalPlatformLink(string key)
    {
        try
        {
            if (Application.Current?.MainWindow is not MainWindow w) return (false, null);
            var vm = w.AuthViewModel;
            if (vm is null) return (false, null);

            switch (key)
            {
                case "steam":
                    if (vm.IsSteamAuthenticated || (vm.SteamCredentials is { } sc && !string.IsNullOrWhiteSpace(sc.UserId)))
                        return (true, vm.SteamCredentials?.ProfileName);
                    break;
                case "gog":
                    // GOG: either an access token or a refresh token is enough.
                    if (vm.IsGogAuthenticated || (vm.GogCredentials is { } gc && (!string.IsNullOrWhiteSpace(gc.AccessToken) || !string.IsNullOrWhiteSpace(gc.RefreshToken))))
                        return (true, vm.GogCredentials?.ProfileName);
                    break;
                case "epic":
                    if (vm.IsEpicAuthenticated || (vm.EpicCredentials is { } ec && !string.IsNullOrWhiteSpace(ec.AccessToken)))
                        return (true, vm.EpicCredentials?.ProfileName);
                    break;
                case "xbox":
                    // Xbox: an XSTS token or a user id.
                    if (vm.IsXboxAuthenticated || (vm.XboxCredentials is { } xc && (!string.IsNullOrWhiteSpace(xc.XstsToken) || !string.IsNullOrWhiteSpace(xc.UserId))))
                        return (true, vm.XboxCredentials?.ProfileName);
                    break;
                case "ea":
                    // EA: any one of access token, refresh token or user id.
                    if (vm.IsEaAuthenticated || (vm.EaCredentials is { } eac && (!string.IsNullOrWhiteSpace(eac.AccessToken) || !string.IsNullOrWhiteSpace(eac.RefreshToken) || !string.IsNullOrWhiteSpace(eac.UserId))))
                        return (true, vm.EaCredentials?.ProfileName);
                    break;
                case "itch":
                    if (vm.IsItchAuthenticated || (vm.ItchCredentials is { } ic && !string.IsNullOrWhiteSpace(ic.AccessToken)))
                        return (true, vm.ItchCredentials?.ProfileName);
                    break;
                case "psn":
                    if (vm.IsPsnAuthenticated || (vm.PsnCredentials is { } pc && !string.IsNullOrWhiteSpace(pc.AccessToken)))
                        return (true, vm.PsnCredentials?.ProfileName);
                    break;
                case "valdemex":
                    // For Valdemex, Battle.net and Riot, any credentials object counts as linked,
                    // even with empty fields.
                    if (vm.IsValdemexAuthenticated || vm.ValdemexCredentials is not null)
                        return (true, vm.ValdemexCredentials?.ProfileName);
                    break;
                case "battlenet":
                    if (vm.IsBattlenetAuthenticated || vm.BattlenetCredentials is not null)
                        return (true, vm.BattlenetCredentials?.ProfileName);
                    break;
                case "riot":
                    if (vm.IsRiotAuthenticated || vm.RiotCredentials is not null)
                    {
                        // The stored profile name goes through
                        // RiotAccountIdentity.ResolveDisplayName before it is returned.
                        var name = EvmeRen.Services.Platform.Riot.RiotAccountIdentity
                            .ResolveDisplayName(vm.RiotCredentials?.ProfileName);
                        return (true, name);
                    }
                    break;
                case "discord":
                    // Discord is the only case that needs both the authenticated flag and a
                    // credentials object; either one alone leaves it unlinked.
                    if (vm.IsDiscordAuthenticated && vm.DiscordCredentials is not null)
                        return (true, vm.DiscordCredentials?.ProfileName);
                    break;
            }
        }
        catch { }
        return (false, null);
    }
}
