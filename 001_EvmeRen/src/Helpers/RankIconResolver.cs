using System;

namespace EvmeRen.Helpers
{
    public static class RankIconResolver
    {
        public enum RankIconKind { Level, Prestige }
        public readonly struct RankIcon
        {
            public RankIconKind Kind { get; }
            public int Index { get; }
            public RankIcon(RankIconKind kind, int index) { Kind = kind; Index = index; }
            /// <summary>
            /// Indices are zero-padded to two digits, e.g. level 7 → level_07.png.
            /// </summary>
            public string PackUri => Kind == RankIconKind.Prestige
                ? "pack://application:,,,/img/prestige/prestige_" + Index.ToString("00") + ".png"
                : "pack://application:,,,/img/levels/level_" + Index.ToString("00") + ".png";
        }
        /// <summary>
        /// Prestige tiers run 1..11 and levels 1..55. These bound both icon indices and parsed
        /// keys.
        /// </summary>
        public const int MasterTier = 11;
        public const int MaxLevel = 55;

        // Tier preview: while a prestige preview is active, every surface
        // resolves through EffectiveTier and shows the previewed tier.
        private static readonly object PreviewSubscribeLock = new();
        private static bool _previewSubscribed;

        /// <summary>Fires after the preview service reports a change, so each
        /// open surface can re-read its state and repaint.</summary>
        public static event Action PreviewChanged;

        /// <summary>Lazily subscribes to ViewAsService.Changed exactly once,
        /// retrying on later calls until the service can be resolved.</summary>
        private static void EnsurePreviewSubscribed()
        {
            // Unlocked fast path; the second check inside the lock stops a duplicate subscription.
            if (_previewSubscribed) return;
            lock (PreviewSubscribeLock)
            {
                if (_previewSubscribed) return;
                try
                {
                    var service = App.Services?.GetService<Services.Economy.ViewAsService>();
                    if (service == null) return; // not built yet — retry next call
                    service.Changed += () =>
                    {
                        try { PreviewChanged?.Invoke(); } catch { }
                    };
                    // Set only after subscribing, so a service that is missing or throws is
                    // retried on the next call.
                    _previewSubscribed = true;
                }
                catch { }
            }
        }

        /// <summary>The previewed tier while a prestige preview is active, else null.</summary>
        private static int? PrestigePreviewOverride()
        {
            EnsurePreviewSubscribed();

            try
            {
                var svc = App.Services?.GetService<Services.Economy.ViewAsService>();
                if (svc != null && svc.IsPreviewingPrestige)
                    return svc.PrestigePreview;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A preview overrides everything. Otherwise the higher of the stored tier (negatives read
        /// as 0) and the tier derived from the level is used, capped at MasterTier. For example,
        /// stored 3, derived 5 → 5; derived 14 → 11.
        /// </summary>
        public static int EffectiveTier(int level, int prestigeTier)
        {
            // The preview shows its own tier regardless of the viewer's real award.
            var preview = PrestigePreviewOverride();
            if (preview is int previewTier) return previewTier;

            var stored = prestigeTier < 0 ? 0 : prestigeTier;
            var derived = CareerXpHelper.PrestigeForLevel(level);
            var effective = derived > stored ? derived : stored;
            return effective > MasterTier ? MasterTier : effective;
        }
        public static RankIcon Resolve(int level, int prestigeTier, string masterChoiceKey = null)
        {
            var previewing = PrestigePreviewOverride().HasValue;
            var effective = EffectiveTier(level, prestigeTier);
            if (effective <= 0)
            {
                // Without prestige, the level is clamped into 1..55. Level 0 shows level_01 and 80
                // shows level_55.
                var idx = level < 1 ? 1 : (level > MaxLevel ? MaxLevel : level);
                return new RankIcon(RankIconKind.Level, idx);
            }
            // The chosen master icon applies only to a real master tier. A preview always shows
            // the previewed tier's own icon.
            if (!previewing && effective >= MasterTier
                && TryParseKey(masterChoiceKey, out var chosen))
                return chosen;
            return new RankIcon(RankIconKind.Prestige, effective);
        }
        /// <summary>Canonical, lowercase, 1-based persisted token — "prestige_03" / "level_12". Kept in one place so every surface persists the same string the pack folder resolves against.</summary>
        public static string IconKey(RankIcon icon) =>
            icon.Kind == RankIconKind.Prestige
                ? "prestige_" + icon.Index.ToString("00")
                : "level_" + icon.Index.ToString("00");
        /// <summary>
        /// Accepts the IconKey format case-insensitively and with surrounding spaces. Out-of-range
        /// indices are rejected, e.g. "prestige_12" or "level_0".
        /// </summary>
        public static bool TryParseKey(string key, out RankIcon icon)
        {
            icon = default;
            if (string.IsNullOrWhiteSpace(key)) return false;
            var k = key.Trim().ToLowerInvariant();
            if (k.StartsWith("prestige_") && int.TryParse(k.Substring("prestige_".Length), out var p)
                && p >= 1 && p <= MasterTier)
            {
                icon = new RankIcon(RankIconKind.Prestige, p);
                return true;
            }
            if (k.StartsWith("level_") && int.TryParse(k.Substring("level_".Length), out var l)
                && l >= 1 && l <= MaxLevel)
            {
                icon = new RankIcon(RankIconKind.Level, l);
                return true;
            }
            return false;
        }
    }
}
