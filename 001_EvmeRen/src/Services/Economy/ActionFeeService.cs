/*
 * Holds the credit price of each chargeable action and runs the balance check and charge for it.
 * Some prices are fixed literals. The rest go through Fee, which asks the remote-config provider
 * for a keyed override and falls back to the literal. Because the properties are
 * expression-bodied, that lookup runs on every read. TryChargeAsync loads the wallet, refuses with
 * a message when credits fall short, then spends through the gatekeeper service. CanAffordAsync
 * runs the same check without spending, and Format and Label build the amount text shown in
 * messages.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Economy;

public static class ActionFeeService
{
    /// <summary>
    /// Returns fallback when the service container or the provider is absent, or when any step
    /// throws, so a price always resolves. For example, with no provider registered,
    /// RemoveCompletion reads 50.
    /// </summary>
    private static long Fee(string key, long fallback)
    {
        try
        {
            IRemoteConfigProvider rc = App.Services?.GetService<IRemoteConfigProvider>();
            return rc != null ? rc.GetLong(key, fallback) : fallback;
        }
        catch
        {
            return fallback;
        }
    }
    /// <summary>
    /// These prices ignore remote config. The Fee-backed ones are resolved again on each read, so
    /// two reads in one flow can differ if the config changes between them.
    /// </summary>
    public static long CreateJournalEntry => 2L;
    public static long DuplicateJournalEntry => 5L;
    public static long AddImageToJournal => 1L;
    public static long CreateStickyNote => 2L;
    public static long ChangeStickyColor => 1L;
    public static long PopOutStickyNote => 2L;
    public static long ChangeSpineColor => 1L;
    public static long AddToBacklog => 1L;
    public static long PickRandomBacklog => 1L;
    public static long ExportBacklog => 10L;
    public static long EditCoverArt => Fee("fee.edit_cover_art", 5L);
    public static long EditLogo => 5L;
    public static long EditGameTitle => 1L;
    public static long TranslateDescription => Fee("fee.translate_description", 25L);
    public static long FetchNewDescription => Fee("fee.fetch_new_description", 5L);
    public static long DeleteGame => Fee("fee.delete_game", 10L);
    public static long ImportRetroGame => 1L;
    public static long MarkComplete => Fee("fee.mark_complete", 250L);
    public static long EditCompletion => Fee("fee.edit_completion", 5L);
    public static long RemoveCompletion => Fee("fee.remove_completion", 50L);
    public static long UndoCompletion => Fee("fee.undo_completion", 50L);
    public static long RerollDailyChallenge => Fee("fee.reroll_daily_challenge", 100L);
    public static long BoostXP24h => Fee("fee.boost_xp_24h", 1000L);
    public static long BoostXP7d => Fee("fee.boost_xp_7d", 5000L);
    public static long RenameProfile => Fee("fee.rename_profile", 50L);
    public static long PromoteSpotlightClip => Fee("fee.promote_spotlight_clip", 100L);
    public static long CustomBadge => Fee("fee.custom_badge", 500L);
    public static long ProfileFrame => Fee("fee.profile_frame", 500L);
    public static long EmotePack => Fee("fee.emote_pack", 250L);
    /// <summary>
    /// Order matters: the wallet service must exist, the balance must cover the amount, and only
    /// then is the gatekeeper required. A missing gatekeeper therefore throws
    /// InvalidOperationException instead of showing a message. Returns true only after
    /// SpendCreditsAsync completes; its failures show a message and return false.
    /// </summary>
    public static async Task<bool> TryChargeAsync(long amount, string actionId, string description)
    {
        WalletService walletService = App.Services.GetService<WalletService>();
        PointsGatekeeperService gatekeeper = App.Services.GetService<PointsGatekeeperService>();
        if (walletService == null)
        {
            DarkMessageBox.Show(LocalizationManager.Tr("EvmeRen is still starting up. Give it a moment and try again."), LocalizationManager.Tr("Not ready yet"));
            return false;
        }
        var wallet = await walletService.LoadAsync();
        // The check uses the locally loaded wallet. An amount of 0 passes whenever credits aren't
        // negative, and it is still passed on to SpendCreditsAsync.
        if (wallet.CurrentCredits < amount)
        {
            DarkMessageBox.Show(string.Format(LocalizationManager.Tr("This action costs {0}. You only have {1}."), Format(amount), Format(wallet.CurrentCredits)), LocalizationManager.Tr("Insufficient Credits"));
            return false;
        }
        if (gatekeeper == null)
            throw new InvalidOperationException("PointsGatekeeperService not available — DI not configured.");
        try
        {
            await gatekeeper.SpendCreditsAsync(amount, actionId, description);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(string.Format(LocalizationManager.Tr("This action couldn't be charged ({0})."), Format(amount)) + "\n\n" + FriendlyError.For(ex, "ActionFee.Charge"), LocalizationManager.Tr("Charge Failed"));
            return false;
        }
        return true;
    }
    /// <summary>
    /// Same guard as the first half of TryChargeAsync, but it spends nothing. A caller that gets
    /// true still has to charge separately, and the balance can change in between.
    /// </summary>
    public static async Task<bool> CanAffordAsync(long amount)
    {
        WalletService walletService = App.Services?.GetService<WalletService>();
        if (walletService == null)
        {
            DarkMessageBox.Show(LocalizationManager.Tr("EvmeRen is still starting up. Give it a moment and try again."), LocalizationManager.Tr("Not ready yet"));
            return false;
        }
        var wallet = await walletService.LoadAsync();
        if (wallet.CurrentCredits < amount)
        {
            DarkMessageBox.Show(string.Format(LocalizationManager.Tr("This action costs {0}. You only have {1}."), Format(amount), Format(wallet.CurrentCredits)), LocalizationManager.Tr("Insufficient Credits"));
            return false;
        }
        return true;
    }
    /// <summary>
    /// Groups digits with the current culture and appends the CR suffix, e.g. 1234 becomes "1,234
    /// CR" under an English culture.
    /// </summary>
    public static string Format(long amount)
    {
        return $"{amount:N0}{" CR"}";
    }
    /// <summary>
    /// Translates text, then joins it to the formatted amount with a middle dot padded by two
    /// spaces on each side.
    /// </summary>
    public static string Label(string text, long amount)
    {
        return LocalizationManager.Tr(text) + "  ·  " + Format(amount);
    }
}
