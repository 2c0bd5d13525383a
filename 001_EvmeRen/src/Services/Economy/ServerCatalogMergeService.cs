using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy;

/// <summary>
/// Merges the server catalog over the local master list. Server items come first in server order,
/// followed by local items the server did not return, each as a sold-out copy.
/// </summary>
public class ServerCatalogMergeService
{
    private readonly ServerStoreClient _serverStoreClient;
    private readonly StoreItemKeyMap _keyMap;
    private readonly StoreImageService _imageService;

    public ServerCatalogMergeService(ServerStoreClient serverStoreClient, StoreItemKeyMap keyMap, StoreImageService imageService)
    {
        _serverStoreClient = serverStoreClient ?? throw new ArgumentNullException(nameof(serverStoreClient));
        _keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
        _imageService = imageService ?? throw new ArgumentNullException(nameof(imageService));
    }

    public async Task<List<StoreItem>> FetchAndMergeAsync(List<StoreItem> localMaster)
    {
        var serverItems = await _serverStoreClient.FetchCatalogAsync();
        // A null or empty server reply returns the local list unchanged, so no local item is
        // marked sold out when the catalog fetch yields nothing.
        if (serverItems == null || serverItems.Count == 0)
        {
            return localMaster;
        }

        var merged = new List<StoreItem>();
        // Keys are compared case-insensitively, so "Theme.X" and "theme.x" count as the same item.
        var serverKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processedLocalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Process every server item.
        foreach (var serverItem in serverItems)
        {
            serverKeys.Add(serverItem.Key);
            // An unmapped server key is used directly as the item id.
            string localId = serverItem.Key;

            if (_keyMap.TryToLocalId(serverItem.Key, out var mappedId))
            {
                localId = mappedId;
            }
            // Every id is recorded, mapped or not, so a local item with that same id gets no
            // sold-out copy beside the server's. The second loop treats every unrecorded local id
            // as missing from the server.
            processedLocalIds.Add(localId);

            var category = MapCategory(serverItem.Category);
            
            var storeItem = new StoreItem
            {
                Id = localId,
                Name = serverItem.DisplayName,
                Description = serverItem.Description,
                PriceCredits = serverItem.PriceCr,
                Category = category,
                FeatureFlagId = localId,

                IsFeatured = serverItem.IsFeatured,
                BadgeLabel = serverItem.BadgeLabel,
                Features = serverItem.Features,

                SoldOut = !serverItem.IsAvailable && !serverItem.IsComingSoon,
                ComingSoon = serverItem.IsComingSoon,

                IsNagPaywallEnabled = serverItem.IsNagPaywallEnabled,
                NagIntervalSeconds = serverItem.NagIntervalSeconds,
                ProDiscountApplied = serverItem.ProDiscountApplied,
                RequiredPrestige = serverItem.RequiredPrestige,
                PriceTokens = serverItem.PriceTokens
            };

            // Remote image support with local cache.
            if (!string.IsNullOrEmpty(serverItem.ImageUrl))
            {
                // This awaits each image in turn, so a slow download delays the rest of the merge.
                // A null path leaves PreviewImagePath at its default.
                var cachedPath = await _imageService.GetOrDownloadImageAsync(serverItem.ImageUrl);
                if (!string.IsNullOrEmpty(cachedPath))
                {
                    storeItem.PreviewImagePath = cachedPath;
                }
            }

            // Remote IDs not known locally get a "server.<key>" feature flag id.
            if (!_keyMap.TryToLocalId(serverItem.Key, out _))
            {
                storeItem.FeatureFlagId = $"server.{serverItem.Key}";
            }

            merged.Add(storeItem);
        }

        // Now, iterate over LOCAL_MASTER and add any items that weren't returned by the server as explicitly sold-out placeholders
        foreach (var localItem in localMaster)
        {
            // Each local item not matched by a server item is copied with SoldOut forced to
            // true and ComingSoon forced to false. The nag paywall is turned off and its interval
            // reset to 300.
            if (!processedLocalIds.Contains(localItem.Id))
            {
                var soldOutItem = new StoreItem
                {
                    Id = localItem.Id,
                    Name = localItem.Name,
                    Description = localItem.Description,
                    PriceCredits = localItem.PriceCredits,
                    Category = localItem.Category,
                    FeatureFlagId = localItem.FeatureFlagId,
                    PreviewImagePath = localItem.PreviewImagePath,
                    IsConsumable = localItem.IsConsumable,

                    IsFeatured = localItem.IsFeatured,
                    BadgeLabel = localItem.BadgeLabel,
                    Features = localItem.Features,
                    Requirements = localItem.Requirements,

                    SoldOut = true,
                    ComingSoon = false,

                    IsNagPaywallEnabled = false,
                    NagIntervalSeconds = 300
                };
                merged.Add(soldOutItem);
            }
        }

        return merged;
    }

    /// <summary>
    /// Null, empty and unrecognised category strings all fall back to Utilities. Matching is
    /// case-insensitive.
    /// </summary>
    private StoreCategory MapCategory(string categoryString)
    {
        if (string.IsNullOrEmpty(categoryString)) return StoreCategory.Utilities;

        return categoryString.ToLowerInvariant() switch
        {
            "page" => StoreCategory.Pages,
            "background" => StoreCategory.Backgrounds,
            "theme" => StoreCategory.Themes,
            "integration" => StoreCategory.Integrations,
            "analytics" => StoreCategory.Analytics,
            "profile" => StoreCategory.Profile,
            "utility" or "util" => StoreCategory.Utilities,
            "cosmetic" => StoreCategory.Cosmetics,
            "career" => StoreCategory.Career,
            "colorpicker" => StoreCategory.ColorPicker,
            "loadingwindow" => StoreCategory.LoadingWindow,
            "startup" => StoreCategory.Startup,
            "filters" => StoreCategory.Filters,
            "boost" => StoreCategory.Boosts,
            "social" => StoreCategory.Social,
            _ => StoreCategory.Utilities
        };
    }
}
