using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Platform.Ea
{
    /// <summary>
    /// The pc_sign parameter of the EA app's sign-in: a base64url JSON description of the
    /// machine (stable ids derived from the machine name, or random ones) and a timestamp, joined
    /// to an HMAC-SHA256 signature with a dot. The signing key is supplied through the environment
    /// (EVMEREN_EA_PCSIGN_KEY) like the program's other API keys; without it the payload is sent
    /// unsigned.
    /// </summary>
    public static class EaPcSign
    {
        public static string Generate(bool randomIds, int version)
        {
            string Id(string salt)
            {
                byte[] seed = randomIds ? RandomNumberGenerator.GetBytes(16)
                    : SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|" + salt));
                return Convert.ToHexString(seed, 0, 8).ToLowerInvariant();
            }
            var payload = new
            {
                av = "v" + Math.Max(1, version),
                bsn = Id("bios"),
                gid = Id("gpu"),
                hsn = Id("disk"),
                mac = "$" + Id("mac").Substring(0, 12),
                mid = Id("machine"),
                msn = Id("board"),
                sv = "v1",
                ts = DateTime.UtcNow.ToString("yyyy-M-d H:m:s:fff", System.Globalization.CultureInfo.InvariantCulture),
            };
            string body = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload));
            string key = Environment.GetEnvironmentVariable("EVMEREN_EA_PCSIGN_KEY") ?? string.Empty;
            if (key.Length == 0) return body;
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return body + "." + Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }

        public static string Base64UrlEncode(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] Base64UrlDecode(string text)
        {
            string s = (text ?? string.Empty).Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
