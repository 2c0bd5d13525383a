using System;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Feature ownership over the L6DB2 cache's snapshot.
    ///
    /// A feature is asked for by its local store id (e.g. "retro_page_unlocked"); the
    /// StoreItemKeyMap turns it into the server key (e.g. "page.retro") that the snapshot's
    /// key lists hold. EntitlementKeys is everything the account may use now, Pro grants
    /// included; OwnedKeys is what it bought for good. Pro comes only from the snapshot's
    /// server-set paid state, which the cache neutralises when it loads from disk. A staff
    /// view-as preview (ViewAsService) hides Pro and, in FreeBrandNew, the owned keys.
    /// </summary>
    public class EntitlementsService
    {
        /// <summary>
        /// Journal entries and sticky notes a free account may keep (ProContentLimitGate).
        /// </summary>
        public const int FreeContentLimit = 50;

        /// <summary>
        /// Server-key prefix of the features every Pro plan includes ("all pages").
        /// </summary>
        private const string ProIncludedPrefix = "page.";

        private readonly L6DB2Cache _cache;
        private readonly StoreItemKeyMap _keyMap;
        private readonly ViewAsService? _viewAs;

        public EntitlementsService(L6DB2Cache cache, StoreItemKeyMap keyMap, ViewAsService? viewAs)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
            _viewAs = viewAs;
        }

        /// <summary>True once the cache holds a snapshot (from disk or from the server).</summary>
        public bool IsSnapshotLoaded => _cache.Current != null;

        /// <summary>Pro as the snapshot has it, hidden while a staff preview suppresses it.</summary>
        public bool IsPro => _viewAs?.SuppressPro != true && IsProActual;

        private bool IsProActual => _cache.Current?.IsProActive == true;

        /// <summary>
        /// May the account use the feature now: a held entitlement key, or Pro for a feature
        /// Pro includes.
        /// </summary>
        public bool IsOwned(string featureId)
        {
            bool hideKeys = _viewAs?.SuppressOwnedKeys == true;
            return (!hideKeys && HoldsKey(_cache.Current?.EntitlementKeys, featureId))
                || (IsPro && IsProIncluded(featureId));
        }

        public Task<bool> IsOwnedAsync(string featureId) => Task.FromResult(IsOwned(featureId));

        /// <summary>Same as IsOwned with the staff view-as preview left out.</summary>
        public bool IsOwnedIgnoringPreview(string featureId)
            => HoldsKey(_cache.Current?.EntitlementKeys, featureId)
               || (IsProActual && IsProIncluded(featureId));

        /// <summary>
        /// Bought for good, not merely granted by Pro. A snapshot without an OwnedKeys list
        /// (older replies) falls back to EntitlementKeys.
        /// </summary>
        public bool IsPermanentlyOwned(string featureId)
        {
            if (_viewAs?.SuppressOwnedKeys == true) return false;
            var snap = _cache.Current;
            return HoldsKey(snap?.OwnedKeys ?? snap?.EntitlementKeys, featureId);
        }

        /// <summary>True when every Pro plan includes the feature (the pages).</summary>
        public bool IsProIncluded(string featureId)
        {
            if (string.IsNullOrEmpty(featureId)) return false;
            string key = _keyMap.TryToServerKey(featureId, out var serverKey) ? serverKey : featureId;
            return key.StartsWith(ProIncludedPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Pro adds without limit; a free account up to FreeContentLimit items.</summary>
        public bool CanAddContent(int currentCount) => IsPro || currentCount < FreeContentLimit;

        private bool HoldsKey(string[]? keys, string featureId)
        {
            if (keys == null || keys.Length == 0 || string.IsNullOrEmpty(featureId)) return false;
            string? serverKey = _keyMap.TryToServerKey(featureId, out var mapped) ? mapped : null;
            return keys.Any(k => string.Equals(k, featureId, StringComparison.OrdinalIgnoreCase)
                                 || (serverKey != null && string.Equals(k, serverKey, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
