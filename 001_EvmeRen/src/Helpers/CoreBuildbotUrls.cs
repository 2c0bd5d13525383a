// ============================================================================
// EvmeRen — Helpers/CoreBuildbotUrls.cs
//
// Purpose:
//   Centralized helper for the RetroArch libretro buildbot artifacts used
//   by the Import Retro overlay. If libretro reorganizes their CDN, only
//   this file needs updating.
//
//   This helper is PURE STRING/URL LOGIC: it does not touch the network
//   (no HttpClient, no Task, no I/O). Callers own the actual HTTP work,
//   each time calling a small pure function from this file to construct
//   request URLs and local file names.
//
//   STABLE 1.19.1 / NIGHTLY BRANCH CHOICE:
//     RetroArch releases BOTH a "stable" branch (periodic numbered
//     releases, e.g. 1.19.1, under buildbot.libretro.com/stable/) AND a
//     continuously-built "nightly" branch (under
//     buildbot.libretro.com/nightly/). The stable URL helper defaults to
//     1.19.1; the nightly RetroArch build is available separately.
// ============================================================================

using System;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// URL/path construction for the libretro buildbot artifacts used by the
    /// Import Retro first-run + on-demand overlay. No I/O in this helper.
    /// </summary>
    public static class CoreBuildbotUrls
    {
        // ---------------------------------------------------------------
        // CDN roots:
        //   /nightly/windows/x86_64/latest/<name>_libretro.dll.zip
        //   /assets/frontend/info.zip
        //   /assets/frontend/assets.zip
        //   /stable/<version>/windows/x86_64/RetroArch.7z
        //   /nightly/windows/x86_64/latest/RetroArch.7z
        // ---------------------------------------------------------------
        private const string NightlyBase = "https://buildbot.libretro.com/nightly/windows/x86_64/latest/";
        /// <summary>
        /// Shared by the info pack and the assets zip; both live under the frontend assets path
        /// rather than a per-platform channel.
        /// </summary>
        private const string AssetsBase  = "https://buildbot.libretro.com/assets/frontend/";
        /// <summary>
        /// Versioned root: the caller appends the version folder and platform path, so the version
        /// string must not carry a leading or trailing slash.
        /// </summary>
        private const string StableBase  = "https://buildbot.libretro.com/stable/";

        // ---------------------------------------------------------------
        // Core DLL zip URL: cores are always fetched from the nightly
        // channel.
        //   e.g. GetCoreZipUrl("fceumm")
        //         → .../nightly/windows/x86_64/latest/fceumm_libretro.dll.zip
        // ---------------------------------------------------------------
        public static string GetCoreZipUrl(string coreName)
        {
            // Only trailing whitespace is trimmed, so a leading space or a null name survives; a
            // null name throws here. The suffix check is case-sensitive, so "fceumm_LIBRETRO"
            // still gets "_libretro" appended.
            string normalized = coreName.TrimEnd();
            // Makes the suffix idempotent: "fceumm" and "fceumm_libretro" both produce
            // fceumm_libretro.dll.zip rather than a doubled suffix.
            if (!normalized.EndsWith("_libretro", StringComparison.Ordinal))
                normalized += "_libretro";
            return NightlyBase + normalized + ".dll.zip";
        }

        // ---------------------------------------------------------------
        // Core info pack: one zip containing every core's .info descriptor.
        // ---------------------------------------------------------------
        public static string GetCoreInfoPackUrl() => AssetsBase + "info.zip";

        // ---------------------------------------------------------------
        // Controller autoconfig pack: community-maintained controller
        // profiles, published on GitHub
        // (libretro/retroarch-joypad-autoconfig); the /refs/heads/master
        // archive URL always points at the latest state.
        // ---------------------------------------------------------------
        public static string GetControllerAutoConfigUrl()
            => "https://github.com/libretro/retroarch-joypad-autoconfig/archive/refs/heads/master.zip";

        // ---------------------------------------------------------------
        // RetroArch downloads.
        //
        // Stable builds ship as versioned .7z distributions under
        // /stable/<version>/windows/x86_64/. The default is 1.19.1; the
        // caller can pass a specific version.
        // ---------------------------------------------------------------
        public static string GetRetroArchStableUrl(string version = "1.19.1")
            => StableBase + version + "/windows/x86_64/RetroArch.7z";

        /// <summary>
        /// Rolling nightly channel: always the latest build from libretro's
        /// CI. Useful for testing cutting-edge fixes; the nightly build can
        /// temporarily break core loading.
        /// </summary>
        public static string GetRetroArchNightlyUrl()
            => NightlyBase + "RetroArch.7z";

        /// <summary>
        /// Windows installer for the stable 1.19.1 RetroArch release.
        /// </summary>
        public static string GetRetroArchPortableZipUrl()
        {
            // The installer uses a versioned path under stable/ because it
            // is only shipped for stable releases, not the rolling nightly
            // channel.
            return "https://buildbot.libretro.com/stable/1.19.1/windows/x86_64/RetroArch-Win64-setup.exe";
        }

        // ---------------------------------------------------------------
        // RetroArch assets (menu art, icons, etc.).
        // ---------------------------------------------------------------
        public static string GetAssetsZipUrl() => AssetsBase + "assets.zip";

        // ---------------------------------------------------------------
        // Core-name → on-disk file-name helpers, following RetroArch's
        // naming conventions:
        //   CoreDllName("fceumm")  → "fceumm_libretro.dll"
        //   CoreInfoName("fceumm") → "fceumm_libretro.info"
        // ---------------------------------------------------------------
        public static string CoreDllName(string coreName)
        {
            // Same normalisation as the URL builder, so the on-disk name matches the file inside
            // the downloaded zip; changing one without the others breaks that pairing.
            string name = coreName.TrimEnd();
            if (!name.EndsWith("_libretro", StringComparison.Ordinal))
                name += "_libretro";
            return name + ".dll";
        }

        /// <summary>
        /// Produces the descriptor name expected inside the info pack, e.g. "snes9x" gives
        /// "snes9x_libretro.info".
        /// </summary>
        public static string CoreInfoName(string coreName)
        {
            // Trailing whitespace only, and an ordinal suffix check, exactly as in CoreDllName.
            string name = coreName.TrimEnd();
            if (!name.EndsWith("_libretro", StringComparison.Ordinal))
                name += "_libretro";
            return name + ".info";
        }

        // ---------------------------------------------------------------
        // Human-readable friendly names for overlay list rendering.
        // ---------------------------------------------------------------
        public static readonly System.Collections.Generic.Dictionary<string, string> CoreDisplayNames = new(StringComparer.OrdinalIgnoreCase)
        {
            // NES
            ["fceumm"]      = "FCEUmm (NES)",
            ["nestopia"]    = "Nestopia (NES)",
            ["mesen"]       = "Mesen (NES)",
            ["quicknes"]    = "QuickNES (NES)",
            // SNES
            ["snes9x"]      = "Snes9x (SNES)",
            ["bsnes"]       = "bsnes (SNES)",
            // N64
            ["mupen64plus_next"] = "Mupen64Plus-Next (N64)",
            ["parallel_n64"]     = "ParaLLEl N64 (N64)",
            // GB / GBC
            ["gambatte"]    = "Gambatte (GB/GBC)",
            ["mgba"]        = "mGBA (GBA)",
            ["sameboy"]     = "SameBoy (GB/GBC)",
            // GBA
            ["vba_next"]    = "VBA-M (GBA)",
            ["gpsp"]        = "gpSP (GBA)",
            // NDS
            ["desmume"]     = "DeSmuME (NDS)",
            ["melonds"]     = "melonDS (NDS)",
            // Virtual Boy
            ["mednafen_vb"] = "Beetle VB (Virtual Boy)",
            // Genesis / Mega Drive
            ["genesis_plus_gx"] = "Genesis Plus GX (MD/Gen)",
            ["picodrive"]       = "PicoDrive (MD/Gen/32X/CD)",
            // Saturn
            ["mednafen_saturn"] = "Beetle Saturn (Saturn)",
            ["yabause"]         = "YabaSanshiro (Saturn)",
            // Dreamcast
            ["flycast"]    = "Flycast (Dreamcast)",
            // PlayStation
            ["mednafen_psx_hw"] = "Beetle PSX HW (PS1)",
            ["swanstation"]     = "SwanStation (PS1)",
            ["pcsx_rearmed"]    = "PCSX ReARMed (PS1)",
            // PlayStation 2
            ["pcsx2"]       = "PCSX2 (PS2)",
            // PlayStation Portable
            ["ppsspp"]      = "PPSSPP (PSP)",
            // PC Engine / TurboGrafx
            ["mednafen_pce"]      = "Beetle PCE (PC Engine)",
            ["mednafen_pce_fast"] = "Beetle PCE FAST (PC Engine)",
            // Neo Geo / NGP / NGPC
            ["mednafen_ngp"]  = "Beetle NeoPop (Neo Geo Pocket)",
            // WonderSwan
            ["mednafen_wswan"] = "Beetle Cygne (WonderSwan)",
            // Arcade
            ["fbneo"]       = "FinalBurn Neo (Arcade)",
            ["mame2003_plus"]= "MAME 2003-Plus (Arcade)",
            // Atari
            ["stella"]      = "Stella (Atari 2600)",
            ["prosystem"]   = "ProSystem (Atari 7800)",
            ["handy"]       = "Handy (Atari Lynx)",
            // MSX
            ["bluemsx"]     = "blueMSX (MSX)",
            // ZX Spectrum
            ["fuse"]        = "Fuse (ZX Spectrum)",
            // Amiga
            ["puae"]        = "PUAE (Amiga)",
            // Odyssey²
            ["o2em"]        = "O2EM (Odyssey²)",
            // Vectrex
            ["vecx"]        = "vecx (Vectrex)",
            // Jaguar
            ["virtualjaguar"] = "Virtual Jaguar (Jaguar)",
            // Atari TOS
            ["hatari"]      = "Hatari (Atari ST)",
        };

        /// <summary>
        /// Friendly display name for the overlay, falling back to the raw
        /// core identifier when no mapping exists.
        /// </summary>
        public static string GetCoreDisplayName(string coreName)
            => CoreDisplayNames.TryGetValue(coreName, out string s) ? s : coreName;
    }
}
