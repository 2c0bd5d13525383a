namespace EvmeRen.Models.Referrals;

/// <summary>One row in the Referrals screen's "Friends List".</summary>
public sealed record ReferralFriend(
    string Name,
    int PlatformsLinked,
    int GamesAdded,
    string Status,
    bool IsRewarded,
    bool GotPro,
    int ProMonths);
