/*
 * Connects the view model to the wishlist service taken from App.Services. It lists entries newest
 * first with price text, adds or removes entries by title from search rows, tiles or plain
 * strings, and fills in missing thumbnails from front-page and library art. HookWishlist
 * subscribes to the service once and re-raises the derived wishlist properties and WishlistChanged
 * whenever the service changes. Each member looks the service up again and does nothing, or
 * returns empty, when it is not registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Data;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class PulseViewModel
    {
        /// <summary>
        /// Guards HookWishlist so repeated calls do not attach duplicate Changed handlers.
        /// </summary>
        private bool _wishlistHooked;

        /// <summary>
        /// Resolved again on each access. It is null when there is no service container or the
        /// service is not registered.
        /// </summary>
        private static WishlistService Wishlist => App.Services?.GetService<WishlistService>();

        public ICommand ToggleWishlistCommand => _toggleWishlistCommand ??= new RelayCommand(
            p => ToggleWishlist(p));

        public void HookWishlist()
        {
            if (_wishlistHooked) return;
            var service = Wishlist;
            if (service == null) return;
            service.Changed += (s, e) =>
            {
                OnPropertyChanged(nameof(WishlistEntries));
                OnPropertyChanged(nameof(WishlistCount));
                OnPropertyChanged(nameof(HasWishlistEntries));
                WishlistChanged?.Invoke(this, EventArgs.Empty);
            };
            _wishlistHooked = true;
        }

        public IReadOnlyList<PulseWishlistRow> WishlistEntries
        {
            get
            {
                var service = Wishlist;
                if (service == null) return new List<PulseWishlistRow>();
                // Rows are rebuilt on each read, newest AddedUtc first, with null fields turned
                // into empty strings.
                return service.Snapshot()
                    .OrderByDescending(g => g.AddedUtc)
                    .Select(g => new PulseWishlistRow
                    {
                        Id = g.Id ?? string.Empty,
                        Title = g.Title ?? string.Empty,
                        ThumbnailPath = g.ThumbnailPath ?? string.Empty,
                        PriceText = PriceTextFor(g)
                    })
                    .ToList();
            }
        }

        public int WishlistCount => Wishlist?.Snapshot().Count ?? 0;

        public bool HasWishlistEntries => WishlistCount > 0;

        /// <summary>
        /// Builds a map from normalized title to image, then gives that image to wishlist entries
        /// whose thumbnail is blank. Deals are read first, then free games, then the library, and
        /// the first image stored for a title wins. The wishlist is saved once, without waiting,
        /// and only when at least one entry changed.
        /// </summary>
        private void HealWishlistArt()
        {
            try
            {
                var service = Wishlist;
                var page = FrontPage;
                if (service == null || page == null) return;

                var art = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (page.Deals != null)
                {
                    foreach (var d in page.Deals)
                    {
                        if (d == null || string.IsNullOrWhiteSpace(d.ImagePath)) continue;
                        // A deal's own NormalizedTitle is preferred, and the title is normalized
                        // only when that field is blank.
                        string key = string.IsNullOrWhiteSpace(d.NormalizedTitle)
                            ? EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(d.Title)
                            : d.NormalizedTitle;
                        if (key.Length > 0 && !art.ContainsKey(key)) art[key] = d.ImagePath;
                    }
                }
                if (page.FreeGames != null)
                {
                    foreach (var f in page.FreeGames)
                    {
                        if (f == null || string.IsNullOrWhiteSpace(f.ImagePath)) continue;
                        string key = EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(f.Title);
                        if (key.Length > 0 && !art.ContainsKey(key)) art[key] = f.ImagePath;
                    }
                }
                foreach (var g in Snapshot(LibrarySnapshot))
                {
                    if (g == null) continue;
                    // Library art prefers the custom cover, then the cover image, then the row
                    // thumbnail.
                    string gridArt = FirstNonEmpty(g.CustomCoverImagePath, g.CoverImagePath, g.RowThumbnailPath);
                    if (gridArt.Length == 0) continue;
                    string key = EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(g.Name);
                    if (key.Length > 0 && !art.ContainsKey(key)) art[key] = gridArt;
                }

                if (art.Count == 0) return;

                int healed = 0;
                var entries = service.Snapshot();
                foreach (var entry in entries)
                {
                    if (entry == null) continue;
                    // Entries that already have a thumbnail are never overwritten.
                    if (!string.IsNullOrWhiteSpace(entry.ThumbnailPath)) continue;     
                    string key = EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(entry.Title);
                    if (key.Length == 0 || !art.TryGetValue(key, out string image)) continue;
                    entry.ThumbnailPath = image;
                    entry.UpdatedUtc = System.DateTime.UtcNow; 
                    healed++;
                }
                if (healed == 0) return;
                _ = service.SaveAsync();
                OnPropertyChanged(nameof(WishlistEntries));
            }
            catch { }
        }

        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (var c in candidates) if (!string.IsNullOrWhiteSpace(c)) return c;
            return string.Empty;
        }

        private static string PriceTextFor(WishlistGame g)
        {
            // A missing or negative price shows a dash. Otherwise the cents are divided by 100m
            // before formatting, so 1999 becomes 19.99.
            if (!g.LastSeenPriceCents.HasValue || g.LastSeenPriceCents.Value < 0) return "—";
            return Helpers.MoneyText.Format(g.LastSeenPriceCents.Value / 100m);
        }

        public bool IsWishlisted(string title) => Wishlist?.Contains(title) ?? false;

        public void ToggleWishlist(object parameter)
        {
            var service = Wishlist;
            if (service == null) return;

            string title = TitleOf(parameter);
            // Blank titles are ignored. Membership is decided by title alone, and the add or
            // remove call is started without being awaited.
            if (string.IsNullOrWhiteSpace(title)) return;

            if (service.Contains(title))
                _ = service.RemoveByTitleAsync(title);
            else
                _ = service.AddIfNewAsync(BuildEntry(parameter, title));
        }

        /// <summary>
        /// Types not listed here give an empty title, which makes ToggleWishlist do nothing.
        /// </summary>
        private static string TitleOf(object parameter) => parameter switch
        {
            string s => s,
            PulseSearchRow row => row.Title,
            PulseSearchResult r => r.Title,
            PulseFreeGameTile f => f.Title,
            PulseDealTile d => d.Title,
            PulseWishlistRow w => w.Title,
            _ => string.Empty
        };

        /// <summary>
        /// Always sets the title, then copies the extra fields each source type has. A search row
        /// without a Game contributes only its title. A free-game tile uses its store name as both
        /// platform and store. A deal tile stores its Steam app id as ExternalId.
        /// </summary>
        private static WishlistGame BuildEntry(object parameter, string title)
        {
            var entry = new WishlistGame { Title = title };
            switch (parameter)
            {
                case PulseSearchRow row when row.Game != null:
                    FillFrom(entry, row.Game);
                    break;
                case PulseSearchResult r:
                    FillFrom(entry, r);
                    break;
                case PulseFreeGameTile f:
                    entry.Platform        = f.StoreDisplay ?? string.Empty;
                    entry.ExternalStore   = f.StoreDisplay ?? string.Empty;
                    entry.StoreUrl        = f.ClaimUrl ?? string.Empty;
                    entry.ThumbnailPath   = f.ImagePath ?? string.Empty;
                    break;
                case PulseDealTile d:
                    entry.StoreUrl        = d.DealUrl ?? string.Empty;
                    entry.ThumbnailPath   = d.ImagePath ?? string.Empty;
                    entry.ExternalId      = d.SteamAppId ?? string.Empty; 
                    break;
            }
            return entry;
        }

        private static void FillFrom(WishlistGame entry, PulseSearchResult r)
        {
            entry.Platform        = r.PlatformDisplay ?? string.Empty;
            entry.ExternalStore   = r.ExternalStore ?? string.Empty;
            entry.ExternalId      = r.ExternalId ?? string.Empty;
            entry.ThumbnailPath   = r.ThumbnailPath ?? string.Empty;
            entry.SourceGameId    = r.SourceId ?? string.Empty;
        }

        private ICommand _toggleWishlistCommand;
    }
}
