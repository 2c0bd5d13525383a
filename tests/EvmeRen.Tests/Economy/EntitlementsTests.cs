using EvmeRen.Services.Economy;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Economy;

[Collection(DataFolderCollection.Name)]
public class EntitlementsTests
{
    private static L6DB2Cache.Snapshot Snap(bool pro = false, string[]? keys = null, string[]? owned = null, string role = "user") => new()
    {
        UserId = 7, Username = "ada", Role = role, IsProActive = pro,
        EntitlementKeys = keys ?? Array.Empty<string>(), OwnedKeys = owned!,
    };

    private static (L6DB2Cache cache, EntitlementsService ents, ViewAsService viewAs) Build()
    {
        var cache = new L6DB2Cache();
        var viewAs = new ViewAsService(cache);
        return (cache, new EntitlementsService(cache, new StoreItemKeyMap(), viewAs), viewAs);
    }

    [Fact]
    public void A_Pro_page_is_gated_for_an_unpaid_account_and_opens_with_Pro_or_a_purchase()
    {
        using var data = new TempDataFolder();
        var (cache, ents, _) = Build();
        Assert.False(ents.IsSnapshotLoaded);

        cache.Update(Snap(), serverAuthoritative: true);
        Assert.True(ents.IsSnapshotLoaded);
        Assert.False(ents.IsPro);
        Assert.False(ents.IsOwned("retro_page_unlocked"));
        Assert.True(ents.IsProIncluded("retro_page_unlocked"));      // the paywall offers Pro
        Assert.False(ents.IsProIncluded("crosshair"));               // a feature is bought, not rented

        // Pro (from the server) opens every page, but not the bought features.
        cache.Update(Snap(pro: true), serverAuthoritative: true);
        Assert.True(ents.IsOwned("retro_page_unlocked"));
        Assert.False(ents.IsPermanentlyOwned("retro_page_unlocked"));
        Assert.False(ents.IsOwned("crosshair"));

        // A bought key opens it for good, under its local id and its legacy alias alike.
        cache.Update(Snap(keys: new[] { "page.retro" }, owned: new[] { "page.retro" }), serverAuthoritative: true);
        Assert.True(ents.IsOwned("retro_page"));
        Assert.True(ents.IsOwned("retro_page_unlocked"));
        Assert.True(ents.IsPermanentlyOwned("retro_page_unlocked"));
        Assert.False(ents.IsOwned("history_page_unlocked"));
    }

    [Fact]
    public void Pro_cached_on_disk_does_not_open_anything_until_the_server_confirms_it()
    {
        using var data = new TempDataFolder();
        new L6DB2Cache().Update(Snap(pro: true), serverAuthoritative: true);

        var (cache, ents, _) = Build();
        cache.LoadFromDisk();
        Assert.True(ents.IsSnapshotLoaded);
        Assert.False(ents.IsPro);
        Assert.False(ents.IsOwned("completed_page_unlocked"));
        Assert.False(ents.CanAddContent(EntitlementsService.FreeContentLimit));
        Assert.True(ents.CanAddContent(EntitlementsService.FreeContentLimit - 1));
    }

    [Fact]
    public void Rented_keys_are_not_permanent_and_a_staff_preview_hides_what_the_account_holds()
    {
        using var data = new TempDataFolder();
        var (cache, ents, viewAs) = Build();
        // The server lists a Pro-rented key in EntitlementKeys only.
        cache.Update(Snap(pro: true, keys: new[] { "feature.crosshair" }, owned: Array.Empty<string>(), role: "admin"), serverAuthoritative: true);
        Assert.True(ents.IsOwned("crosshair"));
        Assert.False(ents.IsPermanentlyOwned("crosshair"));

        // An older reply without OwnedKeys counts the entitlement list as owned.
        cache.Update(Snap(keys: new[] { "feature.crosshair" }, owned: null, role: "admin"), serverAuthoritative: true);
        Assert.True(ents.IsPermanentlyOwned("crosshair"));

        cache.Update(Snap(pro: true, keys: new[] { "feature.crosshair" }, role: "admin"), serverAuthoritative: true);
        viewAs.SetMode(ViewAsMode.FreeBrandNew);
        Assert.False(ents.IsPro);
        Assert.False(ents.IsOwned("crosshair"));
        Assert.False(ents.IsOwned("retro_page_unlocked"));
        Assert.True(ents.IsOwnedIgnoringPreview("crosshair"));
        Assert.True(ents.IsOwnedIgnoringPreview("retro_page_unlocked"));
    }
}
