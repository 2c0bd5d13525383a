/*
 * Three Steam lists used for discovery: top sellers, new releases and specials.
 */
namespace EvmeRen.Services.Pulse.Discovery
{
    public enum SteamDiscoveryPool { TopSellers, NewReleases, Specials }
}
