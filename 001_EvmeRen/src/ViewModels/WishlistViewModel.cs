/*
 * Keeps an observable list of wishlist games in step with a WishlistService. Each add, remove or
 * convert call awaits the service and then reloads the whole list from it, ordered newest AddedUtc
 * first. Changes to Items raise Count and IsEmpty notifications for the view. A language change
 * raises a notification with an empty property name, which WPF bindings treat as every property
 * having changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Wishlist window VM. Observable collection bound to the view.
    /// All persistence goes through WishlistService.
    /// </summary>
    public sealed class WishlistViewModel : INotifyPropertyChanged
    {
        private readonly WishlistService _service;

        public ObservableCollection<WishlistGame> Items { get; } = new();

        public WishlistViewModel(WishlistService service)
        {
            _service = service;
            // Fires once for Clear and once per Add, so reloading three games raises four pairs of
            // Count and IsEmpty notifications.
            Items.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(IsEmpty));
            };
            // v0.7.1 — re-render on LANG listener so Wishlist window's
            // empty-state text + templates update live.
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        public int Count => Items.Count;
        public bool IsEmpty => Items.Count == 0;

        public async Task LoadAsync()
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound Items collection
            // is changed on the calling thread rather than a pool thread.
            var loaded = await _service.LoadAsync().ConfigureAwait(true);
            Items.Clear();
            // Most recently added at top.
            foreach (var g in loaded.OrderByDescending(g => g.AddedUtc))
                Items.Add(g);
        }

        public async Task AddAsync(WishlistGame game)
        {
            await _service.AddAsync(game).ConfigureAwait(true);
            // A full reload replaces any in-place insert, so the new game lands in its AddedUtc
            // order position.
            await LoadAsync().ConfigureAwait(true);
        }

        public async Task RemoveAsync(string id)
        {
            await _service.RemoveAsync(id).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }

        /// <summary>Convert wishlist entry → real Game in backlog. Returns the moved game.</summary>
        public async Task<WishlistGame?> ConvertAsync(string id)
        {
            // The service's result is passed back unchanged, even when null, and the list is
            // reloaded either way.
            var removed = await _service.ConvertToBacklogAsync(id).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            return removed;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
