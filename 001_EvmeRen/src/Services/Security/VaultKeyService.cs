using System;
using System.Collections.Generic;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Security;

/// <summary>
/// Per-user vault keys for the sealed data files (<see cref="ServerSealedFile"/>). A key exists
/// only while an account is signed in and its user id is known from the cached server snapshot;
/// it is derived from the stable local root, the user id and the feature, so one account's files
/// never open under another account and nothing opens while signed out.
/// </summary>
public sealed class VaultKeyService
{
    private readonly ServerAuthBridge _auth;
    private readonly L6DB2Cache _cache;
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public VaultKeyService(ServerAuthBridge auth, L6DB2Cache cache)
    {
        _auth = auth;
        _cache = cache;
    }

    /// <summary>The key of one feature for the signed-in user, or null when no session is active.</summary>
    public byte[]? GetKey(string featureKey)
    {
        if (_auth == null || !_auth.IsSignedIn) return null;
        long userId = _cache?.Current?.UserId ?? 0;
        if (userId <= 0) return null;
        string id = userId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (featureKey ?? "");
        lock (_gate)
        {
            if (!_keys.TryGetValue(id, out var key))
                _keys[id] = key = EncryptionService.DeriveStablePurposeKey("Vault:" + id);
            return key;
        }
    }

    /// <summary>Drops every key held for the account (sign-out).</summary>
    public void ClearAll()
    {
        lock (_gate) _keys.Clear();
    }
}
