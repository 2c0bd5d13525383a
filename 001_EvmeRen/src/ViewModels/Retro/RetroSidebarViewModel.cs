/*
 * Builds and maintains the retro library sidebar as three collections: library shelves, systems
 * and playlists. Each item is tagged with a ShelfType string. The system rows are ordered by the
 * saved console order, and systems listed in the hidden-systems store are left out of them and
 * shown instead in a collapsible section. Hide, unhide and order-reset calls rebuild the systems
 * list and then recompute counts. The current selection lives in _selectedItem, and BuildQuery
 * turns it into a LibraryQuery filter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

public class RetroSidebarViewModel : INotifyPropertyChanged
{
    private readonly IRomLibraryService _libraryService;
    private readonly IConsoleArtResolver _artResolver;
    private readonly RetroPlatformCatalog _catalog;

    /// <summary>
    /// The constructor, RebuildAllSystems and RestoreSelection write this field directly; only the
    /// SelectedItem setter raises SelectionChanged.
    /// </summary>
    private SidebarItem? _selectedItem;
    private bool _hiddenSystemsExpanded = false;

    public SidebarItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Assigning the same instance again is ignored, so no duplicate events fire. Otherwise
            // the old item is deactivated before the new one is activated.
            if (ReferenceEquals(_selectedItem, value)) return;
            if (_selectedItem is not null) _selectedItem.IsActive = false;
            _selectedItem = value;
            if (_selectedItem is not null) _selectedItem.IsActive = true;
            OnPropertyChanged();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<SidebarItem> LibraryShelfItems { get; } = new();
    public ObservableCollection<SidebarItem> SystemItems { get; } = new();
    public ObservableCollection<SidebarItem> PlaylistItems { get; } = new();

    public RetroSidebarViewModel(IRomLibraryService libraryService, IConsoleArtResolver artResolver, RetroPlatformCatalog catalog)
    {
        _libraryService = libraryService;
        _artResolver = artResolver;
        _catalog = catalog;

        BuildShelfItems();
        BuildSystemItems();
        BuildPlaylistItems();
        // Subscribes to a static event, so a console-order reset anywhere rebuilds this sidebar's
        // systems.
        RetroConsoleOrderStore.OrderReset += OnConsoleOrderReset;
        LanguageChangeListener.Attach(this, RefreshLocalizedText);
    }

    public void RefreshLocalizedText()
    {
        foreach (var item in LibraryShelfItems)
        {
            // Only the four built-in shelf ids are retranslated; any other shelf keeps its current
            // DisplayName.
            item.DisplayName = item.Id switch
            {
                "all" => LocalizationManager.Tr("RetroPage_ShelfAllGames"),
                "favorites" => LocalizationManager.Tr("RetroPage_ShelfFavorites"),
                "recent_added" => LocalizationManager.Tr("RetroPage_ShelfRecentlyAdded"),
                "recent_played" => LocalizationManager.Tr("RetroPage_ShelfRecentlyPlayed"),
                _ => item.DisplayName
            };
        }

        foreach (var item in SystemItems)
        {
            if (item.ShelfType == "hidden")
                item.DisplayName = LocalizationManager.Tr("RetroPage_ShelfHiddenRoms");
            else if (item.ShelfType == "hidden_systems_header")
                item.DisplayName = LocalizationManager.Tr("HIDDEN SYSTEMS");
        }
        // A hidden_system selection is a detached item that belongs to no collection, so its title
        // has to be refreshed here.
        if (_selectedItem?.ShelfType == "hidden_system")
        {
            _selectedItem.DisplayName = string.Format(LocalizationManager.Tr("RetroPage_ShelfHiddenSystem"), GetPlatformName(_selectedItem.Id));
        }
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    private void BuildShelfItems()
    {
        LibraryShelfItems.Add(new SidebarItem { Id = "all", DisplayName = LocalizationManager.Tr("RetroPage_ShelfAllGames"), ShelfType = "all" });
        LibraryShelfItems.Add(new SidebarItem { Id = "favorites", DisplayName = LocalizationManager.Tr("RetroPage_ShelfFavorites"), ShelfType = "favorites" });
        LibraryShelfItems.Add(new SidebarItem { Id = "recent_added", DisplayName = LocalizationManager.Tr("RetroPage_ShelfRecentlyAdded"), ShelfType = "recent_added" });
        LibraryShelfItems.Add(new SidebarItem { Id = "recent_played", DisplayName = LocalizationManager.Tr("RetroPage_ShelfRecentlyPlayed"), ShelfType = "recent_played" });

        // After the four adds this always holds. The "all" shelf is selected directly, without
        // events, because nothing can be listening yet.
        if (LibraryShelfItems.Count > 0)
        {
            LibraryShelfItems[0].IsActive = true;
            _selectedItem = LibraryShelfItems[0];
        }
    }

    private void BuildSystemItems()
    {
        var platforms = _catalog.Platforms.OrderBy(p => p.SortOrder).ToList();
        // Example: a saved order of ["snes","NES","snes"] gives snes rank 0 and nes rank 1,
        // because matching ignores case and the first occurrence wins. Platforms missing from the
        // list get int.MaxValue, so they follow every saved platform and are ordered among
        // themselves by SortOrder.
        var savedOrder = RetroConsoleOrderStore.Load();
        if (savedOrder.Count > 0)
        {
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < savedOrder.Count; i++)
                if (!rank.ContainsKey(savedOrder[i])) rank[savedOrder[i]] = i;

            platforms = platforms
                .OrderBy(p => rank.TryGetValue(p.Id, out var r) ? r : int.MaxValue)
                .ThenBy(p => p.SortOrder)
                .ToList();
        }

        var hidden = new HashSet<string>(RetroHiddenSystemsStore.Load(), StringComparer.OrdinalIgnoreCase);

        foreach (var platform in platforms)
        {
            // Hidden platforms get no system row; they appear only in the hidden-systems section.
            if (hidden.Contains(platform.Id)) continue;
            var iconPath = _artResolver.ResolveClearLogo(platform);
            SystemItems.Add(new SidebarItem { Id = platform.Id, DisplayName = platform.ShortCode, IconPath = iconPath, ShelfType = "system" });
        }

        // The Hidden ROMs row is always added after every system row, so system rows occupy the
        // start of the list.
        SystemItems.Add(new SidebarItem
        {
            Id = "hidden",
            DisplayName = LocalizationManager.Tr("RetroPage_ShelfHiddenRoms"),
            IconPath = null,
            ShelfType = "hidden"
        });

        RebuildHiddenSystemsSection();
    }

    private void RebuildHiddenSystemsSection()
    {
        // Walks backward so that RemoveAt does not shift indices not yet visited. Only the header
        // and entry rows are removed; system rows and the Hidden ROMs row stay.
        for (int i = SystemItems.Count - 1; i >= 0; i--)
            if (SystemItems[i].ShelfType == "hidden_systems_header" || SystemItems[i].ShelfType == "hidden_system_entry")
                SystemItems.RemoveAt(i);

        var hiddenSystems = RetroHiddenSystemsStore.Load();
        // The expanded flag is reset when nothing is hidden, so the next hidden system starts with
        // the section collapsed.
        if (hiddenSystems.Count == 0)
        {
            _hiddenSystemsExpanded = false;
            return;
        }

        SystemItems.Add(new SidebarItem
        {
            Id = "hidden_systems",
            DisplayName = LocalizationManager.Tr("HIDDEN SYSTEMS"),
            IsSectionExpanded = _hiddenSystemsExpanded,
            IconPath = null,
            ShelfType = "hidden_systems_header",
            Count = hiddenSystems.Count
        });

        if (!_hiddenSystemsExpanded) return;

        // Entry rows exist only while the section is expanded. Each one counts the non-hidden
        // games of its platform. The raw id is used as the name when the catalog has no match.
        var games = _libraryService.Games;
        foreach (var pid in hiddenSystems)
        {
            var platform = _catalog.GetById(pid);
            SystemItems.Add(new SidebarItem
            {
                Id = pid,
                DisplayName = platform?.ShortCode ?? pid,
                IconPath = platform != null ? _artResolver.ResolveClearLogo(platform) : null,
                ShelfType = "hidden_system_entry",
                Count = games.Count(g => g.PlatformId == pid && !g.Hidden)
            });
        }
    }

    private void RebuildAllSystems()
    {
        // Only a system or Hidden ROMs selection is re-matched, by Id and ShelfType. A match is
        // reactivated silently because it is logically the same selection. If nothing matches, for
        // example because the selected system was just hidden, the setter selects "all" and raises
        // SelectionChanged.
        var prevId = _selectedItem?.Id;
        var prevShelf = _selectedItem?.ShelfType;
        SystemItems.Clear();
        BuildSystemItems();
        UpdateCounts();
        if (prevShelf == "system" || prevShelf == "hidden")
        {
            var match = SystemItems.FirstOrDefault(s => s.Id == prevId && s.ShelfType == prevShelf);
            if (match is not null)
            {
                match.IsActive = true;
                _selectedItem = match;
            }
            else SelectedItem = LibraryShelfItems.FirstOrDefault(x => x.Id == "all");
        }
    }

    /// <summary>
    /// Only the hidden-systems section is rebuilt; the header takes its IsSectionExpanded from the
    /// toggled flag.
    /// </summary>
    public void ToggleHiddenSystemsExpanded()
    {
        _hiddenSystemsExpanded = !_hiddenSystemsExpanded;
        RebuildHiddenSystemsSection();
    }

    public void HideSystem(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        RetroHiddenSystemsStore.Hide(platformId);
        RebuildAllSystems();
    }

    public void HideEmptyConsoles()
    {
        var games = _libraryService.Games;
        // A system counts as empty when it has no non-hidden games, so a console holding only
        // hidden games is hidden too. When none are found, the method returns before any rebuild.
        var emptyIds = SystemItems
            .Where(s => s.ShelfType == "system" && games.Count(g => g.PlatformId == s.Id && !g.Hidden) == 0)
            .Select(s => s.Id)
            .ToList();

        if (emptyIds.Count == 0) return;

        foreach (var id in emptyIds)
            RetroHiddenSystemsStore.Hide(id);

        RebuildAllSystems();
    }

    public void UnhideSystem(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        RetroHiddenSystemsStore.Unhide(platformId);
        RebuildAllSystems();

        // The unhidden system is selected through the setter after the rebuild, so listeners
        // receive SelectionChanged.
        var unhidden = SystemItems.FirstOrDefault(s => s.ShelfType == "system" && s.Id == platformId);
        if (unhidden is not null) SelectedItem = unhidden;
    }

    public int SystemRowCount => SystemItems.Count(s => s.ShelfType == "system");

    /// <summary>
    /// Moves a system row in memory only; PersistSystemOrder must be called to save the new order.
    /// The target is clamped to 0..SystemRowCount-1, which keeps system rows above the Hidden ROMs
    /// and hidden-systems rows. For example, with 5 systems a target of 9 becomes 4. Returns false
    /// when nothing moved.
    /// </summary>
    public bool MoveSystemLive(SidebarItem source, int targetIndex)
    {
        if (source is null || source.ShelfType != "system") return false;
        int from = SystemItems.IndexOf(source);
        if (from < 0) return false;
        int max = SystemRowCount - 1;
        if (max < 0) return false;
        if (targetIndex < 0) targetIndex = 0;
        if (targetIndex > max) targetIndex = max;
        if (targetIndex == from) return false;
        SystemItems.Move(from, targetIndex);
        return true;
    }

    public void PersistSystemOrder()
    {
        // Only visible systems are saved. A system that is unhidden later has no rank, so it sorts
        // after the saved ones.
        var ids = SystemItems
            .Where(s => s.ShelfType == "system")
            .Select(s => s.Id)
            .ToList();
        RetroConsoleOrderStore.Save(ids);
    }

    /// <summary>
    /// Rebuilds the systems and their counts from the stores; the current selection is not
    /// re-matched here.
    /// </summary>
    private void OnConsoleOrderReset()
    {
        SystemItems.Clear();
        BuildSystemItems();
        UpdateCounts();
    }

    private void BuildPlaylistItems() => ReloadPlaylists();

    public void ReloadPlaylists()
    {
        // The engine may be null; smart playlists then get their count from GameIds, or 0 when
        // GameIds is null.
        var smartEngine = App.Services.GetService<ISmartPlaylistEngine>();
        RefreshPlaylists(_libraryService.Playlists, smartEngine);
    }

    public void RefreshPlaylists(IEnumerable<RetroPlaylist> playlists, ISmartPlaylistEngine? smartEngine = null)
    {
        PlaylistItems.Clear();
        foreach (var p in playlists.OrderBy(p => p.SortOrder))
        {
            int count = 0;
            if (p.IsSmart && smartEngine != null)
            {
                count = smartEngine.EvaluateCount(p);
            }
            else
            {
                count = p.GameIds?.Count ?? 0;
            }

            PlaylistItems.Add(new SidebarItem { Id = p.Id, DisplayName = p.Name, IconPath = p.IconPath, ShelfType = p.IsSmart ? "smart_playlist" : "playlist", Count = count });
        }
    }

    public void UpdateCounts()
    {
        var games = _libraryService.Games;

        // Playtime is summed per platform including hidden games, with negative values clamped to
        // 0. For example, 90 and -5 minutes give 90. Null games and games with no platform are
        // skipped.
        var playtimeByPlatform = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in games)
        {
            if (g == null || string.IsNullOrEmpty(g.PlatformId)) continue;
            playtimeByPlatform.TryGetValue(g.PlatformId, out var cur);
            playtimeByPlatform[g.PlatformId] = cur + Math.Max(0, g.TotalPlaytimeMinutes);
        }

        foreach (var item in LibraryShelfItems)
        {
            item.Count = item.Id switch
            {
                "all" => games.Count(g => !g.Hidden),
                "favorites" => games.Count(g => g.IsFavorite && !g.Hidden),
                "recent_added" => games.Count(g => !g.Hidden && g.DateAdded >= DateTime.UtcNow.AddDays(-30)),
                "recent_played" => games.Count(g => !g.Hidden && g.LastPlayed.HasValue && g.LastPlayed.Value >= DateTime.UtcNow.AddDays(-30)),
                _ => 0
            };
        }

        foreach (var system in SystemItems)
        {
            // The Hidden ROMs row counts hidden games across all platforms.
            if (system.ShelfType == "hidden")
            {
                system.Count = games.Count(g => g.Hidden);
                continue;
            }

            if (system.ShelfType == "hidden_systems_header")
            {
                system.PlaytimeText = string.Empty;
                continue;
            }

            // Hidden-system entry rows also reach this line, so they get their platform's count
            // and playtime.
            system.Count = games.Count(g => g.PlatformId == system.Id && !g.Hidden);

            playtimeByPlatform.TryGetValue(system.Id, out var minutes);
            // Totals under one minute leave the playtime text empty.
            system.PlaytimeText = minutes >= 1
                ? EvmeRen.Helpers.PlaytimeDisplayResolver.FormatHoursMinutes(minutes)
                : string.Empty;
        }
    }

    /// <summary>
    /// Adjusts counts for one newly added game without a full UpdateCounts. The game is treated as
    /// new, so recent_added is incremented without a date check. A hidden game changes no count at
    /// all, including the Hidden ROMs row. Only the first matching system row is incremented.
    /// </summary>
    public void ApplyAddedGame(RetroGame game)
    {
        if (game == null || game.Hidden) return;
        foreach (var item in LibraryShelfItems)
        {
            switch (item.Id)
            {
                case "all": item.Count++; break;
                case "favorites": if (game.IsFavorite) item.Count++; break;
                case "recent_added": item.Count++; break;
                case "recent_played": if (game.LastPlayed.HasValue && game.LastPlayed.Value >= DateTime.UtcNow.AddDays(-30)) item.Count++; break;
            }
        }

        foreach (var system in SystemItems)
        {
            if (system.ShelfType == "system" && system.Id == game.PlatformId)
            {
                system.Count++;
                break;
            }
        }
    }

    public string GetPlatformName(string platformId)
    {
        var platform = _catalog.GetById(platformId);
        return platform?.Name ?? platformId;
    }

    public void SelectHiddenSystem(string platformId)
    {
        // Selects a detached item that is placed in no collection, through the setter, so
        // SelectionChanged fires.
        SelectedItem = new SidebarItem
        {
            Id = platformId,
            DisplayName = string.Format(LocalizationManager.Tr("RetroPage_ShelfHiddenSystem"), GetPlatformName(platformId)),
            ShelfType = "hidden_system"
        };
    }

    /// <summary>
    /// Restores a selection silently: it raises PropertyChanged for SelectedItem but not
    /// SelectionChanged. Library shelves are matched by ShelfType alone and ignore id. The method
    /// does nothing when no item matches or the match is already selected.
    /// </summary>
    public void RestoreSelection(string shelfType, string id)
    {
        if (string.IsNullOrEmpty(shelfType)) return;
        SidebarItem? item = shelfType switch
        {
            "all" or "favorites" or "recent_added" or "recent_played" => LibraryShelfItems.FirstOrDefault(x => x.ShelfType == shelfType),
            "system" or "hidden" => SystemItems.FirstOrDefault(x => x.ShelfType == shelfType && x.Id == id),
            "playlist" or "smart_playlist" => PlaylistItems.FirstOrDefault(x => x.ShelfType == shelfType && x.Id == id),
            "hidden_system" => string.IsNullOrEmpty(id) ? null : new SidebarItem
            {
                Id = id,
                DisplayName = string.Format(LocalizationManager.Tr("RetroPage_ShelfHiddenSystem"), GetPlatformName(id)),
                ShelfType = "hidden_system"
            },
            _ => null
        };
        if (item is null || ReferenceEquals(item, _selectedItem)) return;
        if (_selectedItem is not null) _selectedItem.IsActive = false;
        _selectedItem = item;
        item.IsActive = true;
        OnPropertyChanged(nameof(SelectedItem));
    }

    public LibraryQuery BuildQuery(string searchText, SortField sortField, bool sortAscending)
    {
        var q = new LibraryQuery
        {
            SearchText = searchText,
            SortField = sortField,
            SortAscending = sortAscending
        };

        // With no selection, or with a ShelfType not listed below such as a section header, the
        // query carries only search and sort.
        if (_selectedItem is null) return q;

        switch (_selectedItem.ShelfType)
        {
            case "all": break;
            case "favorites": q.FavoritesOnly = true; break;
            case "recent_added": q.RecentlyAddedOnly = true; break;
            case "recent_played": q.RecentlyPlayedOnly = true; break;
            case "system": q.PlatformId = _selectedItem.Id; break;
            case "hidden": q.ShowOnlyHidden = true; break;
            // A hidden-system view combines both filters: hidden games of that one platform.
            case "hidden_system":
                q.ShowOnlyHidden = true;
                q.PlatformId = _selectedItem.Id;
                break;
            case "playlist":
            case "smart_playlist":
                q.Shelf = _selectedItem.Id;
                break;
        }

        return q;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
