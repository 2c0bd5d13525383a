using System.Collections.Generic;
using EvmeRen.Models.Referrals;

namespace EvmeRen.Services.Server;

/// <summary>
/// The signed-in account's referral state from <c>/api/referrals/me</c>: the share link,
/// the reward per invite and its caps, what has been earned so far and the invited friends.
/// </summary>
public sealed record ReferralSnapshot(
    string ShareUrl,
    int RewardPerInvite,
    int GsPer,
    int XpPer,
    int MaxInvites,
    int CrCap,
    int InvitesRewarded,
    int CrEarned,
    int GsEarned,
    int XpEarned,
    int ProMonthsStacked,
    IReadOnlyList<ReferralFriend> Friends);
