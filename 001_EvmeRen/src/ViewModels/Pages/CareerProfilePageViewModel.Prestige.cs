/*
 * Builds the prestige showcase on the Level & Wallet tab from EffectivePrestigeTier, the larger of
 * the stored tier and the tier implied by the current level, and fills PrestigeSlots with one
 * entry per tier. The rank text, emblem key, opacity and blurb are computed properties.
 * RefreshPrestigeShowcase must therefore be called after level or tier changes to rebuild the
 * slots and raise them. The file also shows a quest hint until EasterEggService reports quest
 * progress, and refreshes it when an egg is discovered.
 */
using System.Windows;
using SkiaSharp;

namespace EvmeRen.ViewModels.Pages;

// Prestige showcase card: emblem + tier number on the Level & Wallet tab.
public sealed partial class CareerProfilePageViewModel
{
    // ---- Prestige showcase (rank card above the level shelf) ----
    public int EffectivePrestigeTier
    {
        get
        {
            // A negative stored tier counts as 0 and the larger value wins. A stored tier of 1
            // with a level that maps to 2 gives 2, and the level never lowers a stored tier.
            var stored = PrestigeTier < 0 ? 0 : PrestigeTier;
            var fromLevel = EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(Level);
            return fromLevel > stored ? fromLevel : stored;
        }
    }

    /// <summary>
    /// Tier 0 or less shows the not-yet text, PrestigeMaxTier or above shows MASTER, and anything
    /// in between shows the tier against the maximum.
    /// </summary>
    public string PrestigeRankText => EffectivePrestigeTier <= 0
        ? L("NOT YET PRESTIGED")
        : EffectivePrestigeTier >= PrestigeMaxTier
            ? L("MASTER")
            : string.Format(L("TIER {0} / {1}"), EffectivePrestigeTier, PrestigeMaxTier);

    /// <summary>
    /// Before the first prestige the tier 1 emblem is shown, dimmed to 30% opacity.
    /// </summary>
    public string PrestigeShowcaseKey => EmblemKeyForTier(EffectivePrestigeTier <= 0 ? 1 : EffectivePrestigeTier);
    public double PrestigeShowcaseOpacity => EffectivePrestigeTier <= 0 ? 0.3 : 1.0;

    // Tier title for the badge; before the first prestige it shows the tier 1 title.
    public string PrestigeTierTitle => EvmeRenTitleForTier(EffectivePrestigeTier < 1 ? 1 : EffectivePrestigeTier);

    public string PrestigeTierSubtitle => PrestigeNumberLabel(EffectivePrestigeTier);

    private string EvmeRenTitleForTier(int tier) => EvmeRen.Helpers.PrestigeTitleHelper.Title(tier);

    /// <summary>
    /// Tiers below 1 are labelled PRESTIGE 1, and tiers at or above the maximum PRESTIGE MASTER.
    /// </summary>
    private string PrestigeNumberLabel(int tier) => tier >= PrestigeMaxTier ? L("PRESTIGE MASTER") : string.Format(L("PRESTIGE {0}"), tier < 1 ? 1 : tier);

    /// <summary>
    /// The next prestige level is looked up for the tier after the effective one; at the maximum no
    /// next level is shown.
    /// </summary>
    public string PrestigeShowcaseSub => EffectivePrestigeTier >= PrestigeMaxTier
        ? L("Every prestige emblem earned")
        : string.Format(L("Level {0} - next prestige at level {1}"), Level, EvmeRen.Helpers.CareerXpHelper.LevelForPrestige(EffectivePrestigeTier + 1));

    public string PrestigeUnlockedSummary => string.Format(L("{0} / {1}"), EffectivePrestigeTier, PrestigeMaxTier);

    public string PrestigeTabBlurb => EffectivePrestigeTier <= 0
        ? L("Reach level 56 to prestige for the first time. Your level never resets and it has no maximum - each prestige simply earns you a permanent emblem that sits beside your name everywhere in EvmeRen, plus a Prestige Token to spend in the store. Your XP, Credits, GameScore and achievements are never touched.")
        : L("Every prestige earns a new emblem beside your name. Your lifetime XP, Credits, GameScore and achievements carry over untouched -- only your visible rank resets.");

    public bool HasAnyPrestige => EffectivePrestigeTier > 0;

    /// <summary>
    /// Slots and the level shelf are rebuilt before the notices, so bindings read the new state.
    /// </summary>
    public void RefreshPrestigeShowcase()
    {
        BuildPrestigeSlots();
        RefreshLevelShelf();
        OnChanged(nameof(EffectivePrestigeTier));
        OnChanged(nameof(PrestigeRankText));
        OnChanged(nameof(PrestigeTierTitle));
        OnChanged(nameof(PrestigeTierSubtitle));
        OnChanged(nameof(PrestigeShowcaseKey));
        OnChanged(nameof(PrestigeShowcaseOpacity));
        OnChanged(nameof(PrestigeShowcaseSub));
        OnChanged(nameof(PrestigeUnlockedSummary));
        OnChanged(nameof(PrestigeTabBlurb));
        OnChanged(nameof(HasAnyPrestige));
    }

    // Every tier's emblem is always listed, each flagged unlocked or locked, so the
    // prestige journey always shows the full set of emblems to chase.
    private void BuildPrestigeSlots()
    {
        // Cleared first so repeated refreshes don't add duplicate slots. At effective tier 2,
        // slots 1 and 2 are unlocked and slot 2 is current; at tier 0 none is unlocked or current.
        PrestigeSlots.Clear();
        int effective = EffectivePrestigeTier;
        for (int tier = 1; tier <= PrestigeMaxTier; tier++)
        {
            bool unlocked = tier <= effective;
            bool current = tier == effective;
            string title = EvmeRenTitleForTier(tier);
            PrestigeSlots.Add(new PrestigeSlotItem(
                tier: tier,
                emblemKey: EmblemKeyForTier(tier),
                isUnlocked: unlocked,
                // Badge title is the real tier title even for locked slots.
                displayName: title,
                toolTipText: title + "  -  " + PrestigeNumberLabel(tier) + "  -  " + (unlocked ? L("Unlocked") : L("Locked")),
                isCurrent: current));
        }
    }

    /// <summary>
    /// Tier 3 gives prestige_emblem_3; any tier at or above PrestigeMaxTier shares the master
    /// emblem key.
    /// </summary>
    private static string EmblemKeyForTier(int tier) =>
        tier >= PrestigeMaxTier ? "prestige_emblem_master" : "prestige_emblem_" + tier;

    // -------------------------------------------------------------------
    // Easter-egg quest hint: shown until the player has made any quest progress.
    public System.Windows.Visibility QuestHintVisibility
    {
        get
        {
            try
            {
                // A missing service or any exception keeps the hint visible.
                var svc = App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>();
                if (svc == null) return Visibility.Visible;
                return svc.QuestProgress > 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { return Visibility.Visible; }
        }
    }

    private void InitQuestHint()
    {
        // The flag is set only after the handler is attached, so a later call retries if the
        // service was missing.
        if (_questHintSubscribed) return;
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>();
            if (svc == null) return;
            svc.EggDiscovered += OnQuestHintEggDiscovered;
            _questHintSubscribed = true;
        }
        catch { }
    }

    private void OnQuestHintEggDiscovered(EvmeRen.Services.EasterEggs.EasterEggDef def, bool alreadyFound)
    {
        try
        {
            // The notice is queued through _ui.BeginInvoke rather than raised directly; a null _ui
            // raises nothing.
            _ui?.BeginInvoke(new Action(() => OnChanged(nameof(QuestHintVisibility))));
        }
        catch { /* best-effort */ }
    }
}
