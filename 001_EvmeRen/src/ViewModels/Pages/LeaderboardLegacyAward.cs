/*
 * Immutable record for one leaderboard award, compared by value across all seven fields.
 */
using System;

namespace EvmeRen.ViewModels.Pages;

public sealed record LeaderboardLegacyAward(
    string BoardKey,
    string Title,
    string AwardKind,
    long PeakValue,
    DateTime FirstAchievedUtc,
    string IconKey,
    bool StillHolding);
