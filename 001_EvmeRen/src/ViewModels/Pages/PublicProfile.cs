/*
 * Immutable positional record holding what a player's public profile shows: identity, level and
 * score totals, leaderboard standing, role flags, rig and video likes, optional stats and a
 * restriction marker.
 */
using System.Collections.Generic;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Parameters up to Legacy are required, and the rest default to false, zero or null, so callers
/// may pass only what they have. The generated value equality compares Legacy and Platforms by list
/// reference, not by their contents.
/// </summary>
public sealed record PublicProfile(
    string PublicId,
    string DisplayName,
    string? AvatarPath,
    string? CountryCode,
    bool OptedOut,
    int Level,
    long GameScore,
    long GameScoreSeasonal,
    long Cr,
    long Xp,
    int CompletedCount,
    long LeaderboardScore,
    long? LeaderboardRank,
    string? EquippedTitle,
    string? TierRingKey,
    bool IsAllTimeNo1,
    IReadOnlyList<LeaderboardLegacyAward> Legacy,
    bool IsPro = false,
    bool IsFounder = false,
    bool IsAdmin = false,
    bool IsModerator = false,
    long TotalGames = 0,
    int Prestige = 0,
    PublicRigView? Rig = null,
    string? CustomizationJson = null,
    IReadOnlyList<string>? Platforms = null,
    string? Presence = null,
    long PrestigeXpBase = 0,
    long RigLikeCount = 0,
    bool RigLikedByMe = false,
    long VideoLikeCount = 0,
    bool VideoLikedByMe = false,
    long? CrEarned = null,
    PublicProfileRanks? Ranks = null,
    long? PlaytimeMinutes = null,
    long? RigScore = null,
    long? FriendCount = null,
    long? RetroGames = null,
    long? AchievementsTotal = null,
    string? Bio = null,
    bool Restricted = false,
    string? RestrictedReason = null);
