namespace EvmeRen.Helpers;

/// <summary>Reads the account role the server hands out ("user", "moderator", "admin", "superuser"), ignoring case.</summary>
public static class StaffRole
{
    public static bool IsAdmin(string? role)
        => string.Equals(role?.Trim(), "admin", StringComparison.OrdinalIgnoreCase)
        || string.Equals(role?.Trim(), "superuser", StringComparison.OrdinalIgnoreCase);

    public static bool IsModerator(string? role)
        => string.Equals(role?.Trim(), "moderator", StringComparison.OrdinalIgnoreCase);

    public static bool IsStaff(string? role) => IsAdmin(role) || IsModerator(role);
}
