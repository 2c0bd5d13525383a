using System.Text.Json;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// The profile design's saved form: the state document sealed the way the profile store writes
/// it, read back intact, with its links and videos re-entering through the same address gate the
/// design applies on restore.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class ProfileCustomizationRoundTripTests
{
    [Fact]
    public void SavedDesign_ReadsBackWholeAndItsVideosResolveAgain()
    {
        using var data = new TempDataFolder();
        var state = new ProfileCustomizationState
        {
            AccentColor = "#FF2EC4B6",
            CornerStyle = nameof(ProfileCornerStyle.Rounded),
            BannerStyle = nameof(ProfileBannerStyle.GameArt),
            Privacy = nameof(ProfilePrivacy.FriendsOnly),
            Tagline = "Speedrunner · ☕",
            HeroWidthFraction = 0.42,
            ActivityRangeMonths = 6,
            HiddenFields = new() { "Mastery.Cr" },
            PanelOrder = new() { nameof(ProfilePanelKind.Links), nameof(ProfilePanelKind.Identity) },
            Links = new() { new() { Url = "github.com/someone", Label = "Code" }, new() { Url = "javascript:alert(1)" } },
            Embeds = new() { new() { Url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=3", Title = "Run" },
                             new() { Url = "https://clips.twitch.tv/FunnyClipSlug" } },
        };

        var path = data.DataPath("PFL9K.sysdat");
        SecureFileService.AtomicWriteAllText(path, EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
        var back = JsonSerializer.Deserialize<ProfileCustomizationState>(SecureFileService.ReadDecryptedWithBackup(path)!)!;

        Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(back));
        Assert.True(Enum.TryParse<ProfileBannerStyle>(back.BannerStyle, out var banner) && banner == ProfileBannerStyle.GameArt);
        Assert.True(Enum.TryParse<ProfilePrivacy>(back.Privacy, out var privacy) && privacy == ProfilePrivacy.FriendsOnly);

        // Links go back through the gate: the bare host gains https, the script address is refused.
        var links = back.Links!.Select(l => ProfileUrlParser.Normalize(l.Url!)).Where(ProfileUrlParser.IsAllowed).ToList();
        Assert.Equal(new[] { "https://github.com/someone" }, links);
        Assert.Equal(ProfileLinkKind.GitHub, ProfileUrlParser.DetectLinkKind(links[0]));

        var video = ProfileUrlParser.Parse(back.Embeds![0].Url!, back.Embeds[0].Title);
        Assert.Equal((ProfileEmbedKind.YouTube, "dQw4w9WgXcQ", "Run"), (video.Kind, video.Id, video.Title));
        var clip = ProfileUrlParser.Parse(back.Embeds[1].Url!);
        Assert.Equal((ProfileEmbedKind.Twitch, ProfileEmbedTarget.Clip), (clip.Kind, clip.Target));
    }

    [Fact]
    public void AlteredSave_IsNotRead()
    {
        using var data = new TempDataFolder();
        var path = data.DataPath("PFL9K.sysdat");
        var sealedText = EncryptionService.EncryptString(JsonSerializer.Serialize(new ProfileCustomizationState { Tagline = "x" }));
        var chars = sealedText.ToCharArray();
        chars[chars.Length / 2] = chars[chars.Length / 2] == 'A' ? 'B' : 'A';
        File.WriteAllText(path, new string(chars));
        Assert.True(string.IsNullOrWhiteSpace(SecureFileService.ReadDecryptedWithBackup(path)));
    }
}
