using System.Text.Json;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Crosshair;
using Xunit;

namespace EvmeRen.Tests.Overlay;

/// <summary>The crosshair's presets, its reticle catalog and the guard's baked title list.</summary>
public class CrosshairTests
{
    [Fact]
    public void A_seeded_preset_survives_the_library_document_round_trip()
    {
        // Picking a reticle seeds the spec; the library stores its saved crosshairs as one JSON list.
        var spec = new CrosshairSpec
        {
            ColorMode = CrosshairColorMode.LinearGradient, PrimaryColorHex = "#FFFF0000", SecondaryColorHex = "#FF0000FF",
            GradientAngle = 45, CycleSeconds = 3, Opacity = 0.8, Id = "a1", Name = "Red dot",
        };
        ReticleSpecSeeder.Seed(spec, ReticleCatalog.ById("ring_and_dot")!);
        var saved = new SavedCrosshair { Id = "a1", Name = "Red dot", Spec = spec, CreatedUtc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

        var json = JsonSerializer.Serialize(new List<SavedCrosshair> { saved });
        var back = Assert.Single(JsonSerializer.Deserialize<List<SavedCrosshair>>(json)!);

        Assert.Equal(saved.CreatedUtc, back.CreatedUtc);
        Assert.Equal(JsonSerializer.Serialize(spec), JsonSerializer.Serialize(back.Spec));
        Assert.Equal("ring_and_dot", back.Spec.ReticleId);
        Assert.Equal(CrosshairColorMode.LinearGradient, back.Spec.ColorMode);
    }

    [Fact]
    public void Catalog_ids_are_unique_and_every_entry_sits_in_a_listed_category()
    {
        Assert.Equal(134, ReticleCatalog.All.Count);   // the count the Crosshair store page advertises
        Assert.Equal(ReticleCatalog.All.Count, ReticleCatalog.All.Select(d => d.Id.ToLowerInvariant()).Distinct().Count());
        Assert.All(ReticleCatalog.All, d => Assert.Contains(d.Category, ReticleCatalog.Categories));
        Assert.Equal(ReticleCatalog.All.Count, ReticleCatalog.Categories.Sum(c => ReticleCatalog.ByCategory(c).Count));
    }

    [Theory]
    [InlineData("classic_cross")]   // the default, and the library's first seed
    [InlineData("precision_dot")]
    [InlineData("ring_and_dot")]
    [InlineData("t_shape")]
    [InlineData("duplex")]
    public void The_library_seed_reticles_exist(string id)
    {
        Assert.Equal(id, ReticleCatalog.ById(id.ToUpperInvariant())?.Id);
    }

    [Fact]
    public void Lookups_of_blank_or_unknown_ids_give_nothing_and_the_fallback_is_the_classic_cross()
    {
        Assert.Null(ReticleCatalog.ById(""));
        Assert.Null(ReticleCatalog.ById("no_such_reticle"));
        Assert.Empty(ReticleCatalog.ByCategory(" "));
        Assert.Empty(ReticleCatalog.ByCategory("Rings"));
        Assert.Equal("classic_cross", ReticleCatalog.Fallback.Id);
    }

    [Fact]
    public void Seeding_replaces_what_the_previous_reticle_left_on_the_spec()
    {
        var spec = new CrosshairSpec();
        ReticleSpecSeeder.Seed(spec, ReticleCatalog.ById("precision_dot")!);
        Assert.True(spec.DotEnabled);

        var cross = ReticleCatalog.ById("classic_cross")!;
        ReticleSpecSeeder.Seed(spec, cross);
        var fresh = new CrosshairSpec();
        ReticleSpecSeeder.Seed(fresh, cross);

        Assert.Equal(JsonSerializer.Serialize(fresh), JsonSerializer.Serialize(spec));
        Assert.False(spec.DotEnabled);
    }

    [Fact]
    public void The_guard_list_is_keyed_by_unique_names_and_matches_process_names()
    {
        var titles = CrosshairGuardCatalog.Titles;
        Assert.Equal(titles.Count, titles.Select(t => t.Name.ToLowerInvariant()).Distinct().Count());
        Assert.All(titles, t =>
        {
            Assert.NotEmpty(t.ExeNames);
            Assert.All(t.ExeNames, exe => Assert.False(exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)));
            Assert.NotEqual(GuardTier.Allowed, t.Tier);
        });
    }

    [Fact]
    public void The_guard_reason_names_the_game_and_offers_the_opt_in_only_for_tier_3()
    {
        var tier3 = new GuardedTitle { Name = "Apex Legends", AntiCheat = "Easy Anti-Cheat", Tier = GuardTier.Tier3 };
        var tier1 = new GuardedTitle { Name = "VALORANT", Tier = GuardTier.Tier1 };

        var t3 = CrosshairGuardReasonText.Describe(tier3);
        var t1 = CrosshairGuardReasonText.Describe(tier1);

        Assert.Contains("Apex Legends", t3);
        Assert.Contains("Easy Anti-Cheat", t3);
        Assert.Contains("choose to show it", t3);
        Assert.Contains("VALORANT", t1);
        Assert.DoesNotContain("choose to show it", t1);
        Assert.Equal(string.Empty, CrosshairGuardReasonText.Describe(null));
    }
}
