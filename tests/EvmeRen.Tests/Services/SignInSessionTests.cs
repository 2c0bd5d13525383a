using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>The saved session the start-up sign-in gate reads: J56DF.sysdat, encrypted and bound to this machine.</summary>
[Collection(DataFolderCollection.Name)]
public class SignInSessionTests
{
    [Fact]
    public void SavedSession_SkipsTheGate_OnThisMachineOnly_AndKeepsTokensARefreshLeavesOut()
    {
        using var data = new TempDataFolder();
        var signIn = new SignInService();
        Assert.False(signIn.HasSavedSession());

        signIn.Save("ada", "", "access-1", "refresh-1");
        string path = Path.Combine(SettingsService.GetGlobalDataFolderPath(), "J56DF.sysdat");
        Assert.DoesNotContain("access-1", File.ReadAllText(path));
        Assert.True(signIn.HasSavedSession());
        // No remembered password: the gate is pre-filled with the name only.
        Assert.True(signIn.TryGetSavedLogin(out string name, out string password, out bool saveLogin));
        Assert.Equal(("ada", "", false), (name, password, saveLogin));

        // A refresh that hands back only an access token keeps the stored refresh token.
        signIn.UpdateTokens("access-2", "");
        var lines = EncryptionService.DecryptStableLocal(File.ReadAllText(path))!.Split('\n');
        Assert.Equal(new[] { "access-2", "refresh-1" }, lines[2..4]);

        // The same record naming another machine is refused.
        lines[4] = "another-machine";
        File.WriteAllText(path, EncryptionService.EncryptStableLocal(string.Join("\n", lines)));
        Assert.False(signIn.HasSavedSession());
        Assert.Null(signIn.LoadSaved());

        signIn.Clear();
        Assert.False(File.Exists(path));
    }
}
