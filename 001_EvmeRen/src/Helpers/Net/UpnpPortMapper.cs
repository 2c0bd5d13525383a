using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Helpers.Net
{
    /// <summary>
    /// Minimal UPnP IGD client used to open the host's peer-listen TCP port on their
    /// router so internet peers can dial straight in. No external
    /// dependencies — talks raw SSDP (UDP multicast) + SOAP (HTTP POST) using only
    /// HttpClient / UdpClient / Regex. Best-effort: if the router doesn't speak
    /// IGD, isn't there, or refuses the mapping, this just returns <c>null</c>.
    /// </summary>
    public static class UpnpPortMapper
    {
        // Shared static HttpClient — SOAP calls are short-lived; reuse is fine.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

        /// <summary>Discover an IGD on the LAN, add a TCP port mapping from <paramref name="port"/>
        /// (external) → <paramref name="internalIp"/>:<paramref name="port"/> (internal), and
        /// return the host's public IPv4 alongside the active mapping. Returns null if any step fails.</summary>
        public static async Task<UpnpMapping?> TryMapPortAsync(int port, string internalIp, CancellationToken ct = default)
        {
            // Any exception from discovery, SOAP or cancellation ends here as null, so callers
            // only ever see a mapping or null, never a throw.
            try
            {
                using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Caps the whole discover, map and IP lookup at 5 seconds even when the caller's
                // token never fires; the inner 3 second HTTP timeout and 3 second SSDP window both
                // fit inside it.
                overall.CancelAfter(TimeSpan.FromSeconds(5));
                var token = overall.Token;

                var (controlUrl, serviceType) = await DiscoverAsync(token).ConfigureAwait(false);
                if (controlUrl == null || serviceType == null) return null;

                // SOAP: AddPortMapping
                bool added = await SoapAddPortMappingAsync(controlUrl, serviceType, port, internalIp, token).ConfigureAwait(false);
                // The external IP is only asked for once the mapping exists, so a returned mapping
                // always means the router accepted AddPortMapping.
                if (!added) return null;

                // SOAP: GetExternalIpAddress
                var externalIp = await SoapGetExternalIpAsync(controlUrl, serviceType, token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(externalIp)) return null;

                // External and internal ports are the same value, since the SOAP body sends this
                // one port for both.
                return new UpnpMapping { ExternalIp = externalIp, ExternalPort = port };
            }
            catch { return null; }
        }

        // ─── SSDP discovery ──────────────────────────────────────────────────

        private static async Task<(string? controlUrl, string? serviceType)> DiscoverAsync(CancellationToken ct)
        {
            // Send M-SEARCH on multicast 239.255.255.250:1900, wait up to ~3s for a reply
            // pointing at a WANIPConnection / WANPPPConnection service. Then fetch the
            // device-description XML and pull the matching <controlURL>.
            try
            {
                // Takes the first SSDP reply with a LOCATION header, so when there are several
                // gateways the one that answers fastest wins.
                var location = await SsdpFindLocationAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(location)) return (null, null);

                using var resp = await Http.GetAsync(location, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return (null, null);
                var xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // Match the first service block that names a WAN IP-or-PPP connection service,
                // grab its controlURL and the version embedded in its serviceType.
                foreach (var svc in new[] { "WANIPConnection", "WANPPPConnection" })
                {
                    // The tempered dot stops a match from running across service blocks, so the
                    // captured version digit and the controlURL come from the same service.
                    // WANIPConnection is tried before WANPPPConnection.
                    var pattern = @"<service>(?:(?!</service>).)*?" + svc + @":(\d)(?:(?!</service>).)*?</service>";
                    var m = Regex.Match(xml, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (!m.Success) continue;
                    var block = m.Value;
                    var ver = m.Groups[1].Value;
                    var ctrl = Regex.Match(block, @"<controlURL>\s*(.*?)\s*</controlURL>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (!ctrl.Success) continue;
                    // Control URLs can carry XML entities such as &amp;, which have to be decoded
                    // before the URL is built.
                    var controlPath = WebUtility.HtmlDecode(ctrl.Groups[1].Value.Trim());
                    var absolute = ToAbsolute(location, controlPath);
                    if (absolute == null) continue;
                    // Rebuilds the service type with the version the device advertised, such as
                    // ":2", because SOAPACTION and the xmlns have to match the device's own URN.
                    var serviceType = "urn:schemas-upnp-org:service:" + svc + ":" + ver;
                    return (absolute, serviceType);
                }
            }
            catch { }
            return (null, null);
        }

        private static async Task<string?> SsdpFindLocationAsync(CancellationToken ct)
        {
            try
            {
                using var udp = new UdpClient();
                // ReuseAddress allows the socket to bind while another SSDP listener on this
                // machine holds the same address.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                var multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                const string request =
                    "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n";
                var bytes = Encoding.ASCII.GetBytes(request);
                await udp.SendAsync(bytes, bytes.Length, multicast).ConfigureAwait(false);
                await udp.SendAsync(bytes, bytes.Length, multicast).ConfigureAwait(false);   // send twice; some routers drop the first

                using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                window.CancelAfter(TimeSpan.FromSeconds(3));
                // Replies that carry no LOCATION are skipped and the loop keeps listening until
                // the window closes or the outer token cancels.
                while (!window.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    // A cancelled or failed receive ends the loop instead of throwing, and the
                    // method then returns null.
                    try { result = await udp.ReceiveAsync(window.Token).ConfigureAwait(false); }
                    catch { break; }
                    var text = Encoding.ASCII.GetString(result.Buffer);
                    // Multiline makes ^ and $ match each header line. The reply lines end in \r\n,
                    // so the trailing \r is captured and removed by the Trim below.
                    var loc = Regex.Match(text, @"^LOCATION:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (loc.Success) return loc.Groups[1].Value.Trim();
                }
            }
            catch { }
            return null;
        }

        private static string? ToAbsolute(string baseLocation, string controlPath)
        {
            try
            {
                if (Uri.TryCreate(controlPath, UriKind.Absolute, out var abs)) return abs.ToString();
                var baseUri = new Uri(baseLocation);
                return new Uri(baseUri, controlPath).ToString();
            }
            catch { return null; }
        }

        // ─── SOAP ────────────────────────────────────────────────────────────

        private static async Task<bool> SoapAddPortMappingAsync(string controlUrl, string serviceType, int port, string internalIp, CancellationToken ct)
        {
            // internalIp and serviceType are joined into the XML without escaping, so they must
            // not contain XML special characters.
            var body =
                "<u:AddPortMapping xmlns:u=\"" + serviceType + "\">" +
                "<NewRemoteHost></NewRemoteHost>" +
                "<NewExternalPort>" + port + "</NewExternalPort>" +
                "<NewProtocol>TCP</NewProtocol>" +
                "<NewInternalPort>" + port + "</NewInternalPort>" +
                "<NewInternalClient>" + internalIp + "</NewInternalClient>" +
                "<NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>EvmeRen DM</NewPortMappingDescription>" +
                "<NewLeaseDuration>3600</NewLeaseDuration>" +
                "</u:AddPortMapping>";
            var resp = await SoapAsync(controlUrl, serviceType, "AddPortMapping", body, ct).ConfigureAwait(false);
            // The response body is not parsed. A non-2xx status, such as a SOAP fault returned
            // with 500, gives null from SoapAsync and so false here.
            return resp != null; // 200 OK == success; faults come back with HTTP 500
        }

        private static async Task<string?> SoapGetExternalIpAsync(string controlUrl, string serviceType, CancellationToken ct)
        {
            var body = "<u:GetExternalIPAddress xmlns:u=\"" + serviceType + "\"></u:GetExternalIPAddress>";
            var resp = await SoapAsync(controlUrl, serviceType, "GetExternalIPAddress", body, ct).ConfigureAwait(false);
            if (resp == null) return null;
            var m = Regex.Match(resp, @"<NewExternalIPAddress>\s*(.*?)\s*</NewExternalIPAddress>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var ip = m.Success ? m.Groups[1].Value.Trim() : null;
            return string.IsNullOrEmpty(ip) || ip == "0.0.0.0" ? null : ip;
        }

        private static async Task<string?> SoapAsync(string controlUrl, string serviceType, string action, string innerBody, CancellationToken ct)
        {
            try
            {
                var envelope =
                    "<?xml version=\"1.0\"?>" +
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                    "<s:Body>" + innerBody + "</s:Body></s:Envelope>";

                using var msg = new HttpRequestMessage(HttpMethod.Post, controlUrl);
                msg.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                // The SOAPACTION value has to be quoted and in the form "serviceType#action", for
                // example "urn:schemas-upnp-org:service:WANIPConnection:1#AddPortMapping".
                msg.Headers.TryAddWithoutValidation("SOAPACTION", "\"" + serviceType + "#" + action + "\"");

                using var resp = await Http.SendAsync(msg, ct).ConfigureAwait(false);
                // Any non-success status, including SOAP faults, becomes null, so the fault detail
                // is not kept.
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch { return null; }
        }
    }
}
