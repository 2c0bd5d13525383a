using System;
using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Helpers;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Stamps each connected account's identity onto its library games — and RECONCILES
    /// the account ID the library already carries.
    ///
    /// <para>The account picker groups a platform's games BY whatever id each game
    /// carries, so one account stored under several ids shows up as several rows.
    /// The linked account id is the CANONICAL spelling. Library rows are rewritten
    /// onto it only when the platform's rows carry a single username and either that
    /// username matches the linked account's profile name or the linked id already
    /// sits on some row. Only ids seen on rows with that username are rewritten;
    /// every other row keeps its id. When nothing ties the linked account to the rows,
    /// the pass refuses and logs instead.</para>
    ///
    /// <para>Only empty profile fields are filled. Identity-only: does not touch
    /// play/earned totals, last-played, or any other dataset.</para>
    /// </summary>
    public static class AccountTagBackfill
    {
        /// <summary>
        /// One row per platform: where the account's id lives on the credentials object,
        /// and where it is written on the game row. A null writer stamps the profile
        /// fields only. Riot is backfilled by its own method below.
        /// </summary>
        private static readonly (string Platform, Func<PlatformCredentials, string> Id, Action<GameData, string>? Write)[] Taggers =
        {
            ("Steam",  c => c.UserId, (g, v) => g.SteamAccountId = v),
            // Epic's account id is the Epic AccountId; older saved credentials used UserId.
            ("Epic",   c => First(c?.AccountId, c?.UserId), (g, v) => g.EpicUserId = v),
            ("GOG",    c => c.UserId, (g, v) => g.GogUserId = v),
            ("Xbox",   c => First(c?.UserId, c?.XblUserHash), (g, v) => g.XboxAccountId = v),
            ("EA",     c => c.UserId, (g, v) => g.EaUserId = v),
            ("Itch",   c => c.UserId, (g, v) => g.ItchUserId = v),
            // PSN carries no account id here: presence-only (never a user id).
            ("PSN",    c => string.Empty, null),
        };

        /// <summary>
        /// Backfill identity AND reconcile the account id across the raw library.
        /// Returns the number of game rows changed.
        /// </summary>
        public static int Apply(MultiPlatformAuthViewModel auth, params IEnumerable<GameData>[] collections)
        {
            if (auth == null || collections == null) return 0;
            int changed = 0;
            try
            {
                foreach (var t in Taggers)
                {
                    // Only a platform with exactly one linked account is stamped.
                    var accounts = auth.GetAccounts(t.Platform);
                    // Zero or several linked accounts leave the platform untouched, since the rows
                    // could not be tied to one identity.
                    if (accounts == null || accounts.Count != 1) continue;
                    var cred = accounts[0];
                    if (cred == null) continue;
                    // Ids and names are trimmed here so every later comparison works on trimmed
                    // values.
                    var id = (t.Id(cred) ?? string.Empty).Trim();
                    var username = (cred.ProfileName ?? string.Empty).Trim();
                    changed += Stamp(collections, t.Platform, id, t.Write, username,
                        (cred.AvatarUrl ?? string.Empty).Trim(),
                        (cred.CountryCode ?? string.Empty).Trim(),
                        (cred.CountryFlagUrl ?? string.Empty).Trim(),
                        (cred.MemberSince ?? string.Empty).Trim());
                    // Reconcile the id the library already carries. Skipped when the login
                    // captured no id at all: there is then nothing canonical to align a
                    // library id TO.
                    if (t.Write != null && id.Length > 0)
                        changed += ReconcileSplitIds(collections, t.Platform, id, t.Write, username);
                }
                // Identity-only stamps for platforms whose credentials carry no account id.
                changed += StampUsernameOnly(collections, auth.ValdemexCredentials, "Valdemex");
                changed += StampUsernameOnly(collections, auth.BattlenetCredentials, "Battlenet");
                // Riot: stamped with the resolved Riot display name, never a raw id.
                changed += StampRiot(collections, auth.RiotCredentials);
            }
            catch (Exception ex)
            {
                // A throw must not poison the library load it is tagging for.
                CrashLogger.Breadcrumb($"AccountTagBackfill.Apply (suppressed): {ex.Message}");
            }
            return changed;
        }

        /// <summary>
        /// Fills the account id, <paramref name="username"/>, <paramref name="avatar"/> and
        /// the country / member-since fields on every library game of the platform where
        /// they are still empty; the username only on rows that carry the linked id. Returns
        /// the number of rows changed.
        /// </summary>
        private static int Stamp(IEnumerable<GameData>[] collections, string platform, string id,
            Action<GameData, string>? writeId, string username, string avatar,
            string country = "", string flag = "", string memberSince = "")
        {
            // With nothing to write the collections are not walked at all.
            if (id.Length == 0 && username.Length == 0 && avatar.Length == 0
                && country.Length == 0 && flag.Length == 0 && memberSince.Length == 0) return 0;
            int changed = 0;
            foreach (var coll in collections)
            {
                if (coll == null) continue;
                foreach (var g in coll)
                {
                    if (g == null) continue;
                    if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
                    bool dirty = false;
                    // The ledger key for this row BEFORE the stamp may change it.
                    string ledgerBefore = EvmeRen.Services.Platform.PlaytimeAccountLedger.AccountKeyForGame(g);
                    // The id is written only when the row has none, so an existing different id is
                    // left for ReconcileSplitIds to judge.
                    if (writeId != null && id.Length > 0 && string.IsNullOrWhiteSpace(ReadId(g, platform)))
                    { writeId(g, id); dirty = true; }
                    // The name goes only on rows that carry the linked id (or, with no id to
                    // write, on any row): ReconcileSplitIds reads a row's name as proof of whose
                    // row it is, so a row under another id keeps its empty name.
                    if (username.Length > 0 && string.IsNullOrWhiteSpace(g.PlatformUsername)
                        && (writeId == null || id.Length == 0 || string.Equals(ReadId(g, platform).Trim(), id, StringComparison.OrdinalIgnoreCase)))
                    { g.PlatformUsername = username; dirty = true; }
                    if (avatar.Length > 0 && string.IsNullOrWhiteSpace(g.PlatformAvatar))
                    { g.PlatformAvatar = avatar; dirty = true; }
                    if (country.Length > 0 && string.IsNullOrWhiteSpace(g.PlatformCountry))
                    { g.PlatformCountry = country; dirty = true; }
                    if (flag.Length > 0 && string.IsNullOrWhiteSpace(g.PlatformFlag))
                    { g.PlatformFlag = flag; dirty = true; }
                    if (memberSince.Length > 0 && string.IsNullOrWhiteSpace(g.PlatformMemberSince))
                    { g.PlatformMemberSince = memberSince; dirty = true; }
                    if (dirty)
                    {
                        // The ledger key embeds this row's account identity, so filling the
                        // fields above can move the key. Rekey any stored ledger credit
                        // against the post-stamp key.
                        EvmeRen.Services.Platform.PlaytimeAccountLedger.Rekey(
                            g, ledgerBefore,
                            EvmeRen.Services.Platform.PlaytimeAccountLedger.AccountKeyForGame(g));
                        // A row counts once however many of its fields were filled.
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Collapses library rows that carry the same account under more than one ID,
        /// by rewriting them onto the linked account's ID. Returns the number of rows
        /// whose ID was repointed.
        /// </summary>
        private static int ReconcileSplitIds(IEnumerable<GameData>[] collections, string platform,
            string credId, Action<GameData, string> writeId, string credName)
        {
            if (collections == null || credId.Length == 0 || writeId == null) return 0;

            string? accountName = null;
            bool nameIsAmbiguous = false;
            bool linkedIdOnAnyRow = false;
            int platformRows = 0;
            var idsForPlatform = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var idsTiedToAccount = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var coll in collections)
            {
                if (coll == null) continue;
                foreach (var g in coll)
                {
                    if (g == null) continue;
                    if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
                    platformRows++;

                    // Rows with no id add an empty string, so a blank id counts as one of the
                    // platform's id spellings.
                    var rowId = ReadId(g, platform).Trim();
                    idsForPlatform.Add(rowId);
                    if (string.Equals(rowId, credId, StringComparison.OrdinalIgnoreCase)) linkedIdOnAnyRow = true;

                    var username = (g.PlatformUsername ?? string.Empty).Trim();
                    if (username.Length == 0) continue;
                    if (accountName == null) accountName = username;
                    else if (!string.Equals(accountName, username, StringComparison.OrdinalIgnoreCase))
                        nameIsAmbiguous = true;
                    // Only ids on rows that carry a username are tied to the account; rows without
                    // a username are never rewritten.
                    idsTiedToAccount.Add(rowId);
                }
            }

            if (platformRows == 0) return 0;
            // One id and it is the linked one: nothing can diverge, and this is the
            // steady state — do not log it.
            if (idsForPlatform.Count == 1 && idsForPlatform.Contains(credId)) return 0;

            // The rows are tied to the linked account when they carry exactly one username
            // and either:
            //   - that username reads as the linked account's profile name, or
            //   - the linked account id already sits on one of the rows.
            //
            // Otherwise nothing vouches for whose rows these are — repointing could
            // import game time earned on a different account — so the pass refuses,
            // logs why, and leaves the table exactly as it was.
            bool nameConfirms = credName.Length > 0 && accountName != null
                && string.Equals(credName, accountName, StringComparison.OrdinalIgnoreCase);
            // A matching profile name, or the linked id already on some row, is accepted only when
            // the rows carry a single username.
            bool provesOwnership = !nameIsAmbiguous && accountName != null && (nameConfirms || linkedIdOnAnyRow);

            if (nameIsAmbiguous || accountName == null || !provesOwnership)
            {
                Log($"{platform}: left {platformRows} row(s) alone across {idsForPlatform.Count} id(s) - " +
                    (nameIsAmbiguous
                        ? "rows carry more than one username, so more than one account really is in the library"
                        : accountName == null
                            ? "no row carries a username, so nothing vouches for whose rows these are"
                            : "nothing ties the linked account to these rows (its id is on none of them and it publishes no profile name)") +
                    $". credId='{credId}', credName='{credName}'.");
                return 0;
            }

            // Rewrite only the id spellings the evidence ties to this account. A row whose
            // id is NOT among them keeps its number — and the Log counts those rows.
            var togo = new HashSet<string>(idsTiedToAccount, StringComparer.OrdinalIgnoreCase) { credId };

            int rewritten = 0;
            int refused = 0;
            foreach (var coll in collections)
            {
                if (coll == null) continue;
                foreach (var g in coll)
                {
                    if (g == null) continue;
                    if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
                    var rowId = ReadId(g, platform).Trim();
                    // Rows already on the linked id are neither rewritten nor counted as refused.
                    if (string.Equals(rowId, credId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!togo.Contains(rowId))
                    {
                        refused++;
                        continue;
                    }

                    // The ledger key embeds the account id, and writeId(credId) below changes
                    // it. Capture the BEFORE key, then re-key AFTER the new id is written.
                    string ledgerBefore = EvmeRen.Services.Platform.PlaytimeAccountLedger.AccountKeyForGame(g);
                    writeId(g, credId);
                    EvmeRen.Services.Platform.PlaytimeAccountLedger.Rekey(
                        g, ledgerBefore,
                        EvmeRen.Services.Platform.PlaytimeAccountLedger.AccountKeyForGame(g));
                    rewritten++;
                }
            }

            if (rewritten > 0)
                Log($"{platform}: '{accountName}' was stored under {idsForPlatform.Count} different ids - " +
                    $"moved {rewritten} of {platformRows} row(s) onto the linked account's id '{credId}'. " +
                    "That account now appears ONCE in the account picker instead of one row per id.");
            if (refused > 0)
                Log($"{platform}: left {refused} row(s) alone - their id never appears beside '{accountName}', " +
                    "so nothing proves they belong to this account.");
            // Only repointed ids are counted; profile-field fills were already counted by Stamp.
            return rewritten;
        }

        /// <summary>Leaves a trace of the reconciliation decision. Best-effort: a log
        /// must never take the load down with it.</summary>
        private static void Log(string message)
        {
            try
            {
                DebugLog.WriteToDebugFiles(
                    "PerAccountFilter-Diagnostic.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] AccountTagBackfill.ReconcileSplitIds: {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Stamps the profile fields from credentials that carry no account id of their
        /// own. Identity-only.
        /// </summary>
        private static int StampUsernameOnly(IEnumerable<GameData>[] collections, PlatformCredentials? cred, string platform)
        {
            if (cred == null) return 0;
            // An empty id with a null writer makes Stamp fill profile fields only.
            return Stamp(collections, platform, string.Empty, null,
                (cred.ProfileName ?? string.Empty).Trim(),
                (cred.AvatarUrl ?? string.Empty).Trim(),
                (cred.CountryCode ?? string.Empty).Trim(),
                (cred.CountryFlagUrl ?? string.Empty).Trim(),
                (cred.MemberSince ?? string.Empty).Trim());
        }

        /// <summary>
        /// Stamps the linked Riot account's resolved display name onto the library's Riot
        /// rows. Credentials whose name does not resolve to a real Riot name are left alone.
        /// </summary>
        private static int StampRiot(IEnumerable<GameData>[] collections, PlatformCredentials? cred)
        {
            if (cred == null) return 0;
            var displayName = EvmeRen.Services.Platform.Riot.RiotAccountIdentity.ResolveDisplayName(cred.ProfileName);
            // An unresolved name returns before any field is stamped, including avatar and
            // country.
            if (!EvmeRen.Services.Platform.Riot.RiotAccountIdentity.IsRealName(displayName)) return 0;
            return Stamp(collections, "Riot", string.Empty, null,
                displayName.Trim(),
                (cred.AvatarUrl ?? string.Empty).Trim(),
                (cred.CountryCode ?? string.Empty).Trim(),
                (cred.CountryFlagUrl ?? string.Empty).Trim(),
                (cred.MemberSince ?? string.Empty).Trim());
        }

        /// <summary>
        /// Platforms outside this list read as an empty id, which ReconcileSplitIds treats as one
        /// shared blank id.
        /// </summary>
        private static string ReadId(GameData g, string platform) => (platform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "steam" => g.SteamAccountId ?? string.Empty,
            "epic" => g.EpicUserId ?? string.Empty,
            "gog" => g.GogUserId ?? string.Empty,
            "xbox" => g.XboxAccountId ?? string.Empty,
            "ea" => g.EaUserId ?? string.Empty,
            "itch" => g.ItchUserId ?? string.Empty,
            _ => string.Empty,
        };

        private static string First(params string?[]? candidates)
        {
            if (candidates == null) return string.Empty;
            foreach (var c in candidates)
                if (!string.IsNullOrWhiteSpace(c)) return c.Trim();
            return string.Empty;
        }
    }
}
