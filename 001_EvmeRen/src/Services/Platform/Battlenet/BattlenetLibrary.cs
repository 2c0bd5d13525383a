using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeRen.Helpers.Valdemex;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Platform.Battlenet
{
    /// <summary>A Battle.net game known on this machine: installed (from the launcher's product database) or owned (from the account's games list).</summary>
    public sealed class BattlenetLocalGame
    {
        public string ProductCode { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string InstallPath { get; init; } = string.Empty;
        public bool IsInstalled { get; init; }
    }

    /// <summary>One entry of the account's games-and-subscriptions list.</summary>
    public sealed class BattlenetOwnedGame
    {
        public string TitleId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
    }

    /// <summary>Launcher product codes and the titles they install.</summary>
    internal static class BattlenetProducts
    {
        internal static readonly Dictionary<string, string> NameByCode = new(StringComparer.OrdinalIgnoreCase)
        {
            ["wow"] = "World of Warcraft",
            ["wow_classic"] = "World of Warcraft Classic",
            ["pro"] = "Overwatch 2",
            ["d3"] = "Diablo III",
            ["fenris"] = "Diablo IV",
            ["osi"] = "Diablo II: Resurrected",
            ["hs_beta"] = "Hearthstone",
            ["s2"] = "StarCraft II",
            ["s1"] = "StarCraft: Remastered",
            ["hero"] = "Heroes of the Storm",
            ["w3"] = "Warcraft III: Reforged",
            ["viper"] = "Call of Duty: Black Ops 4",
            ["odin"] = "Call of Duty: Modern Warfare",
            ["zeus"] = "Call of Duty: Black Ops Cold War",
            ["fore"] = "Call of Duty: Vanguard",
            ["lazr"] = "Call of Duty: Modern Warfare 2 Campaign Remastered",
            ["wlby"] = "Crash Bandicoot 4: It's About Time",
            ["rtro"] = "Blizzard Arcade Collection",
        };

        /// <summary>Launcher entries that are not games.</summary>
        internal static readonly HashSet<string> NonGames = new(StringComparer.OrdinalIgnoreCase) { "agent", "bna", "battle.net" };

        internal static string CodeForName(string? name)
        {
            string key = Compact(name);
            foreach (var kv in NameByCode)
                if (Compact(kv.Value) == key) return kv.Key;
            return string.Empty;
        }

        internal static string Compact(string? s)
            => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// The Battle.net games of this machine: every product the launcher has installed, read from
    /// its product database (ProgramData\Battle.net\Agent\product.db, a protobuf list of installs),
    /// followed by the account's owned games from <see cref="BattlenetOwnedCache"/> that aren't
    /// installed.
    /// </summary>
    public static class BattlenetLocalLibraryReader
    {
        public static string ProductDbPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Battle.net", "Agent", "product.db");

        public static IReadOnlyList<BattlenetLocalGame> GetGames()
        {
            var games = new List<BattlenetLocalGame>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(ProductDbPath))
                    foreach (var g in ParseProductDb(File.ReadAllBytes(ProductDbPath)))
                        if (seen.Add(g.ProductCode)) games.Add(g);
            }
            catch { }
            foreach (var owned in BattlenetOwnedCache.Load())
            {
                string code = string.IsNullOrWhiteSpace(owned.ProductCode) ? BattlenetProducts.CodeForName(owned.Name) : owned.ProductCode;
                if (string.IsNullOrWhiteSpace(code)) code = "title:" + (string.IsNullOrWhiteSpace(owned.TitleId) ? BattlenetProducts.Compact(owned.Name) : owned.TitleId);
                if (!seen.Add(code)) continue;
                games.Add(new BattlenetLocalGame { ProductCode = code, Name = owned.Name, IsInstalled = false });
            }
            return games;
        }

        /// <summary>
        /// ProductDb: field 1 repeats ProductInstall { 1 uid, 2 product_code, 3 settings { 1
        /// install_path }, 4 cached_product_state { 1 base_product_state { 1 installed } } }.
        /// </summary>
        public static IReadOnlyList<BattlenetLocalGame> ParseProductDb(byte[] db)
        {
            var list = new List<BattlenetLocalGame>();
            if (db == null || db.Length == 0) return list;
            foreach (var install in ProtobufFieldReader.ReadFields(db, 0, db.Length))
            {
                if (install.Tag != 1 || install.Wire != ProtobufFieldReader.WireType.LengthDelimited) continue;
                string uid = string.Empty, code = string.Empty, path = string.Empty;
                bool installed = false;
                foreach (var f in ProtobufFieldReader.ReadFields(db, install.DataOffset, install.DataOffset + install.DataLength))
                {
                    if (f.Wire != ProtobufFieldReader.WireType.LengthDelimited) continue;
                    if (f.Tag == 1) uid = Text(db, f);
                    else if (f.Tag == 2) code = Text(db, f);
                    else if (f.Tag == 3) path = SubText(db, f, 1);
                    else if (f.Tag == 4) installed = InstalledFlag(db, f);
                }
                if (string.IsNullOrWhiteSpace(code) || BattlenetProducts.NonGames.Contains(code)) continue;
                string name = BattlenetProducts.NameByCode.TryGetValue(code, out var known) ? known
                    : !string.IsNullOrWhiteSpace(path) ? new DirectoryInfo(path.TrimEnd('/', '\\')).Name : uid;
                list.Add(new BattlenetLocalGame
                {
                    ProductCode = code,
                    Name = name,
                    InstallPath = path.Replace('/', Path.DirectorySeparatorChar),
                    IsInstalled = installed || (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)),
                });
            }
            return list;
        }

        private static string Text(byte[] b, ProtobufFieldReader.Field f) => Encoding.UTF8.GetString(b, f.DataOffset, f.DataLength);

        private static string SubText(byte[] b, ProtobufFieldReader.Field parent, int tag)
        {
            foreach (var f in ProtobufFieldReader.ReadFields(b, parent.DataOffset, parent.DataOffset + parent.DataLength))
                if (f.Tag == tag && f.Wire == ProtobufFieldReader.WireType.LengthDelimited) return Text(b, f);
            return string.Empty;
        }

        private static bool InstalledFlag(byte[] b, ProtobufFieldReader.Field state)
        {
            foreach (var bps in ProtobufFieldReader.ReadFields(b, state.DataOffset, state.DataOffset + state.DataLength))
            {
                if (bps.Tag != 1 || bps.Wire != ProtobufFieldReader.WireType.LengthDelimited) continue;
                foreach (var f in ProtobufFieldReader.ReadFields(b, bps.DataOffset, bps.DataOffset + bps.DataLength))
                    if (f.Tag == 1 && f.Wire == ProtobufFieldReader.WireType.Varint) return f.VarintValue != 0;
            }
            return false;
        }
    }

    /// <summary>The account's owned games as last read at sign-in, kept encrypted in the data folder.</summary>
    public static class BattlenetOwnedCache
    {
        private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "BattlenetOwned.sysdat");

        public static void Save(List<BattlenetOwnedGame> games)
        {
            string dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, EncryptionService.EncryptString(JsonSerializer.Serialize(games ?? new List<BattlenetOwnedGame>())));
        }

        public static List<BattlenetOwnedGame> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<BattlenetOwnedGame>();
                string? json = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                return string.IsNullOrWhiteSpace(json) ? new List<BattlenetOwnedGame>()
                    : JsonSerializer.Deserialize<List<BattlenetOwnedGame>>(json) ?? new List<BattlenetOwnedGame>();
            }
            catch { return new List<BattlenetOwnedGame>(); }
        }
    }

    /// <summary>Reads the account site's games-and-subs answer into owned games.</summary>
    public static class BattlenetGamesAndSubsClient
    {
        /// <summary>
        /// One owned game per game account (a title owned in several regions counts once); the name
        /// is the localized title name. Empty for anything that isn't the expected JSON.
        /// </summary>
        public static List<BattlenetOwnedGame> ParseOwned(string json)
        {
            var owned = new List<BattlenetOwnedGame>();
            if (string.IsNullOrWhiteSpace(json)) return owned;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("gameAccounts", out var accounts) || accounts.ValueKind != JsonValueKind.Array) return owned;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in accounts.EnumerateArray())
                {
                    string name = Str(a, "localizedGameName");
                    if (name.Length == 0) name = Str(a, "titleName");
                    if (name.Length == 0) continue;
                    string titleId = a.TryGetProperty("titleId", out var t) ? (t.ValueKind == JsonValueKind.Number ? t.GetRawText() : Str(a, "titleId")) : string.Empty;
                    if (!seen.Add(titleId.Length > 0 ? titleId : name)) continue;
                    owned.Add(new BattlenetOwnedGame
                    {
                        TitleId = titleId,
                        Name = name,
                        Region = Str(a, "region"),
                        ProductCode = BattlenetProducts.CodeForName(name),
                    });
                }
            }
            catch { }
            return owned;
        }

        private static string Str(JsonElement o, string name)
            => o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : string.Empty;
    }

    /// <summary>
    /// Battle.net sign-in goes through the program's server, which holds the OAuth client and
    /// receives the callback; the app only opens the start page with a fresh state and reads the
    /// code off the callback URL.
    /// </summary>
    public static class BattlenetOAuthClient
    {
        public const string AuthorizeStartUrl = "https://api.example/api/platform/battlenet/authorize";

        public static string GenerateState()
            => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        public static string BuildAuthorizeUrl(string state)
            => AuthorizeStartUrl + "?state=" + Uri.EscapeDataString(state ?? string.Empty);
    }
}
