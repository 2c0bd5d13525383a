/*
 * Two static lookups share the armory item keys: one maps each key to a short English story, the
 * other to an English display name. Both accept keys with or without a leading "Trinket." prefix,
 * build their ordinal dictionary once on first use and keep it in a static field. The English text
 * is passed to the localization manager on the way out. An unknown or blank key gives an empty
 * story, while an unknown name falls back to the key split into words.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// One-paragraph snippets shown when a player taps an owned armory item.
    /// Keys match the reward ItemName (which equals the inventory Key for armory).
    /// </summary>
    public static class ArmoryArtifactLore
    {
        /// <summary>
        /// Null until the first call to For, EnglishFor or All. Whichever runs first builds it with
        /// ??=, and all three then read the same instance.
        /// </summary>
        private static Dictionary<string, string>? _stories;

        /// <summary>
        /// Strips the prefix, looks up the bare key and returns the translated story. For example,
        /// "Trinket.Bipod" becomes "Bipod", finds its sentence and hands that sentence to Tr. A
        /// missing key or an entry with empty text returns an empty string rather than a
        /// translation.
        /// </summary>
        public static string For(string key)
        {
            // Returning early also keeps StartsWith from being called on a null key.
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            // "Trinket." is eight characters, so key[8..] drops exactly the prefix:
            // "Trinket.DogTags" becomes "DogTags". The ordinal check is case-sensitive, so
            // "trinket.DogTags" is kept whole and will not match any entry.
            string k = key.StartsWith("Trinket.", StringComparison.Ordinal) ? key[8..] : key;
            _stories ??= Build();
            // Both conditions must hold, so Tr is never asked to translate an empty string. Tr
            // receives the English sentence itself, so rewording a story changes what is passed to
            // it.
            return _stories.TryGetValue(k, out string? s) && !string.IsNullOrEmpty(s)
                ? LocalizationManager.Tr(s)
                : string.Empty;
        }

        /// <summary>The English prose behind <see cref="For"/>, for callers that
        /// build their own title lookup and then look the story up in a second step.</summary>
        public static string EnglishFor(string key)
        {
            // Same blank-key guard and prefix handling as For, so both methods resolve a given key
            // to the same entry.
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string k = key.StartsWith("Trinket.", StringComparison.Ordinal) ? key[8..] : key;
            _stories ??= Build();
            // No Tr call here: the caller gets the untranslated sentence and can pass it to its
            // own localization step.
            return _stories.TryGetValue(k, out string? s) ? s : string.Empty;
        }

        /// <summary>
        /// Exposes the cached dictionary, keyed by bare names without the prefix, as a read-only
        /// view. It is built first if nothing has touched it yet.
        /// </summary>
        public static IReadOnlyDictionary<string, string> All => _stories ??= Build();

        /// <summary>
        /// Entries are set through the indexer rather than Add, so a repeated key would silently
        /// replace the earlier story instead of throwing. The keys here mirror the ones in
        /// ArmoryArtifactNames.
        /// </summary>
        private static Dictionary<string, string> Build()
        {
            // Ordinal comparison makes lookups exact and case-sensitive: "Bipod" matches, "bipod"
            // does not.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Weapons
            d["AssaultRifle"] = "Issued, carried, and handed back so many times the serial has worn smooth. The armorer logged it as serviceable every year without once writing down who had it.";
            d["BullpupRifle"] = "Short enough to bring through a doorway without turning sideways, which is the entire argument for building a rifle backward. Nobody who carried one wanted the long version back.";
            d["ServicePistol"] = "The thing on the belt that nobody expects to use. Its finish is worn through at the holster line and nowhere else, which tells you the whole story.";
            d["GrenadeLauncher"] = "Heavy, awkward, and the only thing anyone asked for twice. The drum still turns without a sound, which took someone a long evening and a lot of oil.";
            // Grenades
            d["FragGrenade"] = "Inert now, and stenciled to say so. It sat in a pouch for eleven months and came home in the same condition it left, which counts as a good outcome.";
            d["SemtexGrenade"] = "Soft enough to press into a corner and stay there. The tape around the middle is not issue — someone added it, and everyone copied them.";
            d["C4Charge"] = "A brick of the most patient explosive ever made. You can drop it, burn it, and stand on it; it only ever answers to the detonator in the top.";
            d["SmokeCanister"] = "Pulled once during a training run and never replaced on the manifest. The scorch ring around the base is the only thing it has to say for itself.";
            d["StunGrenade"] = "Six ports, one very loud second. The body is dented on one side from being thrown against a wall it was supposed to go over.";
            d["FlashGrenade"] = "White light and nothing else. The emitter has a hairline crack across it that no one could explain and no one wanted to test.";
            // Armor
            d["PlateCarrier"] = "The webbing has faded everywhere except under the pouches, so you can still read exactly how its owner liked to be set up. Nobody has moved anything since.";
            // Attachments
            d["CombatKnife"] = "Sharpened far more often than it was ever used. The cord wrap was redone by hand, badly, and then never redone again.";
            d["RedDotSight"] = "Zeroed once, correctly, and then guarded from anyone who might touch the turrets. The adjustment caps are taped down.";
            d["HolographicSight"] = "Draws a ring and a dot on the world and asks nothing else of you. The window is scratched at the edges and perfectly clear in the middle, which is all that matters.";
            d["MuzzleBrake"] = "Redirects the blast sideways and makes it everyone else's problem. Universally loved by the person shooting and nobody standing beside them.";
            d["LaserModule"] = "Invisible unless you have the right eyes for it. The mount has been shimmed with a strip of beer can, which held better than the issued part.";
            d["AngledForegrip"] = "Polymer, worn to a shine on the left side only. Its owner was right-handed and pulled harder than they thought.";
            d["Bipod"] = "Both legs deploy with the same tired click. One is a centimeter shorter than the other and has been for years.";
            d["ExtendedMag"] = "Ten more than standard, and heavier in exactly the way ten more should be. The follower still rises clean.";
            d["RifleScope"] = "Glass that cost more than everything it was ever mounted on. The lens cap is missing and was replaced with a sock.";
            d["Suppressor"] = "Not quiet — quieter. The finish is burned off the first three centimeters and no amount of scrubbing has ever brought it back.";
            d["DrumMag"] = "Holds an unreasonable amount and weighs accordingly. Loading it is a two-person job and everyone pretends otherwise.";
            // Cosmetics
            d["BallisticHelmet"] = "Rail-mounted, chin-strapped, and adjusted so many times the buckle no longer holds a setting. There is a name written inside in marker, then crossed out, then written again.";
            d["ArmorPlate"] = "Ceramic, and heavier than it looks in every way that matters. It has been dropped once, which is technically enough to retire it, so it was quietly kept instead.";
            d["KneePad"] = "Ground down flat on the outside edge. Whoever wore these spent a lot of their life on one knee behind something solid.";
            d["TacticalGoggles"] = "The strap has lost its stretch and the lens has a scratch at the exact height of the left eye. Still better than the alternative.";
            d["CombatGloves"] = "The right index finger is worn through and stitched closed with the wrong color thread. The left glove is nearly new.";
            d["Balaclava"] = "Knit, unbranded, and stretched permanently out of shape around the eye port. It smells faintly of cold air and nothing else.";
            d["GasMask"] = "Filter long expired, seal still perfect. It has been checked more recently than anything else on this shelf and has never once been needed.";
            d["RiotShield"] = "Polycarbonate, gouged across the face in a pattern that reads like a bad afternoon. It still passes inspection.";
            d["TacticalVisor"] = "Flips down over the helmet and turns the dark into a readable green. The battery door is held on with tape, as it is on every single one of these ever issued.";
            d["BakaSentinel"] = "Stands watch without complaint, which is most of what the job is. Somewhere after the third drink the watch becomes a video call, first to whoever is awake and then to whoever is not, and the post is technically still manned throughout. Kept on the rack for greyheron.";
            // Melee
            d["CombatDagger"] = "Double-edged, blackened, and never once used for anything more dramatic than cutting cord. That is the ideal career for a knife like this.";
            d["Machete"] = "Issued for vegetation and used for absolutely everything else. The edge has been reground so many times the blade has changed shape.";
            d["Kukri"] = "Forward-weighted, so it does the work for you if you let it. This one has a maker's mark that no catalog has ever matched.";
            d["Karambit"] = "Curved, ring-pommeled, and designed to be very difficult to lose hold of. Carried far more often than drawn.";
            d["Stiletto"] = "A trench knife with a needle profile and no cutting edge worth speaking of. An old idea that keeps being reissued because it keeps working.";
            d["Tomahawk"] = "Sold as a breaching tool and used as one, mostly on hinges and padlocks. The head has been reseated twice and is loose again.";
            // Tools
            d["BreachCharge"] = "A frame charge, pre-cut and ready to hang on a door. It is the only patient thing in a room full of people who are not.";
            d["WeaponLight"] = "Six hundred lumens and a pressure pad taped along the grip. The lens is cloudy from being cleaned with a sleeve for years.";
            d["ReconDrone"] = "Folds to the size of a paperback and sees around a corner you would otherwise have to walk around. This one was never issued to anyone — it was bought outright.";
            // Service medals — blue identity set (ribbons/decorations).
            d["RankPip"] = "One small piece of metal that changes who gets asked the difficult questions. Its pin is bent from being put on in a hurry.";
            d["ChevronBar"] = "Sewn on, taken off, sewn on again a size up. The thread holes from the first posting are still visible under good light.";
            d["ServiceBar"] = "A quiet way of saying how long. Nobody wears one to be looked at, and everybody notices.";
            d["CollarDevice"] = "Small, sharp-backed, and forever falling into the bottom of a bag. This is the spare of the spare and it outlasted both.";
            d["UnitPatch"] = "Hook-and-loop, faded to about half its original color, with the outline of a second patch worn into the felt behind it.";
            d["CampaignRibbon"] = "A strip of woven color standing in for a year of someone's life. The reverse still has the pin scratch from the day it was issued.";
            d["WingsBadge"] = "Awarded for doing the thing that most people only ever read about. The enamel is chipped on the left wing and has never been touched up.";
            d["MeritCross"] = "Given rather than earned by measurement, which is why nobody can quite explain what it takes. Everyone who has one was told by somebody else that they should.";
            d["CommandStar"] = "The last thing on the shelf and the hardest to put there. It is not awarded for one act — it is awarded for all of them, at the end, by people who were watching the whole time.";
            // Service medals — brown logistics / QoL set.
            d["DogTags"] = "Two identical tags on one chain, so that whatever happens, one of them stays with the record and one of them stays with you. The same name, kept in two places on purpose.";
            d["AmmoCrate"] = "Stenciled on all four sides, because the one side facing you is never the one with the writing. It has been opened and re-sealed so many times the lid no longer sits flush.";
            d["SupplyManifest"] = "A single sheet listing the same item in three different stores, each with its own code for it. Whoever kept this ledger understood that owning a thing and finding it again are two separate problems.";
            d["Footlocker"] = "Everything one person was issued, in one box, with the name stenciled twice because the first attempt was crooked. The lock still works and nobody has the key.";
            d["DepotKey"] = "Not the key to a door — the key to the place the doors are kept. It opens every shelf in the building and there was only ever one, which is why it is on a chain and not in a drawer.";
            d["RationCoin"] = "A brass chit worth one hot meal, and worth considerably more than that by the end of a long week. It was never money and everybody spent it like money.";
            d["IssueWatch"] = "Plain, accurate, and the only thing on the list that anybody ever asked to keep. The strap has been replaced twice and the case has not been opened once.";
            d["SealedOrders"] = "Still sealed. The envelope has been carried far enough to soften at the corners and nobody has ever been willing to be the person who opened it early.";
            d["CourierSatchel"] = "The bag that moved everything and was opened by nobody. Two locks, one strap worn through to the webbing, and a flap that has never once been photographed.";
            // In ArmoryArtifactNames this key reads as "Lucky Ears", not its spaced form "Bunny
            // Ears".
            d["BunnyEars"] = "Kept behind the counter for marigoldtea, who answered in French long before anyone asked them to. Handed to everyone who takes the same trouble.";
            return d;
        }
    }

    /// <summary>
    /// English display names for the armory catalog, mirroring
    /// <see cref="ArmoryArtifactLore"/>: the English string doubles as the
    /// lookup key. Keys not listed read as spaced words.
    /// </summary>
    public static class ArmoryArtifactNames
    {
        /// <summary>
        /// Lazily built cache of display names, shared by For and All in the same way as the story
        /// cache above.
        /// </summary>
        private static Dictionary<string, string>? _names;

        /// <summary>
        /// Goes through the Instance indexer with the English name as the key, rather than the
        /// static Tr used for stories.
        /// </summary>
        private static string Tr(string english) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[english];

        /// <summary>
        /// Display name for an armory key; keys without an entry fall back to
        /// their spaced form.
        /// </summary>
        public static string For(string key)
        {
            // A null, empty or whitespace key returns empty and never reaches the prefix check or
            // Spaced.
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            // Uses the same prefix strip as the story lookup, so "Trinket.RationCoin" and
            // "RationCoin" give the same name.
            string k = key.StartsWith("Trinket.", StringComparison.Ordinal) ? key[8..] : key;
            _names ??= Build();
            // A listed key is translated, but the Spaced fallback is returned as is, without Tr.
            // For example, an unlisted "NightVision" shows as "Night Vision" in every language.
            return _names.TryGetValue(k, out string? n) ? Tr(n) : Spaced(k);
        }

        /// <summary>
        /// Read-only view of the cached names, keyed by bare names, built on first access.
        /// </summary>
        public static IReadOnlyDictionary<string, string> All => _names ??= Build();

        /// <summary>
        /// Inserts a space before each uppercase letter whose previous character is not uppercase.
        /// "C4Charge" gives "C4 Charge" because '4' is not uppercase, and "Mk2Scope" gives "Mk2
        /// Scope". A run of capitals stays joined: in "HUDLight", 'U', 'D' and 'L' each follow a
        /// capital, so the result is "HUDLight". The only caller passes a non-blank key.
        /// </summary>
        private static string Spaced(string key)
        {
            // The capacity only presizes the builder; it grows on its own if more spaces are
            // needed.
            var sb = new System.Text.StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                // The i > 0 check keeps a key that starts with a capital from getting a leading
                // space.
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1]))
                    sb.Append(' ');
                sb.Append(key[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparer like the story table. The indexer initializer
        /// means a duplicated key keeps its last value instead of throwing.
        /// </summary>
        private static Dictionary<string, string> Build() => new(StringComparer.Ordinal)
        {
            ["AssaultRifle"]     = "Assault Rifle",
            ["BullpupRifle"]     = "Bullpup Rifle",
            ["ServicePistol"]    = "Service Pistol",
            ["GrenadeLauncher"]  = "Grenade Launcher",
            ["FragGrenade"]      = "Frag Grenade",
            ["SemtexGrenade"]    = "Semtex Grenade",
            ["C4Charge"]         = "C4 Charge",
            ["SmokeCanister"]    = "Smoke Canister",
            ["StunGrenade"]      = "Stun Grenade",
            ["FlashGrenade"]     = "Flash Grenade",
            ["PlateCarrier"]     = "Plate Carrier",
            ["CombatKnife"]      = "Combat Knife",
            ["RedDotSight"]      = "Red Dot Sight",
            ["HolographicSight"] = "Holographic Sight",
            ["MuzzleBrake"]      = "Muzzle Brake",
            ["LaserModule"]      = "Laser Module",
            ["AngledForegrip"]   = "Angled Foregrip",
            ["Bipod"]            = "Bipod",
            ["ExtendedMag"]      = "Extended Mag",
            ["RifleScope"]       = "Rifle Scope",
            ["Suppressor"]       = "Suppressor",
            ["DrumMag"]          = "Drum Mag",
            ["BallisticHelmet"]  = "Ballistic Helmet",
            ["ArmorPlate"]       = "Armor Plate",
            ["KneePad"]          = "Knee Pad",
            ["TacticalGoggles"]  = "Tactical Goggles",
            ["CombatGloves"]     = "Combat Gloves",
            ["Balaclava"]        = "Balaclava",
            ["GasMask"]          = "Gas Mask",
            ["RiotShield"]       = "Riot Shield",
            ["TacticalVisor"]    = "Tactical Visor",
            ["BakaSentinel"]     = "Baka Sentinel",
            ["CombatDagger"]     = "Combat Dagger",
            ["Machete"]          = "Machete",
            ["Kukri"]            = "Kukri",
            ["Karambit"]         = "Karambit",
            ["Stiletto"]         = "Stiletto",
            ["Tomahawk"]         = "Tomahawk",
            ["BreachCharge"]     = "Breach Charge",
            ["WeaponLight"]      = "Weapon Light",
            ["ReconDrone"]       = "Recon Drone",
            ["RankPip"]          = "Rank Pip",
            ["ChevronBar"]       = "Chevron Bar",
            ["ServiceBar"]       = "Service Bar",
            ["CollarDevice"]     = "Collar Device",
            ["UnitPatch"]        = "Unit Patch",
            ["CampaignRibbon"]   = "Campaign Ribbon",
            ["WingsBadge"]       = "Wings Badge",
            ["MeritCross"]       = "Merit Cross",
            ["CommandStar"]      = "Command Star",
            ["DogTags"]          = "Dog Tags",
            ["AmmoCrate"]        = "Ammo Crate",
            ["SupplyManifest"]   = "Supply Manifest",
            ["Footlocker"]       = "Footlocker",
            ["DepotKey"]         = "Depot Key",
            ["RationCoin"]       = "Ration Coin",
            ["IssueWatch"]       = "Issue Watch",
            ["SealedOrders"]     = "Sealed Orders",
            ["CourierSatchel"]   = "Courier Satchel",
            ["BunnyEars"]        = "Lucky Ears",
        };
    }
}
