using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>What the Settings window's pages store: their choices survive a restart and read back only as allowed values.</summary>
[Collection(DataFolderCollection.Name)]
public class SettingsChoicesTests
{
    [Fact]
    public void FriendsPageChoices_AreStored_UnknownValuesReadAsTheDefault_AndResetOnce()
    {
        using var data = new TempDataFolder();
        int changed = 0;
        Action onChanged = () => changed++;
        SocialPreferences.Changed += onChanged;
        try
        {
            Assert.Equal("public", SocialPreferences.ProfileVisibility);
            Assert.False(SocialPreferences.OpenDmLinksInSystemBrowser);

            SocialPreferences.ProfileVisibility = "friends_only";
            SocialPreferences.AllowRequestsFrom = "no_one";
            SocialPreferences.DefaultPresence = "busy";
            SocialPreferences.ReadReceiptsEnabled = false;
            Assert.Equal(4, changed);
            Assert.True(File.Exists(data.DataPath("M5VT6.sysdat")));

            // Signing an account in and out drops the cached stores, as a restart does.
            SettingsService.SetCurrentAccount(1);
            SettingsService.SetCurrentAccount(null);
            Assert.Equal("friends_only", SocialPreferences.ProfileVisibility);
            Assert.Equal("no_one", SocialPreferences.AllowRequestsFrom);
            Assert.Equal("online", SocialPreferences.DefaultPresence);
            Assert.False(SocialPreferences.ReadReceiptsEnabled);

            SocialPreferences.ResetToDefaults();
            Assert.Equal(5, changed);
            Assert.Equal("public", SocialPreferences.ProfileVisibility);
            Assert.True(SocialPreferences.ReadReceiptsEnabled);
        }
        finally
        {
            SocialPreferences.Changed -= onChanged;
        }
    }

    [WindowsFact] // the first read offers the store to the sync bridge, which reaches App.Services (WPF)
    public void NotificationsPageChoices_MuteAllSilencesEveryCategory_ACategoryTurnedOnLiftsTheMute_AndSurviveARestart()
    {
        using var data = new TempDataFolder();
        Assert.True(ToastPreferences.IsEnabled("Library"));
        ToastPreferences.SetCategory("Social", false);
        Assert.False(ToastPreferences.IsEnabled("Social"));
        Assert.True(ToastPreferences.IsEnabled("Desktop"));

        ToastPreferences.MuteAll = true;
        Assert.All(ToastCategory.All, c => Assert.False(ToastPreferences.IsCategoryOn(c)));
        Assert.False(ToastPreferences.IsEnabled(""));
        // The achievement toasts' own switch follows the mute.
        Assert.False(AccountPreferences.AchievementToastsEnabled);

        ToastPreferences.SetCategory("Library", true);
        Assert.False(ToastPreferences.MuteAll);
        Assert.True(ToastPreferences.IsEnabled("Library"));
        Assert.False(ToastPreferences.IsEnabled("Desktop"));

        SettingsService.SetCurrentAccount(1);
        SettingsService.SetCurrentAccount(null);
        Assert.True(ToastPreferences.IsEnabled("Library"));
        Assert.False(ToastPreferences.IsEnabled("Achievements"));
    }
}
