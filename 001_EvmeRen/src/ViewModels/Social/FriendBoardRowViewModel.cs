#nullable enable
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    /// <summary>One row of the friends' leaderboard on the social page.</summary>
    public sealed class FriendBoardRowViewModel : SocialObservableObject
    {
        private readonly FriendBoardRow _row;

        public FriendBoardRowViewModel(FriendBoardRow row)
        {
            _row = row ?? new FriendBoardRow();
        }

        public int Rank => _row.Rank;
        public string RankText => "#" + _row.Rank;
        public string PublicId => _row.PublicId;
        public string DisplayName => _row.DisplayName;
        public string? AvatarPath => _row.AvatarPath;
        public int Level => _row.Level;
        public long Score => _row.Score;
        public string ScoreText => _row.Score.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        public bool IsSelf => _row.IsSelf;
        public bool IsPro => _row.IsPro;
        public bool IsFounder => _row.IsFounder;
        public int Prestige => _row.Prestige;
    }
}
