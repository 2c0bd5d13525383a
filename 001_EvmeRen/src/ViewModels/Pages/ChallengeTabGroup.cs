/*
 * Groups a read-only list of daily challenges with a theme key, label and icon key.
 */
using EvmeRen.Helpers.Localization;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Pages;

public sealed record ChallengeTabGroup(
    string ThemeKey,
    string Label,
    string IconKey,
    IReadOnlyList<DailyChallenge> Items);
