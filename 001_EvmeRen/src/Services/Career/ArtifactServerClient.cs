using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career;

/// <summary>
/// Talks to the server's Artifacts API. The server is authoritative for the
/// schedule, the rarity draw and the "already owned" flags — this client only
/// renders the answer.
///
/// The server speaks for the account in the bearer token, which comes from
/// <see cref="ServerAuthBridge"/>. No body carries an account field.
///
/// <para>
/// Every call FAILS CLOSED. With no token, no network, a timeout or a malformed
/// answer, it returns the empty/unavailable shape and grants nothing.
/// </para>
/// </summary>
public sealed class ArtifactServerClient
{
    // Two clients, and the difference is exactly one property: how long a
    // request may take before it is abandoned. Counters get 20 s; the
    // catch-up grant, which may take much longer, gets the patient one.

    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds( 20 ),
    };

    /// <summary>
    /// The same headers the server expects; only the Timeout differs.
    /// </summary>
    private static readonly HttpClient PatientHttp = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes( 3 ),
    };

    private readonly ServerAuthBridge _auth;

    public ArtifactServerClient( ServerAuthBridge auth )
    {
        _auth = auth;
    }

    private HttpRequestMessage? Build( HttpMethod method, string path, string? jsonBody = null )
    {
        var token = _auth.AccessToken;
        // Null and empty tokens are treated alike. Every caller maps a null request to its own
        // not-signed-in result before any network traffic.
        if ( string.IsNullOrEmpty( token ) )
            return null;   // not signed in -> nothing to ask about

        // Base and path are joined as plain strings, so each path must begin with "/".
        var req = new HttpRequestMessage( method, ServerAuthBridge.BaseUrl + path );
        req.Headers.Authorization = new AuthenticationHeaderValue( "Bearer", token );
        // The GET calls pass no body and send no Content. The POST calls always pass "{}" or a
        // serialized object.
        if ( jsonBody != null )
            req.Content = new StringContent( jsonBody, Encoding.UTF8, "application/json" );
        return req;
    }

    /// <summary>
    /// GET /api/artifacts/me — what this account has, whether it can take a
    /// release right now, and when it can.
    /// </summary>
    public async Task<ArtifactState> GetStateAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Get, "/api/artifacts/me" );
            if ( req == null ) return Unknown;

            // A non-success status or a throw yields Unknown. Callers cannot tell "not signed in"
            // from "server down".
            using var resp = await Http.SendAsync( req, ct );
            if ( !resp.IsSuccessStatusCode ) return Unknown;

            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            return ParseState( doc.RootElement );
        }
        catch { return Unknown; }
    }

    /// <summary>
    /// GET /api/artifacts/progress — the per-artifact percents and the catalog
    /// fingerprint they belong to.
    /// </summary>
    public async Task<ArtifactProgressAnswer> GetProgressAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Get, "/api/artifacts/progress" );
            if ( req == null ) return NoProgress;

            using var resp = await Http.SendAsync( req, ct );
            if ( !resp.IsSuccessStatusCode ) return NoProgress;

            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            var root = doc.RootElement;

            // progress arrives base64-encoded
            var percents = Array.Empty<byte>();
            if ( root.TryGetProperty( "progress", out var p ) && p.ValueKind == JsonValueKind.String )
            {
                // A malformed payload only empties the percents. The fingerprint is still read, so
                // the answer can carry a fingerprint with no percents.
                try { percents = Convert.FromBase64String( p.GetString() ?? string.Empty ); }
                catch { percents = Array.Empty<byte>(); }
            }

            var fingerprint = root.TryGetProperty( "catalogFingerprint", out var f ) && f.ValueKind == JsonValueKind.String
                ? f.GetString() ?? string.Empty
                : string.Empty;

            return new ArtifactProgressAnswer( percents, fingerprint );
        }
        catch { return NoProgress; }
    }

    /// <summary>
    /// POST /api/artifacts/evaluate — asks the server to promote pending
    /// releases that have come due. Returns how many are still pending.
    /// </summary>
    public async Task<int> EvaluateAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Post, "/api/artifacts/evaluate", "{}" );
            if ( req == null ) return 0;

            using var resp = await Http.SendAsync( req, ct );
            if ( !resp.IsSuccessStatusCode ) return 0;

            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            // A missing or non-numeric count reads as 0, the same value every failure returns.
            return Int( doc.RootElement, "pendingCount" );
        }
        catch { return 0; }
    }

    /// <summary>
    /// POST /api/artifacts/release — take a release that is due. A failed
    /// status comes back as Granted=false with "http_" and the status code.
    /// </summary>
    public async Task<ArtifactGrant> ReleaseAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Post, "/api/artifacts/release", "{}" );
            if ( req == null ) return NoGrant( "not_signed_in" );

            using var resp = await Http.SendAsync( req, ct );
            if ( !resp.IsSuccessStatusCode )
                return NoGrant( "http_" + (int)resp.StatusCode );

            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            return ParseGrant( doc.RootElement );
        }
        catch { return NoGrant( "network" ); }
    }

    /// <summary>
    /// POST /api/artifacts/purchase for one catalog item. The server decides the
    /// offer, the cost, the balance and the grant.
    /// </summary>
    public async Task<ArtifactGrant> PurchaseAsync( string artifactKey, CancellationToken ct = default )
    {
        try
        {
            // The server's catalog speaks in bare trinket keys ("Red_Nose"); the
            // client's artifact key carries the wire type, "Trinket.Red_Nose".
            // Send the bare key.
            var bare = artifactKey.StartsWith( "Trinket.", StringComparison.Ordinal )
                ? artifactKey[8..]
                : artifactKey;
            var body = JsonSerializer.Serialize( new { key = bare } );
            var req = Build( HttpMethod.Post, "/api/artifacts/purchase", body );
            if ( req == null ) return NoGrant( "not_signed_in" );
            // Unlike the other calls, the status code is not checked. The body is parsed whatever
            // it is, and anything other than "granted": true becomes a refusal with the server's
            // reason.
            using var resp = await Http.SendAsync( req, ct );
            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            return ParseGrant( doc.RootElement );
        }
        catch { return NoGrant( "network" ); }
    }

    /// <summary>
    /// POST /api/artifacts/catchup — the server grants whatever is owed in one
    /// request. A dead wire grants nothing.
    /// </summary>
    public async Task<CatchUpResult> CatchUpAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Post, "/api/artifacts/catchup", "{}" );
            if ( req == null ) return NoCatchUp;
            // Only the catch-up uses the three-minute client. Cancelling ct still ends it early,
            // with the same empty result as a timeout.
            using var resp = await PatientHttp.SendAsync( req, ct );
            if ( !resp.IsSuccessStatusCode ) return NoCatchUp;
            var json = await resp.Content.ReadAsStringAsync( ct );
            using var doc = JsonDocument.Parse( json );
            return ParseCatchUp( doc.RootElement );
        }
        catch { return NoCatchUp; }
    }

    public async Task<bool> AcknowledgeCatchUpAsync( CancellationToken ct = default )
    {
        try
        {
            var req = Build( HttpMethod.Post, "/api/artifacts/catchup/ack", "{}" );
            if ( req == null ) return false;
            // Only the status decides the answer, and the body is never read. Any exception,
            // including cancellation, reports false.
            using var resp = await Http.SendAsync( req, ct );
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static CatchUpResult ParseCatchUp( JsonElement root )
    {
        var performed = root.TryGetProperty( "performed", out var p ) && p.ValueKind == JsonValueKind.True;
        // When nothing was performed, only the server's reason is kept. Items and totals are not
        // read, even if present.
        if ( !performed ) return new CatchUpResult( false, Str( root, "reason" ), new(), 0, 0, 0 );
        var items = new List<CatchUpItem>();
        if ( root.TryGetProperty( "items", out var a ) && a.ValueKind == JsonValueKind.Array )
            foreach ( var e in a.EnumerateArray() )
            {
                var key = Str( e, "key" );
                // Items without a string key are dropped, so the item list can be shorter than the
                // server's array.
                if ( key.Length == 0 ) continue;
                items.Add( new CatchUpItem( key, Int( e, "tier" ), Long( e, "cr" ), Long( e, "gs" ), Long( e, "xp" ) ) );
            }
        // The totals are read from the root, not summed from the items. They are passed on as the
        // server states them.
        return new CatchUpResult( true, "granted", items, Long( root, "cr" ), Long( root, "gs" ), Long( root, "xp" ) );
    }

    // -------------------------------------------------------------------
    // JSON in -> managed model out. This is the only place the wire shape
    // is read.
    // -------------------------------------------------------------------
    private static ArtifactState ParseState( JsonElement root )
    {
        var mask = Array.Empty<byte>();
        if ( root.TryGetProperty( "ownedMask", out var m ) && m.ValueKind == JsonValueKind.String )
        {
            // A malformed mask only empties the mask. The counts and flags below are still read
            // from the same answer.
            try { mask = Convert.FromBase64String( m.GetString() ?? "" ); } catch { mask = Array.Empty<byte>(); }
        }

        DateTime? next = null;
        // A timestamp without an offset is taken as UTC, and one with an offset is converted to
        // UTC. A missing or unparseable value leaves null, which means no known next release, not
        // "now".
        if ( root.TryGetProperty( "nextReleaseUtc", out var n ) && n.ValueKind == JsonValueKind.String
             && DateTime.TryParse( n.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                   out var dtg ) )
            next = dtg;

        return new ArtifactState(
            OwnedMask:       mask,
            OwnedCount:      Int( root, "ownedCount" ),
            PendingCount:    Int( root, "pendingCount" ),
            CanReleaseNow:   root.TryGetProperty( "canReleaseNow", out var c ) && c.ValueKind == JsonValueKind.True,
            NextReleaseUtc:  next,
            CatalogFingerprint: Str( root, "catalogFingerprint" ) );
    }

    private static ArtifactGrant ParseGrant( JsonElement root )
    {
        // Only a JSON true is a grant. Every other shape falls through to the refusal path.
        var granted = root.TryGetProperty( "granted", out var g ) && g.ValueKind == JsonValueKind.True;
        if ( !granted )
        {
            // Server-authored refusal reasons, passed on as they are; with
            // none given the reason is "refused".
            var reason = Str( root, "reason" );
            // "reason" is tried before "error". An empty string in both counts as no reason at
            // all.
            if ( reason.Length == 0 ) reason = Str( root, "error" );
            return NoGrant( reason.Length == 0 ? "refused" : reason );
        }

        return new ArtifactGrant(
            Granted:          true,
            Reason:           "",
            Key:              Str( root, "key" ),
            Tier:             Int( root, "tier" ),
            Cr:               Long( root, "cr" ),
            Gs:               Long( root, "gs" ),
            Xp:               Long( root, "xp" ),
            PendingRemaining: Int( root, "pendingCount" ) );
    }

    /// <summary>
    /// A refusal carries only a reason. Key is empty and every amount is zero, so nothing can be
    /// credited from it.
    /// </summary>
    private static ArtifactGrant NoGrant( string reason )
        => new ArtifactGrant( false, reason, "", 0, 0, 0, 0, 0 );

    private static int Int( JsonElement e, string name )
        => e.TryGetProperty( name, out var v ) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static long Long( JsonElement e, string name )
        => e.TryGetProperty( name, out var v ) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Missing, null or non-string values read as "", never null.
    /// </summary>
    private static string Str( JsonElement e, string name )
        => e.TryGetProperty( name, out var v ) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// This is public so callers can compare against the empty state. The mask is the shared empty
    /// array and must not be written to.
    /// </summary>
    public static readonly ArtifactState Unknown = new ArtifactState( Array.Empty<byte>(), 0, 0, false, null, string.Empty );

    /// <summary>
    /// A shared instance, so its empty Items list is handed to every caller and must not be added
    /// to.
    /// </summary>
    private static readonly CatchUpResult NoCatchUp = new CatchUpResult( false, "unavailable", new(), 0, 0, 0 );

    /// A transient read failure answers with empty percents and no fingerprint.
    private static readonly ArtifactProgressAnswer NoProgress = new ArtifactProgressAnswer( Array.Empty<byte>(), string.Empty );

    public sealed record ArtifactState( byte[] OwnedMask, int OwnedCount, int PendingCount, bool CanReleaseNow, DateTime? NextReleaseUtc, string CatalogFingerprint );
    public sealed record ArtifactGrant( bool Granted, string Reason, string Key, int Tier, long Cr, long Gs, long Xp, int PendingRemaining );
    public sealed record CatchUpItem( string Key, int Tier, long Cr, long Gs, long Xp );
    public sealed record CatchUpResult( bool Performed, string Reason, List<CatchUpItem> Items, long Cr, long Gs, long Xp );

    /// <summary>
    /// <paramref name="Percents"/> is the server-owned progress projection;
    /// empty means absent. The catalog fingerprint says which catalog it
    /// belongs to.
    /// </summary>
    public sealed record ArtifactProgressAnswer( byte[] Percents, string CatalogFingerprint );
}
