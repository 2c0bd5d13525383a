/*
 * Derives a fixed reading reward for an article from a SHA-256 hash of a salt plus the trimmed id.
 * The same story therefore shows and pays the same amount on every call and every run, with
 * nothing stored. For returns either credits alone or GS plus XP, ChipText formats that result for
 * display, and PaysCr exposes only which branch was taken.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Pulse
{
    public static class PulseReadRewardCalculator
    {
        private const string Salt = "evmeren.pulse.read.v1|";

        private const int CrMin = 10;
        private const int CrStep = 5;
        private const int CrRungs = 9;
        private const int GsMin = 1;
        private const int GsRungs = 5;
        private const int XpMin = 25;
        private const int XpStep = 5;
        private const int XpRungs = 46;
        /// <summary>
        /// Out of every 100, the share of articles that pay credits instead of GS and XP.
        /// </summary>
        private const int CrSharePercent = 25;

        public readonly struct Reward
        {
            public Reward(bool paysCr, int cr, int gs, int xp) { PaysCr = paysCr; Cr = cr; Gs = gs; Xp = xp; }
            public bool PaysCr { get; }
            public int Cr { get; }
            public int Gs { get; }
            public int Xp { get; }
            public bool IsNothing => Cr == 0 && Gs == 0 && Xp == 0;
        }

        private static readonly Reward None = new Reward(false, 0, 0, 0);

        public static Reward For(string articleId)
        {
            string id = (articleId ?? string.Empty).Trim();
            // Empty or whitespace ids yield None. Any other id gives at least 10 CR, or at least 1
            // GS and 25 XP, so IsNothing is true only in this case.
            if (id.Length == 0) return None;

            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + id));
            uint w0 = Word(digest, 0), w1 = Word(digest, 4), w2 = Word(digest, 8), w3 = Word(digest, 12);

            // A value of w0 % 100 below 25 picks credits, which happens for about a quarter of
            // ids.
            bool pays = (w0 % 100) < CrSharePercent;
            if (pays)
                return new Reward(true, CrMin + CrStep * (int)(w1 % CrRungs), 0, 0);
            // GS runs from 1 to 5, and XP from 25 to 250 in steps of 5; w3 % 46 = 10 gives 75 XP.
            // Each comes from its own hash word, so the two vary independently.
            return new Reward(false, 0, GsMin + (int)(w2 % GsRungs), XpMin + XpStep * (int)(w3 % XpRungs));
        }

        public static string ChipText(string articleId)
        {
            Reward r = For(articleId);
            if (r.IsNothing) return string.Empty;
            return r.PaysCr ? string.Format(Tr("+{0} CR"), r.Cr) : string.Format(Tr("+{0} GS"), r.Gs) + "  " + string.Format(Tr("+{0} XP"), r.Xp);
        }

        public static bool PaysCr(string articleId) => For(articleId).PaysCr;

        /// <summary>
        /// Reads four bytes big-endian: bytes 01 02 03 04 give 0x01020304.
        /// </summary>
        private static uint Word(byte[] digest, int offset) =>
            ((uint)digest[offset] << 24) | ((uint)digest[offset + 1] << 16) | ((uint)digest[offset + 2] << 8) | digest[offset + 3];

        private static string Tr(string english)
        {
            string r = LocalizationManager.Tr(english);
            // Uses the English text when the lookup returns nothing.
            return string.IsNullOrEmpty(r) ? english : r;
        }
    }
}
