using System.Windows.Media;

namespace EvmeRen.ViewModels.Dialogs
{
    /// <summary>
    /// One invited friend marked up for display in the Invite a Friend dialog's
    /// "INVITED" block.
    ///
    /// A plain immutable carrier holding both the invite facts
    /// (<see cref="IsRewarded"/>, <see cref="GotPro"/>, counts) and the display
    /// strings derived from them: the name initials, the avatar brush, the
    /// summary line and the status / chip captions.
    /// </summary>
    public sealed class InvitedFriendItem
    {
        /// <summary>The friend's display name.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>The name initials shown on the avatar ("PK", "MT").</summary>
        public string Initials { get; init; } = string.Empty;

        /// <summary>The avatar fill for this row.</summary>
        public Brush AvatarBrush { get; init; } = Brushes.Gray;

        /// <summary>The number of platforms the friend has linked.</summary>
        public int PlatformsLinked { get; init; }

        /// <summary>The number of games the friend has added.</summary>
        public int GamesAdded { get; init; }

        /// <summary>The premade summary line under the name — e.g. "2 platforms
        /// linked · 3 games added".</summary>
        public string SummaryLine { get; init; } = string.Empty;

        /// <summary>The status pill caption — "Reward delivered" / "Waiting for tier".</summary>
        public string StatusLabel { get; init; } = string.Empty;

        /// <summary>The Pro months tied to this invite.</summary>
        public int ProMonths { get; init; }

        /// <summary>True once the reward for this invite has been delivered.</summary>
        public bool IsRewarded { get; init; }

        /// <summary>True when this invite granted Pro.</summary>
        public bool GotPro { get; init; }

        /// <summary>The status pill render brush.</summary>
        public Brush StatusBrush { get; init; } = Brushes.Gray;

        /// <summary>The progress-bar fill fraction, 0&#x2013;1.</summary>
        public double Progress { get; init; }

        /// <summary>The "+ 500 CR" chip caption; empty when there is no reward
        /// to show (the chip collapses).</summary>
        public string RewardChipText { get; init; } = string.Empty;

        /// <summary>The Pro chip caption; otherwise empty.</summary>
        public string ProChipText { get; init; } = string.Empty;
    }
}
