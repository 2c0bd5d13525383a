namespace EvmeRen.Services.Server;

/// <summary>
/// Server endpoints that clients name through this class: the paths their comments give,
/// on the hosts their sibling calls use.
/// </summary>
public static class EndpointUrls
{
    /// <summary>GET: the Server-Sent Events stream of <see cref="SseClient"/>.</summary>
    public const string Stream = ServerAuthBridge.BaseUrl + "/api/stream";

    /// <summary>GET: the signed-in user's sessions.</summary>
    public const string MeSessions = "https://api.example/api/me/sessions";

    /// <summary>POST: revoke every session but the current one.</summary>
    public const string MeSessionsRevokeAll = MeSessions + "/revoke-all";
}
