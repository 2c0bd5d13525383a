using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Implementação própria do algoritmo de cálculo de hash (MD5) do RetroAchievements.
/// Lê o cabeçalho da ROM (se houver) e o corpo, ignorando os cabeçalhos conforme o console.
/// </summary>
public static class RaHashService
{
    /// <summary>Indica se o console possui uma estratégia de hash suportada.</summary>
    public static bool IsConsoleSupported(string platformId) => MapStrategy(platformId) != Strategy.Unsupported;

    /// <summary>
    /// Calcula o MD5 para a ROM dependendo do console.
    /// </summary>
    public static string? ComputeHash(string romPath, string platformId)
    {
        if (string.IsNullOrEmpty(romPath) || !File.Exists(romPath)) return null;

        var strategy = MapStrategy(platformId);
        if (strategy == Strategy.Unsupported) return null;

        try
        {
            if (strategy == Strategy.RawMd5)
            {
                // Raw-hash consoles stream the file through a 256 KB buffer instead of loading it
                // all into memory.
                using var fs = new FileStream(romPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, useAsync: false);
                return Hex(MD5.HashData(fs));
            }

            // Estratégias com preâmbulo/normalização leem o arquivo inteiro.
            var raw = File.ReadAllBytes(romPath);
            var body = strategy switch
            {
                Strategy.Nes => StripNesHeader(raw),
                Strategy.Snes => StripSnesHeader(raw),
                Strategy.N64 => NormalizeN64(raw),
                Strategy.Lynx => StripLynxHeader(raw),
                Strategy.A7800 => StripA7800Header(raw),
                _ => raw
            };
            return Hex(MD5.HashData(body));
        }
        catch
        {
            // Any read or hashing failure returns null, the same result as an unsupported console
            // or a missing file.
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Estratégias por console.
    // ------------------------------------------------------------------

    private enum Strategy
    {
        RawMd5,
        Nes,
        Snes,
        N64,
        Lynx,
        A7800,
        Unsupported
    }

    /// <summary>Consoles da allowlist do RA, cada um com sua estratégia de hash.</summary>
    private static Strategy MapStrategy(string platformId)
    {
        // Null, padding and case are folded, so " NES " and "nes" select the same strategy.
        var id = (platformId ?? string.Empty).Trim().ToLowerInvariant();
        return id switch
        {
            "nes" => Strategy.Nes,
            "snes" => Strategy.Snes,
            "n64" => Strategy.N64,
            "atarilynx" or "lynx" => Strategy.Lynx,
            "atari7800" => Strategy.A7800,
            // MD5 puro do arquivo: cartuchos/consoles sem preâmbulo relevante.
            "genesis" or "megadrive" or "sms" or "gg" or "sega32x" or "32x" or
            "gb" or "gbc" or "gba" or "atari2600" or "colecovision" or "coleco" or
            "intellivision" or "intv" or "vectrex" or "virtualboy" or "vb" or
            "wonderswan" or "wonderswancolor" or "ws" or "ngp" or "ngpc" or
            "neogeo" or "atarijaguar" or "jaguar" => Strategy.RawMd5,
            _ => Strategy.Unsupported
        };
    }

    /// <summary>iNES/FDS header (16 bytes, "NES\x1A") is ignored.</summary>
    private static byte[] StripNesHeader(byte[] b)
    {
        if (b.Length >= 16 && b[0] == (byte)'N' && b[1] == (byte)'E' && b[2] == (byte)'S' && b[3] == 0x1A)
            return b[16..];
        return b;
    }

    /// <summary>SNES copier header (512 bytes) is ignored.</summary>
    private static byte[] StripSnesHeader(byte[] b)
    {
        // A copier header shows as a 512-byte remainder. For example, 524800 % 1024 = 512, so the
        // first 512 bytes are cut. A 524288-byte file gives 0 and is hashed whole.
        if (b.Length % 1024 == 512)
            return b[512..];
        return b;
    }

    /// <summary>Lynx ROM header (64 bytes, "LYNX") is ignored.</summary>
    private static byte[] StripLynxHeader(byte[] b)
    {
        if (b.Length >= 64 && b[0] == (byte)'L' && b[1] == (byte)'Y' && b[2] == (byte)'N' && b[3] == (byte)'X')
            return b[64..];
        return b;
    }

    /// <summary>Atari 7800 cartridge header (128 bytes, "ATARI7800") is ignored.</summary>
    private static byte[] StripA7800Header(byte[] b)
    {
        if (b.Length >= 128)
        {
            // The signature is compared from offset 1, not 0. The 128-byte length check keeps
            // indices 1..9 in range.
            var magic = Encoding.ASCII.GetBytes("ATARI7800");
            bool match = true;
            for (int i = 0; i < magic.Length; i++)
            {
                if (b[1 + i] != magic[i]) { match = false; break; }
            }
            if (match) return b[128..];
        }
        return b;
    }

    /// <summary>
    /// N64: normalizes byte order to big-endian (z64) before hashing.
    /// Detecta v64 (byte-swapped) e n64 (word-swapped) e converte para z64.
    /// </summary>
    private static byte[] NormalizeN64(byte[] b)
    {
        // Fewer than 4 bytes cannot hold the byte-order marker, so the data is hashed as is.
        if (b.Length < 4) return b;

        // Já é big-endian (z64).
        if (b[0] == 0x80 && b[1] == 0x37 && b[2] == 0x12 && b[3] == 0x40)
            return b;

        // Byte-swapped (v64): par de bytes invertido.
        if (b[0] == 0x37 && b[1] == 0x80 && b[2] == 0x40 && b[3] == 0x12)
        {
            // The input is cloned so the array read from disk is never mutated in place.
            var e = (byte[])b.Clone();
            // Swaps each byte pair, so 37 80 40 12 becomes 80 37 12 40. With an odd length, the
            // last byte stays put.
            for (int i = 0; i + 1 < e.Length; i += 2)
            {
                (e[i], e[i + 1]) = (e[i + 1], e[i]);
            }
            return e;
        }

        // Word-swapped (n64): palavra de 32 bits invertida.
        if (b[0] == 0x40 && b[1] == 0x12 && b[2] == 0x37 && b[3] == 0x80)
        {
            var e = (byte[])b.Clone();
            // Reverses each 4-byte word, so 40 12 37 80 becomes 80 37 12 40. A trailing group of 1
            // to 3 bytes is left unchanged.
            for (int i = 0; i + 3 < e.Length; i += 4)
            {
                (e[i], e[i + 3]) = (e[i + 3], e[i]);
                (e[i + 1], e[i + 2]) = (e[i + 2], e[i + 1]);
            }
            return e;
        }

        return b;
    }

    private static string Hex(byte[] hash)
    {
        var sb = new StringBuilder(hash.Length * 2);
        // Lowercase two-digit hex, so a 16-byte MD5 becomes a 32-character string.
        foreach (var x in hash) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
}
