/*
 * Holds an external port and IP address, set only during object initialization.
 */
namespace EvmeRen.Helpers.Net;

public sealed class UpnpMapping
{
    public int ExternalPort
    {
        get;
        init;
    }
    public string ExternalIp
    {
        get;
        init;
    } = "";
}
