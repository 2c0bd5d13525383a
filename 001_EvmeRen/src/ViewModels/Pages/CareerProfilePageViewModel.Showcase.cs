/*
 * Runs the trophy showcase, which holds three slots each for achievements, challenges and
 * leaderboard ranks, built from pins kept in ShowcaseSelectionStore. LoadShowcaseAsync reads the
 * stored selection, turns each category into exactly three slots with BuildShelf, and posts the
 * refill of the three observable shelves to the dispatcher. Clicking a slot opens a picker filled
 * by BuildPickerEntries with earned items that are not already on that shelf. Picking an entry or
 * unpinning a slot writes to the store and then reloads the shelves. Opening and picking share the
 * picker state, including the category kept in _showcasePickerKind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using QRCoder;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Career;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel
{
    // ---- Trophy showcase (three chosen slots per category) -----------------

    private TrophyShowcaseSlot EmptyShowcaseSlot(ShowcaseSlotKind kind)
    {
        // An empty slot has the category's label and accent but IsFilled false and an empty item
        // id. UnpinShowcaseCommand checks both and ignores such slots.
        return kind switch
        {
            ShowcaseSlotKind.Challenge => new TrophyShowcaseSlot(
                Tr("CHALLENGE"), Tr("Pin a challenge"),
                Tr("Choose one you are proud of"), string.Empty,
                TrophyGreen, IsFilled: false, kind, string.Empty),
            ShowcaseSlotKind.LeaderboardRank => new TrophyShowcaseSlot(
                Tr("RANK"), Tr("Pin a rank"),
                Tr("Choose a finish you are proud of"), string.Empty,
                TrophyIce, IsFilled: false, kind, string.Empty),
            _ => new TrophyShowcaseSlot(
                Tr("ACHIEVEMENT"), Tr("Pin an achievement"),
                Tr("Choose one you are proud of"), string.Empty,
                TrophyBlue, IsFilled: false, kind, string.Empty),
        };
    }

    /// <summary>
    /// Any kind not matched, Achievement included, falls to blue. CategoryLabelFor,
    /// EmptyShowcaseSlot and CurrentShelf use the same fallback.
    /// </summary>
    private static Color AccentFor(ShowcaseSlotKind kind) => kind switch
    {
        ShowcaseSlotKind.Challenge => TrophyGreen,
        ShowcaseSlotKind.LeaderboardRank => TrophyIce,
        _ => TrophyBlue,
    };

    private string CategoryLabelFor(ShowcaseSlotKind kind) => kind switch
    {
        ShowcaseSlotKind.Challenge => Tr("CHALLENGE"),
        ShowcaseSlotKind.LeaderboardRank => Tr("RANK"),
        _ => Tr("ACHIEVEMENT"),
    };

    public async Task LoadShowcaseAsync()
    {
        // If a load is already running, a second call only marks a reload and returns. Overlapping
        // pins or unpins therefore collapse into at most one extra load after the current one.
        if (_showcaseLoading)
        {
            _showcaseReloadQueued = true;
            return;
        }

        _showcaseLoading = true;
        try
        {
            // After ConfigureAwait(false) the rest may run on a pool thread. That is why the bound
            // collections are touched only inside the dispatcher call below.
            var selection = await ShowcaseSelectionStore.LoadAsync()
                .ConfigureAwait(false);

            var achievements = BuildShelf(selection, ShowcaseSlotKind.Achievement);
            var challenges = BuildShelf(selection, ShowcaseSlotKind.Challenge);
            var ranks = BuildShelf(selection, ShowcaseSlotKind.LeaderboardRank);

            // BeginInvoke queues the refill without waiting, so this method can finish and clear
            // _showcaseLoading before the shelves visibly change.
            _ui.BeginInvoke(new Action(() =>
            {
                FillShelf(ShowcaseAchievements, achievements);
                FillShelf(ShowcaseChallenges, challenges);
                FillShelf(ShowcaseRanks, ranks);
            }));
        }
        catch { /* a failed showcase load just leaves the empty shelf */ }
        finally
        {
            _showcaseLoading = false;
        }

        // Checked after the finally block, so the queued reload starts with the loading flag
        // already cleared and takes the normal path.
        if (_showcaseReloadQueued)
        {
            _showcaseReloadQueued = false;
            await LoadShowcaseAsync();
        }
    }

    /// <summary>
    /// Three slots for one category: the pins first,
    /// then <see cref="EmptyShowcaseSlot"/> until there are three in total.
    /// </summary>
    private List<TrophyShowcaseSlot> BuildShelf(
        ShowcaseSelection selection,
        ShowcaseSlotKind kind)
    {
        var shelf = new List<TrophyShowcaseSlot>();

        // Pins with a blank display name are skipped and take no slot.
        foreach (var pin in ShowcaseSelectionStore.GetPins(selection, kind))
        {
            if (string.IsNullOrWhiteSpace(pin.DisplayName)) continue;
            shelf.Add(new TrophyShowcaseSlot(
                CategoryLabelFor(kind),
                pin.DisplayName,
                pin.Detail ?? string.Empty,
                pin.IconKey ?? string.Empty,
                AccentFor(kind),
                IsFilled: true,
                kind,
                pin.ItemId));
        }

        // Example: two valid pins give two filled slots plus one empty slot. Five pins give five
        // rows, and the RemoveRange below keeps only the first three.
        while (shelf.Count < 3)
            shelf.Add(EmptyShowcaseSlot(kind));

        if (shelf.Count > 3)
            shelf.RemoveRange(3, shelf.Count - 3);

        return shelf;
    }

    private static void FillShelf(
        ObservableCollection<TrophyShowcaseSlot> shelf,
        List<TrophyShowcaseSlot> rows)
    {
        // The same collection instance is cleared and refilled rather than replaced, so existing
        // bindings keep pointing at it.
        shelf.Clear();
        foreach (var row in rows) shelf.Add(row);
    }

    // ---- Pick-from-earned flow ----------------------------------------------
    // Clicking a slot opens a panel listing only what the player has
    // actually EARNED in that category. Filling a slot and removing a pin are
    // separate actions.

    public bool IsShowcasePickerOpen
    {
        get => _isShowcasePickerOpen;
        private set { if (_isShowcasePickerOpen == value) return; _isShowcasePickerOpen = value; OnChanged(nameof(IsShowcasePickerOpen)); }
    }

    public string ShowcasePickerTitle
    {
        get => _showcasePickerTitle;
        private set { if (_showcasePickerTitle == value) return; _showcasePickerTitle = value; OnChanged(nameof(ShowcasePickerTitle)); }
    }

    public string ShowcasePickerEmptyText
    {
        get => _showcasePickerEmptyText;
        private set { if (_showcasePickerEmptyText == value) return; _showcasePickerEmptyText = value; OnChanged(nameof(ShowcasePickerEmptyText)); }
    }

    /// <summary>True when there is nothing to pick from in the open category.</summary>
    public bool ShowcasePickerIsEmpty => ShowcasePickerEntries.Count == 0;

    /// <summary>
    /// The command is built once and cached in its field. A parameter that is not a slot is
    /// ignored.
    /// </summary>
    public ICommand OpenShowcasePickerCommand => _openShowcasePickerCommand ??= new RelayCommand(parameter =>
    {
        if (parameter is not TrophyShowcaseSlot slot) return;
        OpenShowcasePicker(slot.Kind);
    });

    public ICommand CloseShowcasePickerCommand => _closeShowcasePickerCommand ??= new RelayCommand(_ =>
    {
        IsShowcasePickerOpen = false;
        ShowcasePickerEntries.Clear();
        OnChanged(nameof(ShowcasePickerIsEmpty));
    });

    private void OpenShowcasePicker(ShowcaseSlotKind kind)
    {
        // The kind is stored here because the pick command receives only the chosen entry, not its
        // category.
        _showcasePickerKind = kind;
        ShowcasePickerTitle = kind switch
        {
            ShowcaseSlotKind.Challenge => Tr("Pin a challenge"),
            ShowcaseSlotKind.LeaderboardRank => Tr("Pin a rank"),
            _ => Tr("Pin an achievement"),
        };

        ShowcasePickerEntries.Clear();
        foreach (var entry in BuildPickerEntries(kind))
            ShowcasePickerEntries.Add(entry);

        // The empty text separates "everything earned is already pinned" from "nothing earned
        // yet", using the same earned tests that build the entries.
        ShowcasePickerEmptyText = HasAnyEarned(kind)
            ? Tr("Everything you have earned here is already on your shelf. Remove one to swap it out.")
            : kind switch
              {
                  ShowcaseSlotKind.Challenge => Tr("You have not completed a challenge yet. Finish one and it will show up here."),
                  ShowcaseSlotKind.LeaderboardRank => Tr("You do not hold a leaderboard finish yet. Climb a board and it will show up here."),
                  _ => Tr("You have not unlocked an achievement yet. Earn one and it will show up here."),
              };

        // ShowcasePickerIsEmpty is computed from the entries, so its notification is raised by
        // hand after the list is rebuilt and before the panel shows.
        OnChanged(nameof(ShowcasePickerIsEmpty));
        IsShowcasePickerOpen = true;
    }

    /// <summary>
    /// Whether the player has earned anything in this category at all, pinned
    /// or not, so the panel can tell "nothing earned yet" apart from
    /// "everything you have earned is already pinned".
    /// </summary>
    private bool HasAnyEarned(ShowcaseSlotKind kind)
    {
        // Ranks count as earned when any legacy award has a title or any current rank is positive.
        // A null or zero rank does not count.
        return kind switch
        {
            ShowcaseSlotKind.Challenge => Challenges
                .Concat(WeeklyChallenges)
                .Any(c => c is not null
                       && c.IsCompleted
                       && !string.IsNullOrWhiteSpace(c.Key)
                       && !string.IsNullOrWhiteSpace(c.Title)),
            ShowcaseSlotKind.LeaderboardRank => LegacyAwards.Any(a => a is not null && !string.IsNullOrWhiteSpace(a.Title))
                || GameScoreRank is > 0 || WealthRank is > 0 || GamesRank is > 0
                || FriendsRank is > 0 || RegionalRank is > 0,
            _ => _allAchievements.Any(a => a is not null && a.IsUnlocked
                && !string.IsNullOrWhiteSpace(a.Key) && !string.IsNullOrWhiteSpace(a.Name)),
        };
    }

    private List<ShowcasePickerEntry> BuildPickerEntries(ShowcaseSlotKind kind)
    {
        // Only filled slots on the current shelf count as pinned. Ids are compared without case,
        // so "Foo" and "foo" are treated as the same item.
        var pinned = new HashSet<string>(
            CurrentShelf(kind).Where(s => s.IsFilled).Select(s => s.ItemId),
            StringComparer.OrdinalIgnoreCase);

        var entries = new List<ShowcasePickerEntry>();
        var accent = AccentFor(kind);

        if (kind == ShowcaseSlotKind.Achievement)
        {
            foreach (var a in _allAchievements)
            {
                // Only earned achievements, and never the locked / hidden ones
                // the Trophy Room tab already blanks out.
                if (a is null || !a.IsUnlocked) continue;
                if (string.IsNullOrWhiteSpace(a.Key) || string.IsNullOrWhiteSpace(a.Name)) continue;
                if (pinned.Contains(a.Key)) continue;

                entries.Add(new ShowcasePickerEntry(
                    a.Key, a.Name, a.Description ?? string.Empty, string.Empty, accent));
            }
            return entries;
        }

        if (kind == ShowcaseSlotKind.Challenge)
        {
            foreach (var c in Challenges.Concat(WeeklyChallenges))
            {
                if (c is null || !c.IsCompleted) continue;
                if (string.IsNullOrWhiteSpace(c.Key) || string.IsNullOrWhiteSpace(c.Title)) continue;
                if (pinned.Contains(c.Key)) continue;
                // Weekly rows are in both lists; show each challenge once.
                if (entries.Any(e => string.Equals(e.ItemId, c.Key, StringComparison.OrdinalIgnoreCase))) continue;

                // The detail line only names the challenge as weekly or daily. Nothing else about
                // the challenge is shown.
                entries.Add(new ShowcasePickerEntry(
                    c.Key,
                    c.Title,
                    c.IsWeekly ? Tr("Weekly challenge") : Tr("Daily challenge"),
                    string.Empty,
                    accent));
            }
            return entries;
        }

        // Leaderboard ranks.
        // Published standings from the server.
        foreach (var award in LegacyAwards)
        {
            if (award is null || string.IsNullOrWhiteSpace(award.Title)) continue;
            // The id combines board key and award kind as legacy.<board>.<kind>. Only that id is
            // checked against the pinned set.
            var id = "legacy." + award.BoardKey + "." + award.AwardKind;
            if (pinned.Contains(id)) continue;

            entries.Add(new ShowcasePickerEntry(
                id, award.Title, BoardDisplayName(award.BoardKey),
                award.IconKey ?? string.Empty, accent));
        }

        // Current finishes derived from the latest sync.
        AddRankEntry(entries, pinned, accent, "rank.gamescore", Tr("Most GameScore"), GameScoreRank);
        AddRankEntry(entries, pinned, accent, "rank.wealth", Tr("Wealth"), WealthRank);
        AddRankEntry(entries, pinned, accent, "rank.games", Tr("Games Completed"), GamesRank);
        AddRankEntry(entries, pinned, accent, "rank.friends", Tr("Friends"), FriendsRank);
        AddRankEntry(entries, pinned, accent, "rank.regional", Tr("Your Country"), RegionalRank);

        return entries;
    }

    /// <summary>
    /// Adds one current-rank entry unless the rank is missing or the id is already pinned.
    /// </summary>
    private void AddRankEntry(List<ShowcasePickerEntry> entries, HashSet<string> already,
        Color accent, string id, string boardName, long? rank)
    {
        // This rejects a null rank as well as zero or negative ranks. Example: rank 1234 gives the
        // picker detail "Currently #1,234" and the stored detail "Reached #1,234", with the
        // separator set by the current culture.
        if (rank is not > 0) return;
        if (already.Contains(id)) return;

        // The formatted rank rides along so a pin can keep it after the player
        // has climbed past and the live rank has moved on.
        var rankText = "#" + rank.Value.ToString("N0");
        entries.Add(new ShowcasePickerEntry(
            id, boardName, Tr("Currently") + " " + rankText, string.Empty, accent, PinDetail: Tr("Reached") + " " + rankText));
    }

    /// <summary>
    /// A null key is treated as empty and falls to the generic "Leaderboard" label, as does any
    /// unknown key.
    /// </summary>
    private string BoardDisplayName(string boardKey) => (boardKey ?? string.Empty) switch
    {
        "gs_alltime" => Tr("Most GameScore"),
        "cr_current" => Tr("Wealth"),
        "completed" => Tr("Games Completed"),
        "friends" => Tr("Friends"),
        "regional" => Tr("Your Country"),
        _ => Tr("Leaderboard"),
    };

    private ObservableCollection<TrophyShowcaseSlot> CurrentShelf(ShowcaseSlotKind kind) => kind switch
    {
        ShowcaseSlotKind.Challenge => ShowcaseChallenges,
        ShowcaseSlotKind.LeaderboardRank => ShowcaseRanks,
        _ => ShowcaseAchievements,
    };

    public ICommand PickShowcaseEntryCommand => _pickShowcaseEntryCommand ??= new RelayCommand(async parameter =>
    {
        if (parameter is not ShowcasePickerEntry entry) return;

        // The kind is read before the picker closes, so it is the category from when the picker
        // was opened.
        var kind = _showcasePickerKind;

        // The picker closes first, so the panel is gone even if the store call below throws.
        IsShowcasePickerOpen = false;
        ShowcasePickerEntries.Clear();
        OnChanged(nameof(ShowcasePickerIsEmpty));

        try
        {
            // The store receives the entry's title, its DetailForPin and its icon. An empty icon
            // key is stored as null, which BuildShelf turns back into an empty string.
            await ShowcaseSelectionStore.PinAsync(kind, new ShowcasePin
            {
                Kind = kind,
                ItemId = entry.ItemId,
                DisplayName = entry.Title,
                Detail = entry.DetailForPin,
                IconKey = string.IsNullOrEmpty(entry.IconKey) ? null : entry.IconKey,
            });

            // Reloading rebuilds all three shelves from the store, so the new pin shows in its
            // slot.
            await LoadShowcaseAsync();
        }
        catch { /* never let a pin take the page down */ }
    });

    /// <summary>A trophy room slot asking to be emptied (X on a filled slot).</summary>
    public ICommand UnpinShowcaseCommand => _unpinShowcaseCommand ??= new RelayCommand(async parameter =>
    {
        if (parameter is not TrophyShowcaseSlot slot) return;
        // Empty slots carry no item id, so pressing X on one does nothing.
        if (!slot.IsFilled || string.IsNullOrWhiteSpace(slot.ItemId)) return;

        try
        {
            await ShowcaseSelectionStore.UnpinAsync(slot.Kind, slot.ItemId);
            await LoadShowcaseAsync();
        }
        catch { /* never let an unpin take the page down */ }
    });
}
