using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Security;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// The signed-in store accounts kept between runs: every linked account of every platform,
    /// primary first, encrypted at rest in the data folder. Save writes what the auth view model
    /// holds; RestoreInto puts it back at start-up; Remove forgets a platform or one account.
    /// </summary>
    public static class PlatformCredentialStore
    {
        private static readonly object Gate = new object();

        /// <summary>Platform keys as the rest of the program names them, with the view model's single-account properties.</summary>
        private static readonly string[] MultiAccountPlatforms = { "Steam", "Epic", "GOG", "Xbox", "EA", "Itch", "PSN" };
        private static readonly string[] SingleAccountPlatforms = { "Valdemex", "Battlenet", "Riot" };

        private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "PlatformAccounts.sysdat");

        /// <summary>Writes every account the view model holds, replacing what was stored.</summary>
        public static void Save(MultiPlatformAuthViewModel vm)
        {
            if (vm == null) return;
            var all = new Dictionary<string, List<PlatformCredentials>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in MultiAccountPlatforms)
            {
                var list = vm.GetAccounts(p).Where(c => c != null).ToList();
                if (list.Count > 0) all[p] = list;
            }
            foreach (var p in SingleAccountPlatforms)
            {
                var c = SingleFor(vm, p);
                if (c != null) all[p] = new List<PlatformCredentials> { c };
            }
            lock (Gate) Write(all);
        }

        /// <summary>Loads the stored accounts into the view model and marks those platforms signed in.</summary>
        public static void RestoreInto(MultiPlatformAuthViewModel vm)
        {
            if (vm == null) return;
            Dictionary<string, List<PlatformCredentials>> all;
            lock (Gate) all = Read();
            foreach (var (platform, list) in all)
            {
                if (list == null || list.Count == 0) continue;
                if (MultiAccountPlatforms.Contains(platform, StringComparer.OrdinalIgnoreCase))
                {
                    foreach (var c in list.Where(c => c != null)) vm.AddOrUpdateAccount(platform, c);
                }
                else
                {
                    SetSingle(vm, platform, list[0]);
                }
                SetAuthenticated(vm, platform, true);
            }
        }

        /// <summary>The primary stored account of a platform, or null.</summary>
        public static PlatformCredentials? TryLoad(string platform)
            => TryLoadAll(platform).FirstOrDefault();

        /// <summary>Every stored account of a platform, primary first; empty when none.</summary>
        public static IReadOnlyList<PlatformCredentials> TryLoadAll(string platform)
        {
            if (string.IsNullOrWhiteSpace(platform)) return Array.Empty<PlatformCredentials>();
            lock (Gate)
            {
                var all = Read();
                return all.TryGetValue(platform.Trim(), out var list) && list != null
                    ? list.Where(c => c != null).ToList()
                    : Array.Empty<PlatformCredentials>();
            }
        }

        /// <summary>Forgets every account of a platform.</summary>
        public static void Remove(string platform)
        {
            if (string.IsNullOrWhiteSpace(platform)) return;
            lock (Gate)
            {
                var all = Read();
                if (all.Remove(platform.Trim())) Write(all);
            }
        }

        /// <summary>Forgets one account of a platform, matched by its account key.</summary>
        public static void Remove(string platform, string? providerUserId)
        {
            if (string.IsNullOrWhiteSpace(platform)) return;
            if (string.IsNullOrWhiteSpace(providerUserId)) { Remove(platform); return; }
            lock (Gate)
            {
                var all = Read();
                if (!all.TryGetValue(platform.Trim(), out var list) || list == null) return;
                int removed = list.RemoveAll(c => string.Equals(MultiPlatformAuthViewModel.AccountKey(c), providerUserId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (removed == 0) return;
                if (list.Count == 0) all.Remove(platform.Trim());
                Write(all);
            }
        }

        private static PlatformCredentials? SingleFor(MultiPlatformAuthViewModel vm, string platform) => platform switch
        {
            "Valdemex" => vm.ValdemexCredentials,
            "Battlenet" => vm.BattlenetCredentials,
            "Riot" => vm.RiotCredentials,
            _ => null,
        };

        private static void SetSingle(MultiPlatformAuthViewModel vm, string platform, PlatformCredentials c)
        {
            switch (platform.ToLowerInvariant())
            {
                case "valdemex": vm.ValdemexCredentials = c; break;
                case "battlenet": vm.BattlenetCredentials = c; break;
                case "riot": vm.RiotCredentials = c; break;
            }
        }

        private static void SetAuthenticated(MultiPlatformAuthViewModel vm, string platform, bool value)
        {
            switch (platform.ToLowerInvariant())
            {
                case "steam": vm.IsSteamAuthenticated = value; break;
                case "epic": vm.IsEpicAuthenticated = value; break;
                case "gog": vm.IsGogAuthenticated = value; break;
                case "xbox": vm.IsXboxAuthenticated = value; break;
                case "ea": vm.IsEaAuthenticated = value; break;
                case "itch": vm.IsItchAuthenticated = value; break;
                case "psn": vm.IsPsnAuthenticated = value; break;
                case "valdemex": vm.IsValdemexAuthenticated = value; break;
                case "battlenet": vm.IsBattlenetAuthenticated = value; break;
                case "riot": vm.IsRiotAuthenticated = value; break;
            }
        }

        private static Dictionary<string, List<PlatformCredentials>> Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return new(StringComparer.OrdinalIgnoreCase);
                string? json = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                if (string.IsNullOrWhiteSpace(json)) return new(StringComparer.OrdinalIgnoreCase);
                var parsed = JsonSerializer.Deserialize<Dictionary<string, List<PlatformCredentials>>>(json);
                return parsed == null
                    ? new(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, List<PlatformCredentials>>(parsed, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PlatformCredentialStore.Read (suppressed): " + ex.Message);
                return new(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static void Write(Dictionary<string, List<PlatformCredentials>> all)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(JsonSerializer.Serialize(all)));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PlatformCredentialStore.Write (suppressed): " + ex.Message);
            }
        }
    }
}
