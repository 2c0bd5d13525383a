using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// True when a platform pill is the one currently shown on the card. Bound with the owning
/// card and the pill's record.
///
/// The pill is selected when it is the owning card itself (matched by object identity), or
/// when it is a member of the owner's group (again by object identity) whose platform pill key
/// equals the owner's (case-insensitive). Anything else is not selected.
/// </summary>
public sealed class PlatformPillSelectedConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing bindings, or items that are not GameData, mean the pill is not selected.
        if (values == null || values.Length < 2) return false;

        var owner = values[0] as GameData;
        var pill = values[1] as GameData;
        if (owner == null || pill == null) return false;

        // Equality is checked by identity, not by value, so a copy of the owner will not count as
        // the owner.
        if (ReferenceEquals(owner, pill)) return true;

        var members = owner.GroupMembers;
        if (members == null || members.Count == 0) return false;

        var inGroup = false;
        foreach (var m in members)
        {
            if (ReferenceEquals(m, pill)) { inGroup = true; break; }
        }
        // A pill outside the owner's group is never selected, even if its key matches.
        if (!inGroup) return false;

        // A null key counts as empty, so two pills with no key are treated as equal.
        return string.Equals(owner.PlatformPillKey ?? string.Empty,
            pill.PlatformPillKey ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException("PlatformPillSelectedConverter is one-way only.");
}
