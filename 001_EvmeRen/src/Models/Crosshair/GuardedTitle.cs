using System.Collections.Generic;

namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// One title on the guard list, in enough detail to drive both the
    /// gameplay-facing warning and the developer's own audit panel from
    /// the same data.
    ///
    /// Kept as plain data rather than an enum so the list can grow
    /// without a recompile-only change.
    /// </summary>
    public sealed class GuardedTitle
    {
        /// <summary>Display name as the user knows the game.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Lower-cased stable key: the name with spaces replaced by underscores
        /// and colons removed.
        /// </summary>
        public string Key => Name.ToLowerInvariant().Replace(" ", "_").Replace(":", string.Empty);

        /// <summary>
        /// Every process name the title is known to ship under.
        /// </summary>
        public IReadOnlyList<string> ExeNames { get; set; } = new List<string>();

        /// <summary>
        /// Anti-cheat family in play, so the warning can be specific about
        /// what is being objected to rather than just naming the game.
        /// </summary>
        public string AntiCheat { get; set; } = string.Empty;

        /// <summary>One line on why it is guarded, shown in the dev panel.</summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Which treatment applies.
        /// </summary>
        public GuardTier Tier { get; set; }
    }

    /// <summary>
    /// Outcome of checking the running processes. A new instance means "nothing guarded", with Tier
    /// Allowed and Title null.
    /// </summary>
    public sealed class GuardVerdict
    {
        /// <summary>True when the running process set included a guarded title.</summary>
        public bool IsGuarded => Tier != GuardTier.Allowed;

        /// <summary>
        /// IsGuarded is derived only from Tier. Setting Tier alone decides the verdict, and Title
        /// is not checked against it.
        /// </summary>
        public GuardTier Tier { get; set; } = GuardTier.Allowed;

        /// <summary>The specific title that triggered it, null when not guarded.</summary>
        public GuardedTitle? Title { get; set; }
    }
}
