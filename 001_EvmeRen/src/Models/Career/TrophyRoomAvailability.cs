/*
 * Maps artifact keys to trophy rooms and reports open rooms; only the Armory is open, and only
 * ordinals 0 to 59 map to it.
 */
namespace EvmeRen.Models.Career;

public sealed record TrophyObjectLoreEntry(string Category, string Story, double FindRate);

public static class TrophyRoomAvailability
{
    public static bool IsOpen(TrophyRoomId room) => room == TrophyRoomId.Armory;

    public static TrophyRoomId? RoomOf(string artifactKey)
    {
        int ord = ArtifactOrdinals.Of(artifactKey);
        // A negative ordinal marks an unknown key, which has no room.
        if (ord < 0) return null;
        if (ord >= 0 && ord <= 59) return TrophyRoomId.Armory;
        return null;
    }

    public static bool IsInOpenRoom(string artifactKey)
    {
        TrophyRoomId? r = RoomOf(artifactKey);
        return r.HasValue && IsOpen(r.Value);
    }
}
