/*
 * Keeps a static catalog of UI sound effects keyed by string and writes them as audio files into a
 * Data\sounds folder under the app's base directory. The static constructor fills the catalog with
 * synthesizer factories and WPF pack-URI resources, and builds the navigation and window picker
 * lists plus the key sets the validators use. EnsureGenerated checks a version marker, clears
 * stale .wav files, copies embedded resources out, then synthesizes whichever .wav files are still
 * missing. PathFor maps any key to a hashed file name and picks the .mp3 over the .wav, so files
 * exist there only after EnsureGenerated has written them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core;

/// <summary>
/// Built-in sound catalog. The bundled effects are original, copyright-free tones
/// (<see cref="SoundSynth"/>) rendered once into the Data\sounds folder as the shipped .wav
/// assets and played by <see cref="SoundService"/>. Every effect is envelope-shaped
/// (attack/decay) so short UI sounds never pop or click.
/// </summary>
public static class SoundAssetProvider
{
    /// <summary>
    /// Never registered in the catalog or resource table, so no file is ever written for it; both
    /// validators accept it and playback callers compare against it before asking for a path.
    /// </summary>
    public const string OffKey = "off";
    /// <summary>
    /// These four utility keys go only into _catalog, not into any option list or key set, so
    /// IsValidNavigation and IsValidWindow return false for them.
    /// </summary>
    public const string CompletionKey = "complete_triumph";
    public const string MessageKey = "notify_message";
    public const string FriendRequestKey = "notify_friendrequest";
    public const string MessageSentKey = "notify_messagesent";
    /// <summary>
    /// Registered twice in the constructor: as a synthesized navigation effect and as a bundled
    /// .mp3 resource. The copied-out resource wins when it can be written; otherwise the
    /// synthesized .wav is used.
    /// </summary>
    public const string DefaultNavigationKey = "nav_mouseclick";
    public const string DefaultWindowKey = "win_chime";

    /// <summary>Bump when a bundled effect's tone changes so stale .wav assets are regenerated.</summary>
    private const int CatalogVersion = 6;

    /// <summary>
    /// Maps a key to a factory that renders a fresh sample buffer on each call. Holds navigation,
    /// synthesized window and utility keys, but not the resource-only window keys, so AllKeys omits
    /// those.
    /// </summary>
    private static readonly Dictionary<string, Func<double[]>> _catalog = new();
    /// <summary>
    /// Picker entries in registration order; the Off entry is appended after all registrations, so
    /// it always ends up last in each list.
    /// </summary>
    private static readonly List<SoundOption> _navOptions = new();
    private static readonly List<SoundOption> _winOptions = new();
    /// <summary>
    /// Membership sets behind the validators; the window set also holds the resource-only window
    /// keys.
    /// </summary>
    private static readonly HashSet<string> _navKeys = new();
    private static readonly HashSet<string> _winKeys = new();
    /// <summary>
    /// Key to bundled resource, copied out by EnsureGenerated before any synthesis so that a copied
    /// file can replace the synthetic one.
    /// </summary>
    private static readonly Dictionary<string, SoundResourceAsset> _resourceAssets = new();

    /// <summary>
    /// Runs once, before first use of any member. All registrations happen here, so every list, set
    /// and dictionary is complete before EnsureGenerated or a picker reads them.
    /// </summary>
    static SoundAssetProvider()
    {
        // Clicks / UI feedback (navigation sounds) — crafted like digital, tactile UI noises.
        RegNav(DefaultNavigationKey, "Mouse Click (recommended)", MouseClick());
        // Each call invokes the factory method, which only returns a lambda; no audio is rendered
        // until EnsureGenerated invokes it while writing a file.
        RegNav("nav_digitalburst", "Digital Burst", DigitalBurst());
        RegNav("nav_mechanicalswitch", "Mechanical Switch", MechanicalSwitch());
        RegNav("nav_glassclink", "Glass Clink", GlassClink());
        RegNav("nav_metalclick", "Metal Click", MetalClick());
        RegNav("nav_typewriterkey", "Typewriter Key", TypewriterKey());
        RegNav("nav_woodtap", "Wood Tap", WoodTap());
        RegNav("nav_springboing", "Spring Boing", SpringBoing());
        RegNav("nav_laserzap", "Laser Zap", LaserZap());
        RegNav("nav_camerashutter", "Camera Shutter", CameraShutter());
        RegNav("nav_cardflip", "Card Flip", CardFlip());
        RegNav("nav_solenoidclick", "Solenoid Click", SolenoidClick());
        RegNav("nav_softpop", "Soft Pop", SoftPop());
        RegNav("nav_bassclick", "Bass Click", BassClick());
        RegNav("nav_crispsnap", "Crisp Snap", CrispSnap());

        // Window-open sounds.
        RegWin(DefaultWindowKey, "Chime (recommended)", SimpleChime());
        RegWin("win_bellring", "Bell Ring", BellRing());
        RegWin("win_glassbell", "Glass Bell", GlassBell());
        RegWin("win_harpgliss", "Harp Gliss", HarpGliss());
        RegWin("win_dulcimer", "Dulcimer", Dulcimer());
        RegWin("win_xylophone", "Xylophone", Xylophone());
        RegWin("win_marimba", "Marimba", Marimba());
        RegWin("win_kalimba", "Kalimba", Kalimba());
        RegWin("win_gong", "Gong", GongSound());
        RegWin("win_waterphone", "Waterphone", Waterphone());
        RegWin("win_celesta", "Celesta", Celesta());
        RegWin("win_glasspad", "Glass Pad", GlassPad());
        RegWin("win_vibraphone", "Vibraphone", Vibraphone());
        RegWin("win_tubularbell", "Tubular Bell", TubularBell());
        RegWin("win_shamisen", "Shamisen", Shamisen());
        // Resource-only window sounds have no synthesized fallback: if the resource stream cannot
        // be read, no file is written and PathFor returns a .wav path that does not exist.
        RegWinResource("win_aetherbell", "Aether Bell", "pack://application:,,,/Sounds/Windows/Aether Bell.wav");
        RegWinResource("win_luminaripple", "Lumina Ripple", "pack://application:,,,/Sounds/Windows/Lumina Ripple.wav");
        RegWinResource("win_silkchime", "Silk Chime", "pack://application:,,,/Sounds/Windows/Silk Chime.wav");
        RegWinResource("win_quartzpulse", "Quartz Pulse", "pack://application:,,,/Sounds/Windows/Quartz Pulse.wav");
        RegWinResource("win_auroradrop", "Aurora Drop", "pack://application:,,,/Sounds/Windows/Aurora Drop.wav");
        RegWinResource("win_nebulapluck", "Nebula Pluck", "pack://application:,,,/Sounds/Windows/Nebula Pluck.wav");
        RegWinResource("win_polarhalo", "Polar Halo", "pack://application:,,,/Sounds/Windows/Polar Halo.wav");
        RegWinResource("win_orbitflare", "Orbit Flare", "pack://application:,,,/Sounds/Windows/Orbit Flare.wav");
        RegWinResource("win_empyrise", "Empyre Rise", "pack://application:,,,/Sounds/Windows/Empyre Rise.wav");
        RegWinResource("win_celestialsweep", "Celestial Sweep", "pack://application:,,,/Sounds/Windows/Celestial Sweep.wav");
        RegWinResource("win_rivuletwave", "Rivulet Wave", "pack://application:,,,/Sounds/Windows/Rivulet Wave.wav");
        RegWinResource("win_prismcascade", "Prism Cascade", "pack://application:,,,/Sounds/Windows/Prism Cascade.wav");
        RegWinResource("win_horizonbell", "Horizon Bell", "pack://application:,,,/Sounds/Windows/Horizon Bell.wav");
        RegWinResource("win_echowisp", "Echo Wisp", "pack://application:,,,/Sounds/Windows/Echo Wisp.wav");
        RegWinResource("win_tidalglass", "Tidal Glass", "pack://application:,,,/Sounds/Windows/Tidal Glass.wav");
        RegWinResource("win_solsticedrift", "Solstice Drift", "pack://application:,,,/Sounds/Windows/Solstice Drift.wav");
        RegWinResource("win_tessellate", "Tessellate Tone", "pack://application:,,,/Sounds/Windows/Tessellate Tone.wav");
        RegWinResource("win_zenithspark", "Zenith Spark", "pack://application:,,,/Sounds/Windows/Zenith Spark.wav");
        RegWinResource("win_emberharp", "Ember Harp", "pack://application:,,,/Sounds/Windows/Ember Harp.wav");
        RegWinResource("win_lucidmarimba", "Lucid Marimba", "pack://application:,,,/Sounds/Windows/Lucid Marimba.wav");

        // Added after the registration calls, which places Off at the end of both pickers.
        _navOptions.Add(new SoundOption(OffKey, "Off (no sound)"));
        _winOptions.Add(new SoundOption(OffKey, "Off (no sound)"));

        // Utility sounds.
        _catalog[CompletionKey] = Completion;
        _catalog[MessageKey] = MessageNotify;
        _catalog[FriendRequestKey] = FriendRequestNotify;
        _catalog[MessageSentKey] = MessageSentWhoosh;

        // Bundled resource assets are preferred over synthetic fallbacks.
        RegisterResourceAsset(DefaultNavigationKey, "pack://application:,,,/Sounds/Mouse Click Navigation.mp3");
    }

    // ---------------------------------------------------------------- registration
    private static void RegNav(string key, string display, Func<double[]> f)
    {
        // A repeated key would replace the catalog factory but add a second picker entry; the set
        // ignores the duplicate.
        _catalog[key] = f;
        _navOptions.Add(new SoundOption(key, display));
        _navKeys.Add(key);
    }

    /// <summary>
    /// Same rules as RegNav, including the duplicate-key behaviour, for the window picker.
    /// </summary>
    private static void RegWin(string key, string display, Func<double[]> f)
    {
        _catalog[key] = f;
        _winOptions.Add(new SoundOption(key, display));
        _winKeys.Add(key);
    }

    /// <summary>
    /// Puts the key into _resourceAssets instead of _catalog, so it is produced only by the
    /// resource copy step in EnsureGenerated.
    /// </summary>
    private static void RegWinResource(string key, string display, string packUri)
    {
        RegisterResourceAsset(key, packUri);
        _winOptions.Add(new SoundOption(key, display));
        _winKeys.Add(key);
    }

    /// <summary>Sound picker entries for the button-click round.</summary>
    public static SoundOption[] NavigationOptions => _navOptions.ToArray();

    /// <summary>Sound picker entries for the window-open round.</summary>
    public static SoundOption[] WindowOptions => _winOptions.ToArray();

    /// <summary>Every built-in asset key (used to (re)generate all effect files).</summary>
    public static string[] AllKeys => _catalog.Keys.ToArray();

    /// <summary>
    /// True when the key is valid for the given role (the "Off" key is valid for either role).
    /// </summary>
    public static bool IsValidNavigation(string? key) =>
        key == OffKey || (key != null && _navKeys.Contains(key));

    /// <summary>
    /// Example: "win_aetherbell" passes because RegWinResource added it to the set; a null key
    /// fails because OffKey is not null and the null check short-circuits.
    /// </summary>
    public static bool IsValidWindow(string? key) =>
        key == OffKey || (key != null && _winKeys.Contains(key));

    // ---------------------------------------------------------- original effects
    // Crafted, copyright-free tones. All use SoundSynth.Gen / envelope so the
    // short UI sounds never click.

    private static Func<double[]> MouseClick() => () =>
    {
        // The buffer is created inside the lambda, so every invocation returns a new, independent
        // array rather than one shared between calls.
        var buf = SoundSynth.New(0.08);
        SoundSynth.DigitalClick(buf, 0, 0.075, 1200, 0.75, 99); return buf;
    };

    private static Func<double[]> DigitalBurst() => () =>
    {
        var buf = SoundSynth.New(0.06);
        SoundSynth.DigitalClick(buf, 0, 0.055, 1800, 0.7, 88); return buf;
    };

    private static Func<double[]> MechanicalSwitch() => () =>
    {
        var buf = SoundSynth.New(0.10); SoundSynth.MechanicalSwitch(buf, 0, 0.09, 650, 0.75); return buf;
    };

    private static Func<double[]> GlassClink() => () =>
    {
        var buf = SoundSynth.New(0.12); SoundSynth.GlassClink(buf, 0, 0.11, 0.70); return buf;
    };

    private static Func<double[]> MetalClick() => () =>
    {
        var buf = SoundSynth.New(0.09); SoundSynth.MetalClick(buf, 0, 0.08, 0.70); return buf;
    };

    private static Func<double[]> TypewriterKey() => () =>
    {
        var buf = SoundSynth.New(0.08); SoundSynth.TypewriterKey(buf, 0, 0.075, 0.75); return buf;
    };

    private static Func<double[]> WoodTap() => () =>
    {
        var buf = SoundSynth.New(0.10); SoundSynth.WoodTap(buf, 0, 0.09, 0.75); return buf;
    };

    private static Func<double[]> SpringBoing() => () =>
    {
        var buf = SoundSynth.New(0.18); SoundSynth.SpringBoing(buf, 0, 0.16, 0.72); return buf;
    };

    private static Func<double[]> LaserZap() => () =>
    {
        var buf = SoundSynth.New(0.12); SoundSynth.LaserZap(buf, 0, 0.11, 0.70); return buf;
    };

    private static Func<double[]> CameraShutter() => () =>
    {
        var buf = SoundSynth.New(0.08); SoundSynth.CameraShutter(buf, 0, 0.075, 0.75, 77); return buf;
    };

    private static Func<double[]> CardFlip() => () =>
    {
        var buf = SoundSynth.New(0.14); SoundSynth.CardFlip(buf, 0, 0.13, 0.70); return buf;
    };

    private static Func<double[]> SolenoidClick() => () =>
    {
        var buf = SoundSynth.New(0.06); SoundSynth.SolenoidClick(buf, 0, 0.055, 0.75); return buf;
    };

    private static Func<double[]> SoftPop() => () =>
    {
        var buf = SoundSynth.New(0.08);
        // Both calls write into the same buffer, so the effect is built from a noise burst and a
        // 380 Hz sine.
        SoundSynth.Noise(buf, 0, 0.06, 0.70, 0.05, 0.5, 555);
        SoundSynth.Sine(buf, 380, 0.35, 0.0, 0.06, 0.015);
        return buf;
    };

    private static Func<double[]> BassClick() => () =>
    {
        var buf = SoundSynth.New(0.10);
        SoundSynth.Sine(buf, 240, 0.8, 0.0, 0.08, 0.025);
        SoundSynth.Sine(buf, 360, 0.25, 0.0, 0.08, 0.02);
        return buf;
    };

    private static Func<double[]> CrispSnap() => () =>
    {
        var buf = SoundSynth.New(0.05); SoundSynth.DigitalClick(buf, 0, 0.048, 2000, 0.72, 111); return buf;
    };

    private static Func<double[]> SimpleChime() => () =>
    {
        var buf = SoundSynth.New(0.26); SoundSynth.Glide(buf, 550, 880, 0.65, 0.0, 0.24, 0.12); return buf;
    };

    private static Func<double[]> BellRing() => () =>
    {
        var buf = SoundSynth.New(0.30);
        // Worked values: i = 0, 1, 2 gives 660 with 0.6 and 0.15, 990 with 0.45 and 0.13, 1320
        // with 0.3 and 0.11; both arguments fall linearly as the pitch rises.
        double[] freqs = { 660, 990, 1320 };
        for (int i = 0; i < freqs.Length; i++)
            SoundSynth.Sine(buf, freqs[i], 0.6 - i * 0.15, 0.0, 0.28, 0.15 - i * 0.02);
        return buf;
    };

    private static Func<double[]> GlassBell() => () =>
    {
        var buf = SoundSynth.New(0.28); SoundSynth.GlassClink(buf, 0, 0.26, 0.75); return buf;
    };

    private static Func<double[]> HarpGliss() => () =>
    {
        var buf = SoundSynth.New(0.32);
        for (int i = 0; i < 5; i++)
        {
            // Worked values: i = 0 passes at 0, hi 1200, lo 600, third argument 0.55, fifth 0.28;
            // i = 4 passes at 0.08, hi 400, lo 120, 0.23 and 0.16, so each later glide starts
            // later, lower and shorter.
            double at = 0.02 * i, hi = 1200 - i * 200, lo = 600 - i * 120;
            SoundSynth.Glide(buf, hi, lo, 0.55 - i * 0.08, at, 0.28 - i * 0.03, 0.10);
        }
        return buf;
    };

    private static Func<double[]> Dulcimer() => () =>
    {
        var buf = SoundSynth.New(0.24);
        SoundSynth.Sine(buf, 520, 0.7, 0, 0.22, 0.10);
        SoundSynth.Sine(buf, 780, 0.4, 0.02, 0.20, 0.08);
        return buf;
    };

    private static Func<double[]> Xylophone() => () =>
    {
        var buf = SoundSynth.New(0.16);
        // The offset argument i * 0.035 staggers the notes at 0, 0.035, 0.07 and 0.105, while the
        // third argument steps down 0.7, 0.58, 0.46, 0.34.
        double[] notes = { 1046, 1175, 1319, 1480 };
        for (int i = 0; i < notes.Length; i++) SoundSynth.Sine(buf, notes[i], 0.7 - i * 0.12, i * 0.035, 0.12, 0.035);
        return buf;
    };

    private static Func<double[]> Marimba() => () =>
    {
        var buf = SoundSynth.New(0.2);
        SoundSynth.Sine(buf, 440, 0.75, 0, 0.18, 0.12);
        SoundSynth.Sine(buf, 220, 0.4, 0, 0.18, 0.10);
        return buf;
    };

    private static Func<double[]> Kalimba() => () =>
    {
        var buf = SoundSynth.New(0.18);
        // Offsets step 0, 0.03, 0.06, 0.09 and the third argument steps 0.65, 0.55, 0.45, 0.35
        // across the four notes.
        double[] notes = { 587, 659, 740, 831 };
        for (int i = 0; i < notes.Length; i++) SoundSynth.Sine(buf, notes[i], 0.65 - i * 0.1, i * 0.03, 0.14, 0.08);
        return buf;
    };

    private static Func<double[]> GongSound() => () =>
    {
        var buf = SoundSynth.New(0.4);
        SoundSynth.Sine(buf, 220, 0.8, 0, 0.38, 0.25);
        SoundSynth.Sine(buf, 330, 0.5, 0.02, 0.36, 0.20);
        SoundSynth.Sine(buf, 440, 0.25, 0.04, 0.34, 0.15);
        return buf;
    };

    private static Func<double[]> Waterphone() => () =>
    {
        var buf = SoundSynth.New(0.35);
        SoundSynth.Noise(buf, 0, 0.30, 0.4, 0.02, 0.3, 999);
        SoundSynth.Glide(buf, 1200, 400, 0.5, 0.05, 0.28, 0.2);
        return buf;
    };

    private static Func<double[]> Celesta() => () =>
    {
        var buf = SoundSynth.New(0.22);
        SoundSynth.Sine(buf, 1047, 0.7, 0, 0.2, 0.10);
        SoundSynth.Sine(buf, 1570, 0.35, 0.01, 0.18, 0.08);
        return buf;
    };

    private static Func<double[]> GlassPad() => () =>
    {
        var buf = SoundSynth.New(0.28);
        SoundSynth.Sine(buf, 880, 0.6, 0, 0.26, 0.18);
        SoundSynth.Sine(buf, 1320, 0.35, 0.02, 0.24, 0.15);
        SoundSynth.Sine(buf, 1760, 0.15, 0.04, 0.22, 0.12);
        return buf;
    };

    private static Func<double[]> Vibraphone() => () =>
    {
        var buf = SoundSynth.New(0.26);
        SoundSynth.Sine(buf, 587, 0.75, 0, 0.24, 0.14);
        SoundSynth.Sine(buf, 880, 0.45, 0.02, 0.22, 0.12);
        return buf;
    };

    private static Func<double[]> TubularBell() => () =>
    {
        var buf = SoundSynth.New(0.32);
        // For i = 0, 1, 2 the call receives 0.7, 0.55, 0.4 as its third argument, offsets 0, 0.03,
        // 0.06 and last arguments 0.16, 0.14, 0.12.
        double[] freqs = { 523, 785, 1047 };
        for (int i = 0; i < freqs.Length; i++)
            SoundSynth.Sine(buf, freqs[i], 0.7 - i * 0.15, i * 0.03, 0.28, 0.16 - i * 0.02);
        return buf;
    };

    private static Func<double[]> Shamisen() => () =>
    {
        var buf = SoundSynth.New(0.20);
        SoundSynth.Sine(buf, 196, 0.75, 0, 0.18, 0.10);
        SoundSynth.Sine(buf, 294, 0.50, 0.01, 0.17, 0.08);
        return buf;
    };

    // ---------------------------------------------------------------- utility
    private static double[] Completion()
    {
        // Long, bright major arpeggio with airy noise — a clear, celebratory sound.
        var b = SoundSynth.New(0.85);
        // The noise call comes first; the high C shares the 0.34 offset with G, so those two notes
        // start together.
        SoundSynth.Noise(b, 0, 0.45, 0.04, 0.45, 0.5, 777);
        SoundSynth.Sine(b, 523.25, 0.5, 0.10, 0.70, 0.30); // C
        SoundSynth.Sine(b, 659.25, 0.5, 0.22, 0.62, 0.30); // E
        SoundSynth.Sine(b, 783.99, 0.55, 0.34, 0.55, 0.32); // G
        SoundSynth.Sine(b, 1046.5, 0.25, 0.34, 0.50, 0.28); // high C shimmer
        return b;
    }

    // Message received notifications (distinct from completion)
    private static double[] MessageNotify()
    {
        // Simple two-note chime notification
        var b = SoundSynth.New(0.3);
        // Two notes at offsets 0.0 and 0.1, so the second begins before the first call's 0.12 span
        // has passed.
        SoundSynth.Sine(b, 783.99, 0.55, 0.0, 0.12, 0.06); // G5
        SoundSynth.Sine(b, 1046.5, 0.55, 0.1, 0.18, 0.10); // C6
        return b;
    }

    // Presence-style three-note chime for friend requests (distinct from message notifications)
    private static double[] FriendRequestNotify()
    {
        var b = SoundSynth.New(0.42);
        // Three notes staggered at 0.0, 0.1 and 0.22, one more than the message chime.
        SoundSynth.Sine(b, 659.25, 0.55, 0.0, 0.12, 0.06);   // E5
        SoundSynth.Sine(b, 880.0, 0.55, 0.1, 0.14, 0.07);     // A5
        SoundSynth.Sine(b, 1318.51, 0.50, 0.22, 0.18, 0.12);  // E6 with sparkle
        return b;
    }

    // Brief whoosh for message sent confirmation — quick ascending swoosh
    private static double[] MessageSentWhoosh()
    {
        var b = SoundSynth.New(0.18);
        // Second note at offset 0.05 overlaps the first call's 0.06 span.
        SoundSynth.Sine(b, 587.33, 0.28, 0.0, 0.06, 0.04);  // D5 start, click
        SoundSynth.Sine(b, 880.0, 0.22, 0.05, 0.09, 0.06);  // A5 resolve
        return b;
    }

    // ----------------------------------------------------------------- files
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "Data", "sounds");

    /// <summary>Obfuscated file name: hash the sound key instead of using a human-readable name.</summary>
    private static string ObfuscateName(string key)
    {
        // The name is deterministic, so the same key maps to the same file on every run, which is
        // what lets PathFor and EnsureGenerated agree without any stored index.
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(key);
        var hash = sha.ComputeHash(bytes);
        // Use first 16 hex chars as filename identifier (64-bit space, plenty of collision resistance)
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Accepts any string, registered or not, and returns the .wav path even when that file is
    /// missing, so callers must check existence themselves. For the default navigation key it
    /// returns the .mp3 once the resource has been copied out.
    /// </summary>
    public static string PathFor(string key)
    {
        var fileId = ObfuscateName(key);
        var mp3 = Path.Combine(Dir, fileId + ".mp3");
        return File.Exists(mp3) ? mp3 : Path.Combine(Dir, fileId + ".wav");
    }

    /// <summary>
    /// (Re)write the bundled assets: every .wav when the catalog version marker is stale,
    /// otherwise only the missing ones. Bundled resource assets are copied out first and
    /// take the place of the synthetic .wav; playback prefers the .mp3 when present
    /// (see <see cref="PathFor"/>).
    /// </summary>
    public static void EnsureGenerated()
    {
        // The outer catch swallows everything. If WriteWav throws partway, the marker write below
        // is skipped, so the next run treats the catalog as stale and regenerates again.
        try
        {
            Directory.CreateDirectory(Dir);

            // Stale unencrypted marker from an older build — always remove.
            try
            {
                // A catalog.ver file found in the sounds folder is removed on every run; the
                // version is read only from the marker below.
                var legacyMarker = Path.Combine(Dir, "catalog.ver");
                if (File.Exists(legacyMarker)) File.Delete(legacyMarker);
            }
            catch
            {
                /* ignore */
            }

            // Encrypted catalog version marker in the app's hidden data folder (same place as device id).
            var markerPath = Path.Combine(SettingsService.GetGlobalDataFolderPath(), "MG4SV.sysdat");
            // Starts as stale, so a missing marker, a null decrypt result (coalesced to ""),
            // mismatched text or any exception all force regeneration. Example: decrypted text "
            // 6" trims to "6", equals CatalogVersion, and clears the flag.
            bool stale = true;
            try
            {
                if (File.Exists(markerPath) &&
                    (EvmeRen.Services.Security.EncryptionService.DecryptString(File.ReadAllText(markerPath)) ?? "").Trim() == CatalogVersion.ToString())
                    stale = false;
            }
            catch
            {
                /* unreadable marker → regenerate */
            }

            // Only .wav files are removed; copied .mp3 files survive. This must run before the
            // resource copy, since the window resources are .wav files too; removed ones are
            // copied out again by the next loop.
            if (stale)
            {
                try
                {
                    foreach (var f in Directory.GetFiles(Dir, "*.wav")) File.Delete(f);
                }
                catch
                {
                    /* ignore */
                }
            } // versions changed → retune every effect

            // Resources go first so the catalog loop below can find a copied file and skip
            // synthesizing that key.
            foreach (var pair in _resourceAssets)
                EnsureResourceAsset(pair.Key, pair.Value);

            foreach (var pair in _catalog)
            {
                var fileName = ObfuscateName(pair.Key);

                // Applies only to keys in both dictionaries, which the constructor makes true for
                // the default navigation key alone. A missing or zero-length copy falls through to
                // writing the synthesized .wav.
                if (_resourceAssets.TryGetValue(pair.Key, out var resourceAsset))
                {
                    var resourcePath = Path.Combine(Dir, fileName + resourceAsset.Extension);
                    if (File.Exists(resourcePath) && new FileInfo(resourcePath).Length > 0)
                        continue;
                }

                var path = Path.Combine(Dir, fileName + ".wav");
                // When stale every .wav is rewritten, since they were just deleted; otherwise only
                // keys whose .wav is absent are rendered.
                if (stale || !File.Exists(path))
                    SoundSynth.WriteWav(path, pair.Value());
            }

            try
            {
                // Reached only when nothing above threw out to the outer catch, so the version is
                // recorded only after a complete pass.
                File.WriteAllText(markerPath, EvmeRen.Services.Security.EncryptionService.EncryptString(CatalogVersion.ToString()));
            }
            catch
            {
                /* ignore */
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// A later call with the same key replaces the earlier entry.
    /// </summary>
    private static void RegisterResourceAsset(string key, string packUri)
    {
        _resourceAssets[key] = new SoundResourceAsset(packUri);
    }

    private static void EnsureResourceAsset(string key, SoundResourceAsset asset)
    {
        try
        {
            // Uses the same hashed id as the catalog loop, so both steps address the same base
            // file name.
            var fileName = ObfuscateName(key);
            var outputPath = Path.Combine(Dir, fileName + asset.Extension);

            // An existing non-empty copy counts as done, but the other extension is still pruned,
            // so a synthesized .wav left beside a copied .mp3 is removed on this run.
            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            {
                DeleteAlternateGeneratedAssets(fileName, asset.Extension);
                return;
            }

            // Reads the WPF pack resource; a null stream or any exception leaves no file and is
            // silently ignored.
            var resourceInfo = System.Windows.Application.GetResourceStream(new Uri(asset.PackUri, UriKind.Absolute));
            if (resourceInfo?.Stream == null)
                return;

            // File.Create truncates an existing zero-length file before the copy.
            using (var input = resourceInfo.Stream)
            using (var output = File.Create(outputPath))
            {
                input.CopyTo(output);
            }
            // After a successful copy, the file with the other extension is deleted so PathFor
            // cannot fall back to it.
            DeleteAlternateGeneratedAssets(fileName, asset.Extension);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// The parameter named key receives the hashed file id, not a sound key. Only .mp3 and .wav are
    /// considered, and the comparison ignores case.
    /// </summary>
    private static void DeleteAlternateGeneratedAssets(string key, string keepExtension)
    {
        try
        {
            foreach (var extension in new[] { ".mp3", ".wav" })
            {
                if (extension.Equals(keepExtension, StringComparison.OrdinalIgnoreCase))
                    continue;

                var candidate = Path.Combine(Dir, key + extension);
                if (File.Exists(candidate))
                    File.Delete(candidate);
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Holds a pack URI and the lowercase extension derived once from it, which decides the name of
    /// the copied-out file.
    /// </summary>
    private sealed class SoundResourceAsset
    {
        public SoundResourceAsset(string packUri)
        {
            PackUri = packUri;
            Extension = ExtractExtension(packUri);
        }

        public string PackUri { get; }
        public string Extension { get; }

        private static string ExtractExtension(string packUri)
        {
            // Null, empty or whitespace URIs default to ".wav".
            if (string.IsNullOrWhiteSpace(packUri))
                return ".wav";

            var separator = packUri.LastIndexOf('/') + 1;
            var fileName = separator > 0 && separator < packUri.Length
                ? packUri[separator..]
                : packUri;
            // A name with no extension falls back to ".wav"; one such as ".MP3" is lowercased to
            // ".mp3" to match the literals in DeleteAlternateGeneratedAssets.
            var ext = Path.GetExtension(fileName);
            return string.IsNullOrEmpty(ext) ? ".wav" : ext.ToLowerInvariant();
        }
    }
}
