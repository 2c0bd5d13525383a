using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// Orden canónico determinista de piezas del Silo: índice (u ordinal) → clave de pieza, invariante entre versiones.
    /// NUNCA reordenes ni reemplaces en sitio: cada pieza nueva se agrega al final.
    /// </summary>
    public static class ArtifactOrdinals
    {
        /// <summary>
        /// Ordinals 0 through 59 cover the whole order; Count is also 60, so appending a piece
        /// makes it fall outside this range.
        /// </summary>
        public const int ArmoryFirst = 0;
        public const int ArmoryLast = 59;

        /// <summary>
        /// Position is identity: inserting, removing or swapping an entry renumbers every later
        /// piece and changes Fingerprint.
        /// </summary>
        private static readonly string[] Order =
        [
            "AssaultRifle", "BullpupRifle", "ServicePistol", "GrenadeLauncher",
            "FragGrenade", "SemtexGrenade", "C4Charge", "SmokeCanister", "StunGrenade",
            "FlashGrenade", "PlateCarrier", "CombatKnife",
            "RedDotSight", "HolographicSight", "MuzzleBrake", "LaserModule", "AngledForegrip",
            "Bipod", "ExtendedMag", "RifleScope", "Suppressor", "DrumMag",
            "BallisticHelmet", "ArmorPlate", "KneePad",
            "TacticalGoggles", "CombatGloves", "Balaclava", "GasMask", "RiotShield",
            "TacticalVisor", "BakaSentinel",
            "CombatDagger", "Machete", "Kukri", "Karambit", "Stiletto", "Tomahawk",
            "BreachCharge", "WeaponLight", "ReconDrone",
            "RankPip", "ChevronBar", "ServiceBar", "CollarDevice", "UnitPatch",
            "CampaignRibbon", "WingsBadge", "MeritCross", "CommandStar", "DogTags",
            "AmmoCrate", "SupplyManifest", "Footlocker",
            "DepotKey", "RationCoin", "IssueWatch", "SealedOrders", "CourierSatchel",
            "BunnyEars",
        ];

        /// <summary>
        /// Sixty entries; At treats any ordinal from zero up to but not including this as valid.
        /// </summary>
        public static int Count => Order.Length;

        // primer y último ordinal de cada categoría dentro del orden
        public static readonly (int First, int Last)[] ArmorySets =
        [
            (0, 11), (12, 21), (22, 31), (32, 40), (41, 49), (50, 54), (55, 59),
        ];

        /// <summary>
        /// Built lazily on first lookup; concurrent first calls may each build an index, and the
        /// last one assigned wins with identical contents.
        /// </summary>
        private static Dictionary<string, int>? _byKey;

        /// <summary>
        /// Ordinal de <paramref name="key"/> (con o sin el prefijo "Trinket."), o -1 si está
        /// vacía o no es una pieza del Silo.
        /// </summary>
        public static int Of(string key)
        {
            // Null, empty or whitespace keys return -1 before the prefix check, so they never
            // reach the index.
            if (string.IsNullOrWhiteSpace(key)) return -1;
            // The prefix is matched case-sensitively and is eight characters long, so
            // "Trinket.Bipod" becomes "Bipod" but "trinket.Bipod" stays whole and misses.
            var bare = key.StartsWith("Trinket.", StringComparison.Ordinal) ? key[8..] : key;
            _byKey ??= BuildIndex();
            return _byKey.TryGetValue(bare, out var ordinal) ? ordinal : -1;
        }

        // Inverso: clave de pieza de un ordinal (string vacío si el número no corresponde a
        // nada de esta compilación).
        public static string At(int ordinal) =>
            ordinal >= 0 && ordinal < Order.Length ? Order[ordinal] : string.Empty;

        /// <summary>
        /// Huella del orden compilado: índice:clave; en SHA256 truncado a 8 bytes. Estable: solo
        /// cambia si alguien editó el orden.
        /// </summary>
        public static string Fingerprint()
        {
            // Each entry is written as "index:key;", for example "0:AssaultRifle;1:BullpupRifle;",
            // so both a renamed key and a moved key alter the text.
            var sb = new StringBuilder();
            for (var i = 0; i < Order.Length; i++)
                sb.Append(i).Append(':').Append(Order[i]).Append(';');
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            // Sixteen hex characters are the first 8 of the 32 hash bytes.
            return Convert.ToHexString(hash)[..16];
        }

        private static Dictionary<string, int> BuildIndex()
        {
            var dict = new Dictionary<string, int>(Order.Length, StringComparer.Ordinal);
            // A duplicate key would keep its last ordinal, making Of disagree with the earlier
            // position.
            for (var i = 0; i < Order.Length; i++) dict[Order[i]] = i;
            return dict;
        }
    }
}
