namespace EvmeRen.ViewModels.Pages;

// Teardown: every subscription the constructor and the Init helpers kept a handle to is detached,
// so shared services stop holding (and updating) a page model that is gone.
public sealed partial class CareerProfilePageViewModel
{

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        StopChallengeCountdown();
        DisposeCompletedCount();
        UnsubscribePermanentChallengeProgress();
        try { _cache.SnapshotChanged -= OnSnapshotChanged; } catch { }
        try
        {
            EvmeRen.Helpers.Platform.SteamAccountNameCache.NamesUpdated -= OnPlatformAccountNamesUpdated;
            EvmeRen.Services.Platform.Riot.RiotAccountIdentity.NameUpdated -= OnPlatformAccountNamesUpdated;
            EvmeRen.Helpers.AccountPreferences.Changed -= OnAccountPrefsChanged;
        }
        catch { }
        try { if (_viewAsForSkin != null) _viewAsForSkin.Changed -= OnViewAsChangedForSkin; } catch { }
        try { if (_achievementEngine != null && _achievementUnlockedHandler != null) _achievementEngine.AchievementUnlocked -= _achievementUnlockedHandler; } catch { }
        try { if (_raServiceForCard != null && _raSessionChangedHandler != null) _raServiceForCard.SessionChanged -= _raSessionChangedHandler; } catch { }
        try { if (_accountAvatarChangedHandler != null) EvmeRen.Helpers.Imaging.EvmeRenAccountAvatar.Changed -= _accountAvatarChangedHandler; } catch { }
        try { if (_playtimeServiceForStats != null && _playtimeUpdatedHandler != null) _playtimeServiceForStats.PlaytimeUpdated -= _playtimeUpdatedHandler; } catch { }
        try { if (_ownershipChangedHandler != null) EvmeRen.Services.Career.ArtifactOwnershipService.Instance.OwnershipChanged -= _ownershipChangedHandler; } catch { }
        try { var challenges = App.Services?.GetService<EvmeRen.Services.Career.ChallengeService>(); if (challenges != null && _challengeProgressChangedHandler != null) challenges.ProgressChanged -= _challengeProgressChangedHandler; } catch { }
        try { if (_careerStatsForLive != null && _careerStatsChangedHandler != null) _careerStatsForLive.PropertyChanged -= _careerStatsChangedHandler; } catch { }
        try
        {
            if (_questHintSubscribed)
            {
                var eggs = App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>();
                if (eggs != null) eggs.EggDiscovered -= OnQuestHintEggDiscovered;
                _questHintSubscribed = false;
            }
        }
        catch { }
    }
}
