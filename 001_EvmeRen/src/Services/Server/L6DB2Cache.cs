using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Security.Cryptography;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Encrypted cache of the authenticated user + server L6DB2 snapshot, used to
    /// keep the user signed in across offline periods. Read at app startup
    /// BEFORE any network call so the UI has something to display within a second.
    /// </summary>
    public sealed class L6DB2Cache
    {
        /// <summary>
        /// Everything the UI needs to render offline, serialized whole as JSON. Missing properties
        /// in an older file deserialize to their initializers, so Level falls back to 1 and
        /// EntitlementKeys to empty.
        /// </summary>
        public sealed class Snapshot
        {
            public long UserId { get; set; }
            public string? Email { get; set; }
            public string Username { get; set; }
            public string? DisplayName { get; set; }
            public string? Bio { get; set; }
            public string? AvatarPath { get; set; }
            public string? CountryCode { get; set; }

            public string PublicId { get; set; } = "";
            public string Role { get; set; } = "user";        // "user" | "admin"
            public string Status { get; set; } = "active";    // "active" | "suspended" | "banned"
            public DateTime? SuspendedUntilUtc { get; set; }
            public string? BanReason { get; set; }
            public long UserServerVersion { get; set; }

            // Prestige ladder, cached here so the leveling bar shows the
            // right tier offline.
            public int Prestige { get; set; }
            public long XpTo55 { get; set; }
            public long PrestigeXpBase { get; set; }
            public long PrestigeTokens { get; set; }
            public long Xp { get; set; }
            public long Cr { get; set; }                      // Credits
            public long Gs { get; set; }                      // GameScore
            public long GsSeasonal { get; set; }              // current Season's GameScore
            public int Level { get; set; } = 1;
            public DateTime? LastActivityUtc { get; set; }
            // Monotonic server version of the progression fields above.
            // 0 = unknown until first sync.
            public long ProgressionServerVersion { get; set; }
            // Server-side ranking fields, stored alongside the snapshot so the
            // Profile renders them immediately on open.
            public DateTime? MemberSinceUtc { get; set; }
            public long AllTimeGameScore { get; set; }
            public long LifetimeCrEarned { get; set; }
            public long LifetimeCrSpent { get; set; }
            public int TotalGamesAdded { get; set; }
            public int GamesLaunched { get; set; }
            public int BacklogCompleted { get; set; }
            public long TimeInAppMinutes { get; set; }
            public long? GlobalRank { get; set; }
            public long LeaderboardScore { get; set; }
            public long? LeaderboardRank { get; set; }

            // Progression chrome: names, not just keys — the slot display
            // reads instantly across restarts. Null when nothing equipped.
            public string? Title { get; set; }
            public string? EquippedTitleKey { get; set; }
            public string? EquippedTitleDisplay { get; set; }
            public string? EquippedEmblemKey { get; set; }
            public string? EquippedEmblemDisplay { get; set; }
            public string? EquippedThemeKey { get; set; }
            public string? EquippedThemeDisplay { get; set; }
            public string? EquippedThemeAccent { get; set; }

            // The equipped collectible's tier ring key. Null when nothing
            // equipped / no ring tier.
            public string? TierRingKey { get; set; }

            // "1st on the leaderboard" flag.
            public bool IsAllTimeNo1 { get; set; }

            // Daily credit-cap state as reported by the server.
            public long DailyCapEarnedToday { get; set; }
            public long DailyCapRolloverBank { get; set; }
            public long DailyCapRemainingToday { get; set; }

            public long DailyCapBankBalance { get; set; }

            // Avatar upload gate, mirrored here so the Profile can show the
            // lock while offline. Null LastAvatarUploadUtc = never changed.
            public DateTime? LastAvatarUploadUtc { get; set; }
            public DateTime? AvatarCanUploadAtUtc { get; set; }
            public bool AvatarDisabled { get; set; }

            // Keys the account currently holds.
            public string[] OwnedKeys { get; set; }
            public string[] EntitlementKeys { get; set; } = Array.Empty<string>();

            // Signed short-lived per-account entitlement token. Null until
            // the first /me.
            public string? EntitlementToken { get; set; }
            public DateTime? EntitlementTokenExpiresUtc { get; set; }

            // ===== Paid state — cached so it survives offline. =====

            public bool IsProActive { get; set; }
            public string? ProPlan { get; set; }
            public DateTime? ProUntilUtc { get; set; }
            public bool ProCancelAtPeriodEnd { get; set; }
            public bool ProRefunded { get; set; }
            public bool HasDonated { get; set; }
            public DateTime? FounderOfferEndsUtc { get; set; }

            // Purchase-HMAC device key. Null until the first /me.
            public string? PurchaseHmacKey { get; set; }

            // Operational remote-config: key→value strings the server pushes.
            // Version = the snapshot version the client has applied.
            public Dictionary<string, string>? RemoteConfig { get; set; }
            public int RemoteConfigVersion { get; set; }

            // Local bookkeeping
            public DateTime CachedUtc { get; set; }
        }

        /// <summary>
        /// One process-wide lock shared by every instance, so a load and a persist never touch the
        /// file at the same moment.
        /// </summary>
        private static readonly SemaphoreSlim FileLock = new SemaphoreSlim(1, 1);
        private static string CachePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "L6DB2.sysdat");

        /// <summary>One-time move from the legacy %LocalAppData%\EvmeRen
        /// folder into the data folder.</summary>
        static L6DB2Cache()
        {
            try
            {
                var oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeRen", "L6DB2.sysdat");
                // Moves only when the new location is still empty, so an existing cache in the
                // data folder is never overwritten by the older copy.
                if (File.Exists(oldPath) && !File.Exists(CachePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                    File.Move(oldPath, CachePath);
                }
            }
            catch { /* best-effort: a stale copy in the old folder is harmless */ }
        }

        /// <summary>
        /// Swapped whole, never mutated in place by this class, so Volatile reads always see a
        /// complete snapshot.
        /// </summary>
        private Snapshot? _current;
        /// <summary>
        /// Set only by a server-authoritative Update and reset by Clear. A disk load leaves it
        /// false.
        /// </summary>
        private volatile bool _serverHydrated;
        /// <summary>
        /// Counts money writes. Only its changes matter, not its value.
        /// </summary>
        private long _moneyEpoch;

        public bool HasServerSnapshot => _serverHydrated;

        /// <summary>Thread-safe read of the current snapshot.</summary>
        public Snapshot? Current => Volatile.Read(ref _current);

        /// <summary>Drop the in-memory snapshot immediately so readers over
        /// this cache go blank at once.</summary>
        public void Clear()
        {
            // Clearing the hydrated flag too means the guards below treat the next push as having
            // nothing authoritative to compare against.
            Volatile.Write(ref _current, null);
            _serverHydrated = false;
        }

        /// <summary>Raised (on the update caller's thread) after every
        /// Update() persist. Lets open pages re-read the new progression
        /// values instead of showing the values they opened with.</summary>
        public event Action<Snapshot>? SnapshotChanged;

        /// <summary>Synchronous load. Call BEFORE any network — used at app
        /// start so we don't depend on Task.Run scheduling.</summary>
        public Snapshot? LoadFromDisk()
        {
            try
            {
                Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] Starting load from {CachePath}");
                // A first run with no cache file returns null without taking the lock.
                if (!File.Exists(CachePath)) 
                {
                    Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] File does not exist");
                    return null;
                }
                // Taken after the existence check, so a file deleted in between lands in the catch
                // and returns null.
                FileLock.Wait();
                try
                {
                    var encrypted = File.ReadAllBytes(CachePath);
                    Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] Read {encrypted.Length} bytes, calling Decrypt");
                    var plain = Decrypt(encrypted);
                    if (plain == null)
                    {
                        Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] Decrypt returned null");
                        return null;
                    }
                    var snap = JsonSerializer.Deserialize<Snapshot>(plain);
                    if (snap != null)
                    {
                        // Paid-tier fields are NOT trusted from disk.
                        // Neutralise at load so any consumer that reads the
                        // cache before /me comes back sees "free" until the
                        // authoritative snapshot lands.
                        snap.IsProActive = false;
                        snap.ProPlan = null;
                        snap.ProUntilUtc = null;
                        // Published only when deserialization produced an object. A JSON "null"
                        // leaves the previous snapshot in place.
                        Volatile.Write(ref _current, snap);
                    }
                    Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] Successfully loaded snapshot (paid-tier fields neutralised until server hydrate)");
                    return snap;
                }
                finally { FileLock.Release(); }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[L6DB2Cache.LoadFromDisk] failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>Reads the user id from a cache file; null when the file is
        /// missing, unreadable or holds no user.</summary>
        public static long? TryReadUserIdFromFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var encrypted = File.ReadAllBytes(path);
                var plain = Decrypt(encrypted);
                var snap = JsonSerializer.Deserialize<Snapshot>(plain);
                return (snap != null && snap.UserId > 0) ? snap.UserId : null;
            }
            catch { return null; }
        }

        /// <summary>Persist a freshly-fetched snapshot.</summary>
        public void Update(Snapshot snap, bool serverAuthoritative = false, bool carriesMoney = false)
        {
            // Read before the write, so money can be carried from the snapshot this call replaces.
            var prior = Volatile.Read(ref _current);
            // Money only moves by a server-confirmed event. A non-money
            // update keeps the last known money; an event response supplies
            // its own server money and passes carriesMoney=true to mean
            // "authoritative, keep as-is". Server-returning paths pass
            // serverAuthoritative=true so the hydrated flag flips exactly
            // when a real server snapshot is in hand.
            if (!serverAuthoritative && !carriesMoney && prior != null && !ReferenceEquals(snap, prior))
                CopyMoneyFields(prior, snap);
            // Stamped on every write, including money-preserving ones.
            snap.CachedUtc = DateTime.UtcNow;
            Volatile.Write(ref _current, snap);
            if (serverAuthoritative) _serverHydrated = true;
            // Bumped after the in-memory swap, so a caller that sees the new epoch also sees the
            // new snapshot.
            if (serverAuthoritative || carriesMoney) Interlocked.Increment(ref _moneyEpoch);
            // A failed disk write is only logged. Memory already holds the new snapshot and
            // listeners are still notified.
            try
            {
                FileLock.Wait();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(snap);
                    File.WriteAllBytes(CachePath, Encrypt(bytes));
                }
                finally { FileLock.Release(); }
            }
            catch (Exception ex) { Debug.WriteLine("L6DB2Cache.Update persist failed: " + ex.Message); }
            // Surfaced here so every Update() writer notifies — page
            // freshness can never depend on which writer touched the cache last.
            RaiseSnapshotChanged(snap);
        }

        /// <summary>Money-write token. Bumps on every server-authoritative/money
        /// write; a caller captures this BEFORE awaiting a server response
        /// and uses it to stop a STALE ack from rolling the balance back
        /// over any newer confirmed snapshot.</summary>
        public long MoneyEpoch => Interlocked.Read(ref _moneyEpoch);

        /// <summary>Keeps the confirmed money of the current snapshot on an
        /// incoming snapshot of the same user when another money write
        /// landed after the caller's request began. Returns true when the
        /// money fields were carried over.</summary>
        public bool PreserveConfirmedMoney(Snapshot? snap, long epochAtRequest)
        {
            if (snap == null) return false;
            var cur = Volatile.Read(ref _current);
            // Before server hydration there is no confirmed money worth protecting.
            if (cur == null || !_serverHydrated) return false;
            if (ReferenceEquals(snap, cur)) return false;
            // Money is never carried across accounts, for example after a sign-in switch.
            if (snap.UserId != cur.UserId) return false;
            // An unchanged epoch means no confirmed write landed while the request was in flight,
            // so its values are the newest.
            if (MoneyEpoch == epochAtRequest) return false;
            CopyMoneyFields(cur, snap);
            return true;
        }

        /// <summary>
        /// Copies only the fields the server confirms through events. Identity, cosmetics, paid
        /// state and DailyCapBankBalance stay as the incoming snapshot has them.
        /// </summary>
        private static void CopyMoneyFields(Snapshot from, Snapshot to)
        {
            to.Cr = from.Cr;
            to.Gs = from.Gs;
            to.GsSeasonal = from.GsSeasonal;
            to.Xp = from.Xp;
            to.Level = from.Level;
            // The progression set rides with money: writing only
            // Cr/Gs/Xp/Level would pair a new Level with old
            // Prestige/XpTo55/… (split snapshot).
            to.Prestige = from.Prestige;
            to.XpTo55 = from.XpTo55;
            to.PrestigeXpBase = from.PrestigeXpBase;
            to.PrestigeTokens = from.PrestigeTokens;
            // Rank-badge inputs — same consumers as Cr/Gs.
            to.AllTimeGameScore = from.AllTimeGameScore;
            to.LifetimeCrEarned = from.LifetimeCrEarned;
            to.LifetimeCrSpent = from.LifetimeCrSpent;
            // Daily credit-cap triplet.
            to.DailyCapEarnedToday = from.DailyCapEarnedToday;
            to.DailyCapRolloverBank = from.DailyCapRolloverBank;
            to.DailyCapRemainingToday = from.DailyCapRemainingToday;
            // Leaderboard standing.
            to.LeaderboardScore = from.LeaderboardScore;
            to.LeaderboardRank = from.LeaderboardRank;
            // Copied with the values it versions, so the version check below compares like with
            // like.
            to.ProgressionServerVersion = from.ProgressionServerVersion;
        }

        /// <summary>Rollback-resurrection guard. Returns true when an incoming
        /// push is behind the hydrated snapshot: a lower GameScore, a level
        /// regression without a ladder advance, a lower prestige or an older
        /// server version.</summary>
        public bool IsStaleMoneyPush(long incomingGs, int incomingLevel, int incomingPrestige, long incomingServerVersion)
        {
            var cur = Volatile.Read(ref _current);
            if (cur == null || !_serverHydrated) return false;   // nothing authoritative yet
            // GameScore is treated as never going down. Any lower incoming value is stale,
            // whatever the level.
            if (incomingGs < cur.Gs) return true;
            // More advanced BY LADDER POSITION = higher Prestige, or a newer
            // server version.
            bool nowAdvanced = incomingPrestige > cur.Prestige ||
                               (incomingServerVersion > 0 && cur.ProgressionServerVersion > 0 &&
                                incomingServerVersion > cur.ProgressionServerVersion);
            // Example: current Level 40 at Prestige 1. An incoming Level 3 at Prestige 2 is a
            // ladder advance and passes. Level 3 at Prestige 1 with no newer version is rejected.
            if (incomingLevel < cur.Level && !nowAdvanced) return true;   // LEVEL regression past the claim
            // Checked after the level rule, so a lower prestige is rejected even when its version
            // is higher.
            if (incomingPrestige < cur.Prestige) return true;
            if (incomingServerVersion > 0 && cur.ProgressionServerVersion > 0 &&
                incomingServerVersion < cur.ProgressionServerVersion) return true;
            return false;
        }

        private void RaiseSnapshotChanged(Snapshot snap)
        {
            var handler = SnapshotChanged;
            if (handler == null) return;
            // Each subscriber is called separately, so one that throws does not stop the rest from
            // being notified.
            foreach (Action<Snapshot> h in handler.GetInvocationList())
            {
                try { h(snap); }
                catch (Exception ex) { Debug.WriteLine("L6DB2Cache SnapshotChanged subscriber threw: " + ex.Message); }
            }
        }

        // ===== Encryption: AES-GCM with a purpose-derived key =====

        private static byte[] Encrypt(byte[] plain)
        {
            var key = DeriveKey();
            // A fresh random 12-byte nonce for every write. GCM must never reuse a nonce under the
            // same key, and the key here is fixed.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            // A 16-byte tag, matched by the fixed 16-byte slot in the file layout and in Decrypt.
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, plain, cipher, tag);
            // Wire format: [12 nonce][16 tag][... ciphertext]
            var blob = new byte[12 + 16 + cipher.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, 12);
            Buffer.BlockCopy(tag, 0, blob, 12, 16);
            Buffer.BlockCopy(cipher, 0, blob, 28, cipher.Length);
            return blob;
        }

        private static byte[] Decrypt(byte[] blob)
        {
            // 28 bytes is the header alone. A shorter file cannot hold a nonce and tag.
            if (blob.Length < 28) throw new InvalidDataException("L6DB2 cache too short");
            var key = DeriveKey();
            var nonce = new byte[12]; Buffer.BlockCopy(blob, 0, nonce, 0, 12);
            var tag = new byte[16]; Buffer.BlockCopy(blob, 12, tag, 0, 16);
            var cipher = new byte[blob.Length - 28]; Buffer.BlockCopy(blob, 28, cipher, 0, cipher.Length);
            var plain = new byte[cipher.Length];
            using (var gcm = new AesGcm(key, 16))
                gcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }

        /// <summary>Stable purpose key for this cache.</summary>
        private static byte[] DeriveKey() => EncryptionService.DeriveStablePurposeKey("L6DB2");
    }
}
