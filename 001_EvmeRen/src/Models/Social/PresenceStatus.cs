/*
 * Four presence states, with Online as 0 and so the default.
 */
namespace EvmeRen.Models.Social
{
    public enum PresenceStatus { Online, Away, Invisible, Offline }
}
