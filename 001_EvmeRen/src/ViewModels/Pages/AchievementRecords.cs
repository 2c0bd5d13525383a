using System;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Tuile read-only d'un succès du catalogue complet.
    ///
    /// <para>Contrat :</para>
    /// <list type="bullet">
    ///   <item>Statuts : locked / unlocked / claimable / claimed.</item>
    ///   <item>Succès confidentiels verrouillés affichés en mode sécurisé.</item>
    /// </list>
    /// </summary>
    public sealed record AchievementTile(
        string Key,
        string Name,
        string Description,
        string IconGlyph,
        // "locked" | "unlocked" | "claimable" | "claimed"
        string State,
        long RewardCr,
        long RewardXp,
        long RewardGs,
        DateTime? UnlockedUtc,
        double? GlobalUnlockPercent)
    {
        // ── Confidentialité (succès DARK) ──
        // Liste centralisée des clés à traiter comme DARK pour la vue d'info
        // uniquement. Tant qu'ils sont verrouillés, ces succès apparaissent en
        // mode sécurisé : description, pourcentage et détail cachés.
        private static readonly System.Collections.Generic.HashSet<string> DarkKeys = BuildDarkKeys();

        /// <summary>
        /// Built once when the type is first used; the sets are not refreshed afterwards, so
        /// definitions added later are not picked up.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> BuildDarkKeys()
        {
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "SPEND_10000C", "JOURNAL_1000", "STICKY_1000",
                "ADD_2500_GAMES", "ADD_5000_GAMES", "ADD_7500_GAMES", "ADD_10000_GAMES", "ADD_15000_GAMES", "ADD_20000_GAMES",
                "THE_COMPLETIONIST", "LEVEL_500", "COMPLETED_500", "PLAY_1000H", "LAUNCH_5000", "SPEND_50000C",
                "UNINSTALL_100", "CHALLENGE_TOTAL_100", "PLATFORM_MASTER_STEAM",
                "EVMEREN_CONNECTOR", "STREAM_MARATHON_24H", "STREAM_MONTH_TOTAL", "STREAM_MULTI_PLATFORM",
                "INVITE_100_FRIENDS",
                "PSN_ONLY_LIBRARY", "PSN_TRIPLE_CROWN", "PSN_PLATINUM_RUSH", "PSN_SAME_DAY_PLATINUM",
                "PSN_THE_LONG_GAME", "PSN_FIVE_YEAR_VETERAN", "PSN_FULL_HOUSE", "PSN_PLATINUM_1000",
                "VIDEO_WATCH_100K", "PULSE_READ_25K"
            };
            // Easter egg and Armory set keys are merged into the same case-insensitive set, so a
            // key listed in more than one source is stored once and matches whatever its casing.
            foreach (var k in EvmeRen.Services.EasterEggs.EasterEggDefinitions.ConfidentialKeys) set.Add(k);
            // Les succès de sets Armory complets sont eux aussi confidentiels.
            foreach (var k in EvmeRen.Services.Career.ArmorySetAchievementDefinitions.Keys) set.Add(k);
            return set;
        }

        // Detection plateforme : un succes est "platform" si sa clé finit
        // par _CONNECTED (steam/epic/gog/xbox/ea/psn/discord) ou si sa clé
        // est PLATFORM_MASTER_<PLATFORM> (steam/epic/gog/xbox/ea).
        public string? PlatformKey
        {
            get
            {
                // Upper-casing first makes the match case-insensitive, consistent with the
                // OrdinalIgnoreCase sets; PSN and Discord only have a _CONNECTED form, so
                // PLATFORM_MASTER_PSN yields null.
                var k = Key.ToUpperInvariant();
                return k switch
                {
                    "STEAM_CONNECTED"     or "PLATFORM_MASTER_STEAM" => "steam",
                    "EPIC_CONNECTED"      or "PLATFORM_MASTER_EPIC"  => "epic",
                    "GOG_CONNECTED"       or "PLATFORM_MASTER_GOG"   => "gog",
                    "XBOX_CONNECTED"      or "PLATFORM_MASTER_XBOX"  => "xbox",
                    "EA_CONNECTED"        or "PLATFORM_MASTER_EA"    => "ea",
                    "PSN_CONNECTED"                                  => "psn",
                    "DISCORD_CONNECTED"                              => "discord",
                    _                                                => null
                };
            }
        }

        /// <summary>
        /// True only for the keys matched in PlatformKey; every other key gives null.
        /// </summary>
        public bool IsPlatform => PlatformKey != null;

        /// <summary>
        /// Key lookup ignores case because DarkKeys uses OrdinalIgnoreCase.
        /// </summary>
        public bool IsDark => DarkKeys.Contains(Key);

        /// <summary>vrai si succès DARK ET encore verrouillé. Sert à masquer la description / gains en mode sécurisé.</summary>
        public bool IsConfidentialLocked => IsDark && State == "locked";

        /// <summary>Inverse de IsConfidentialLocked — utilisé pour piloter la visibilité XAML du bloc détail.</summary>
        public bool ShowFullDetail => !IsConfidentialLocked;

        /// <summary>
        /// Clés des succès "Set complet" de l'Armory.
        /// Ces succès n'ont jamais de bouton "Réclamer".
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ArmorySetKeys = BuildArmorySetKeys();

        /// <summary>
        /// Built from the same source as the Armory part of DarkKeys, so every key here is also
        /// DARK.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> BuildArmorySetKeys()
        {
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var k in EvmeRen.Services.Career.ArmorySetAchievementDefinitions.Keys) set.Add(k);
            return set;
        }

        /// <summary>
        /// Lookup ignores case.
        /// </summary>
        public bool IsArmorySetAchievement => ArmorySetKeys.Contains(Key);

        /// <summary>
        /// vrai uniquement si le succes est en attente de
        /// reclamation manuelle ("claimable"). Pour les sets Armory,
        /// on force false.
        /// </summary>
        public bool ShowClaimButton =>
            string.Equals(State, "claimable", System.StringComparison.OrdinalIgnoreCase)
            && !IsArmorySetAchievement;

        /// <summary>
        /// Same value as ShowClaimButton, so Armory set achievements are never pending.
        /// </summary>
        public bool IsPendingClaim => ShowClaimButton;

        /// <summary>
        /// Armory set achievements in state "claimable" never get a claim button, so they show the
        /// claimed label instead; without this clause they would show neither.
        /// </summary>
        public bool ShowClaimedLabel =>
            string.Equals(State, "claimed",   System.StringComparison.OrdinalIgnoreCase)
            || (string.Equals(State, "claimable", System.StringComparison.OrdinalIgnoreCase) && !ShowClaimButton);

        /// <summary>
        /// Partage possible pour tout succes non verrouille.
        /// Les succes verrouilles ou confidentiels restent non partageables.
        /// </summary>
        public bool CanShare =>
            !IsConfidentialLocked
            && !string.Equals(State, "locked", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any state other than "locked" counts as unlocked, including "claimable", "claimed" and
        /// unknown values.
        /// </summary>
        public bool IsUnlocked
            => !string.Equals(State, "locked", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Compared ignoring case, unlike IsConfidentialLocked, which requires exactly "locked".
        /// </summary>
        public bool IsLocked
            => string.Equals(State, "locked", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Opacité des tuiles : 50 % pour les succès verrouillés.
        /// </summary>
        public double TileOpacity => IsLocked ? 0.5 : 1.0;

        /// <summary>
        /// Order of the checks matters: a DARK key is always "dark" even if it also appears in the
        /// explicit list or has a high RewardCr. Otherwise RewardCr decides: 250 or more gives
        /// "gold", 75 to 249 "silver", below 75 "normal" (e.g. 100 gives "silver").
        /// </summary>
        public string Tier => IsDark
            ? "dark"
            : string.Equals(Key, "ADD_1000_GAMES", System.StringComparison.OrdinalIgnoreCase)
              ? "gold"
            : string.Equals(Key, "JOURNAL_500", System.StringComparison.OrdinalIgnoreCase)
              ? "gold"
            : string.Equals(Key, "JOURNAL_100", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "JOURNAL_250", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "STICKY_500", System.StringComparison.OrdinalIgnoreCase)
              ? "gold"
            : string.Equals(Key, "STICKY_100", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "STICKY_250", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "INVITE_15_FRIENDS", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "INVITE_20_FRIENDS", System.StringComparison.OrdinalIgnoreCase)
              ? "silver"
            : string.Equals(Key, "INVITE_25_FRIENDS", System.StringComparison.OrdinalIgnoreCase)
              ? "gold"
            : string.Equals(Key, "INVITE_50_FRIENDS", System.StringComparison.OrdinalIgnoreCase)
              ? "gold"
            : RewardCr >= 250 ? "gold" : RewardCr >= 75 ? "silver" : "normal";

        /// <summary>Palier visuel : "darklocked" pour un succès confidentiel verrouillé, sinon <see cref="Tier"/>.</summary>
        public string VisualTier => IsConfidentialLocked ? "darklocked" : Tier;

        /// <summary>
        /// Platform glyph wins over confidentiality: a platform key that is also DARK and locked
        /// (PLATFORM_MASTER_STEAM) still shows "platform", not "lock".
        /// </summary>
        public string GlyphKind => IsPlatform
            ? "platform"
            : IsConfidentialLocked
                ? "lock"
                : (IsDark ? "hidden" : "trophy");

        // Pourcentage de joueurs ayant débloqué — uniquement si défini et pas masqué
        public bool HasUnlockPercent => !IsConfidentialLocked && GlobalUnlockPercent.HasValue;

        /// <summary>
        /// GlobalUnlockPercent is non-null here because HasUnlockPercent checked HasValue. "0.#"
        /// keeps at most one decimal: 12.34 gives "12.3", 50 gives "50". Returns an empty string
        /// when hidden or unknown.
        /// </summary>
        public string UnlockPercentText => HasUnlockPercent
            ? string.Format(LocalizationManager.Instance["AchStats_PercentUnlocked"], GlobalUnlockPercent!.Value.ToString("0.#"))
            : "";
    }

    /// <summary>
    /// Items is exposed read-only; the record does not copy the list it is given.
    /// </summary>
    public sealed record AchievementGroup(
        string Title,
        string Subtitle,
        System.Collections.Generic.IReadOnlyList<AchievementTile> Items);

    /// <summary>Jeu proche de la completion a 100 %.
    /// <see cref="CoverPath"/> est le chemin de l'image de couverture (peut
    /// etre null).</summary>
    public sealed record CloseToCompletionGame(
        string Name,
        int Unlocked,
        int Total,
        int Percent,
        string? CoverPath,
        GameData Source);
}
