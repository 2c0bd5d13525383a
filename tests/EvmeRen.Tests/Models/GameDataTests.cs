using EvmeRen.Models;
using Xunit;

namespace EvmeRen.Tests.Models;

public class GameDataTests
{
    [Theory]
    [InlineData("PSN", " PS5 ", "CUSA00001", "PS5")]   // a stored edition wins over the title id
    [InlineData("PSN", "", "CUSA00001", "PS4")]        // PSN falls back to the title-id prefix
    [InlineData("psn", null, "PPSA01234", "PS5")]
    [InlineData("PSN", null, "ZZZZ00001", "")]         // an unknown prefix tells nothing
    [InlineData("Steam", null, "CUSA00001", "")]       // only PSN reads its title id
    [InlineData("Xbox", "Xbox 360", "123", "Xbox 360")]
    public void EffectivePlatformEdition_prefers_stored_edition_then_psn_title_id(string platform, string? edition, string appId, string expected)
    {
        var g = new GameData { Platform = platform, PlatformEdition = edition!, AppId = appId };
        Assert.Equal(expected, g.EffectivePlatformEdition);
    }

    [Fact]
    public void BuildPillMembers_keeps_first_copy_per_platform_and_console()
    {
        var steam = new GameData { Platform = "Steam" };
        var steam2 = new GameData { Platform = "steam" };
        var ps4 = new GameData { Platform = "PSN", AppId = "CUSA1" };
        var ps5 = new GameData { Platform = "PSN", PlatformEdition = "PS5" };

        var pills = GameData.BuildPillMembers(new[] { steam, null!, ps4, steam2, ps5 });

        Assert.Equal(new[] { steam, ps4, ps5 }, pills);
        Assert.NotEqual(ps4.PlatformPillKey, ps5.PlatformPillKey);
    }

    [Theory]
    [InlineData(" installed ", false, true)]
    [InlineData("INSTALLED", true, false)]   // removed from the library
    [InlineData("NOT INSTALLED", false, false)]
    [InlineData(null, false, false)]
    public void IsCurrentlyInPcGames_needs_installed_status_and_a_row_still_in_the_library(string? status, bool removed, bool expected)
    {
        var g = new GameData { Status = status!, IsRemovedFromLibrary = removed };
        Assert.Equal(expected, g.IsCurrentlyInPcGames);
    }

    [Fact]
    public void StatusChanged_is_raised_for_real_changes_only()
    {
        var g = new GameData();
        var seen = new List<(GameData, string)>();
        EventHandler<GameStatusChangedEventArgs> handler = (_, e) => { if (ReferenceEquals(e.Game, g)) seen.Add((e.Game, e.NewStatus)); };
        GameData.StatusChanged += handler;
        try
        {
            g.Status = "installed";       // first value: a load, not a change
            g.Status = "INSTALLED";       // case only
            g.Status = "NOT INSTALLED";
        }
        finally { GameData.StatusChanged -= handler; }

        Assert.Equal(new[] { (g, "NOT INSTALLED") }, seen);
    }

    [Fact]
    public void PropertyChanged_names_the_member_and_the_computed_members_that_read_it()
    {
        var g = new GameData { Status = "INSTALLED", BacklogPriority = 2 };
        var names = new List<string?>();
        g.PropertyChanged += (_, e) => names.Add(e.PropertyName);

        g.Status = "INSTALLED";           // unchanged: silent
        g.BacklogPriority = 1;
        g.IsBulkSelected = true;

        Assert.Contains(nameof(GameData.BacklogPriority), names);
        Assert.Contains(nameof(GameData.BacklogPrioritySortKey), names);
        Assert.Contains(nameof(GameData.IsBulkSelected), names);
        Assert.DoesNotContain(nameof(GameData.Status), names);
    }

    [Fact]
    public void Added_dates_share_one_value_and_fall_back_to_the_install_date()
    {
        var stamped = new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc);
        var g = new GameData { DateInstalled = "03/01/2024" };
        Assert.Equal(new DateTime(2024, 3, 1), g.AddedToLibraryUtc!.Value.ToLocalTime());

        g.DateAddedUtc = stamped;
        Assert.Equal(stamped, g.AddedTimestampUtc);
        Assert.Equal(stamped, g.AddedToLibraryUtc);
        Assert.Null(new GameData { DateInstalled = "N/A" }.AddedToLibraryUtc);
    }

    [Fact]
    public void CustomTagsArray_splits_trims_and_drops_blanks()
    {
        Assert.Equal(new[] { "rpg", "co-op" }, new GameData { CustomTags = " rpg, ,co-op ," }.CustomTagsArray);
        Assert.Empty(new GameData().CustomTagsArray);
    }

    [Fact]
    public void History_group_gives_siblings_without_the_row_itself()
    {
        var parent = new GameData();
        var child = new GameData();
        var members = new List<GameData> { parent, child };
        parent.HistoryGroupMembers = members;
        child.HistoryGroupMembers = members;
        var solo = new GameData { HistoryGroupMembers = new List<GameData>() };
        solo.HistoryGroupMembers.Add(solo);

        Assert.Equal(new[] { child }, parent.HistorySiblings);
        Assert.True(child.HasHistorySiblings);
        Assert.Equal(2, child.HistoryGroupCount);
        Assert.False(solo.HasHistorySiblings);
        Assert.Equal(1, new GameData().HistoryGroupCount);
    }

    [Theory]
    [InlineData(1, "HIGH", 1)]
    [InlineData(3, "LOW", 3)]
    [InlineData(null, "NONE", 99)]   // no priority sorts last
    public void Backlog_priority_gives_label_and_sort_key(int? priority, string label, int sortKey)
    {
        var g = new GameData { BacklogPriority = priority };
        Assert.Equal(label, g.BacklogPriorityLabel);
        Assert.Equal(sortKey, g.BacklogPrioritySortKey);
    }

    [Fact]
    public void Backlog_hours_label_and_sort_key_use_main_story_first()
    {
        Assert.Equal("12h", new GameData { MainStoryHours = 12, CompletionistHours = 40 }.EffectiveHoursLabel);
        Assert.Equal("40.5h", new GameData { CompletionistHours = 40.5 }.EffectiveHoursLabel);
        Assert.Equal("—", new GameData().EffectiveHoursLabel);
        Assert.Equal(double.MaxValue, new GameData { CompletionistHours = 3 }.BacklogHoursSortKey);
    }

    [Fact]
    public void User_choices_for_background_and_description_are_recorded()
    {
        var g = new GameData { CustomBackgroundImagePath = "data/img/a/background.jpg" };
        g.ApplyUserChosenBackground("mine.png");
        Assert.True(g.HasCustomBackgroundImage);
        Assert.Equal("mine.png", g.CustomBackgroundImagePath);

        g.SetBackgroundImagePathForMigration("moved/mine.png");
        Assert.True(g.HasCustomBackgroundImage);

        g.ClearUserChosenBackground();
        Assert.False(g.HasCustomBackgroundImage);
        Assert.Equal(string.Empty, g.CustomBackgroundImagePath);

        g.ApplyCustomDescription("Translated.");
        Assert.True(g.HasCustomDescription);
        Assert.Equal(new[] { "Translated.", "Translated.", "Translated." }, new[] { g.LongDescription, g.Description, g.BlurbDescription });
    }
}
