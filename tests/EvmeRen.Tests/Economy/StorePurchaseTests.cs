using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Economy;

[Collection(DataFolderCollection.Name)]
public class StorePurchaseTests
{
    [Fact]
    public async Task A_purchase_is_refused_while_the_balance_is_short_and_an_owned_item_is_not_sold_again()
    {
        using var data = new TempDataFolder();
        var cache = new L6DB2Cache();
        var wallet = new WalletService(cache, new EntitlementsService(cache, new StoreItemKeyMap(), null));
        // No server catalog and no saved one: the store sells from its built-in list.
        var store = new StoreInventoryService(new SecureFileService(), wallet);
        void Balance(long cr, params string[] keys) => cache.Update(new L6DB2Cache.Snapshot
            { UserId = 1, Username = "ada", Cr = cr, EntitlementKeys = keys, OwnedKeys = keys }, serverAuthoritative: true);

        Balance(9_999);
        var shortOf = await store.GetItemPurchaseStatusAsync("retro_page");
        Assert.Equal((true, false, false, 10_000L, 9_999L), (shortOf.IsAvailable, shortOf.CanAfford, shortOf.IsPurchased, shortOf.Price, shortOf.CurrentBalance));
        Assert.Equal("Insufficient credits", shortOf.Status);
        Assert.True(store.IsCatalogStale);

        Balance(10_000);                                   // exactly the price is enough
        Assert.Equal("Available", (await store.GetItemPurchaseStatusAsync("retro_page")).Status);

        Balance(0, "page.retro");
        var owned = await store.GetItemPurchaseStatusAsync("retro_page");
        Assert.True(owned.IsPurchased);
        Assert.Equal("Purchased", owned.Status);

        var unknown = await store.GetItemPurchaseStatusAsync("no_such_item");
        Assert.False(unknown.IsAvailable);
        Assert.Equal("Item not found", unknown.Status);
    }
}
