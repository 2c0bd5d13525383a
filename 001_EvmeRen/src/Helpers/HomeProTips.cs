using EvmeRen.Helpers.Localization;
using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The Home masthead's rotating Pro Tips. Pure content + build: no window state, no dynamic colour or font — the tip is
    /// plain text.
    /// </summary>
    public static class HomeProTips
    {
        /// <summary>
        /// The rotating Pro Tips on the Home masthead, changing each day. They're English literals at the call site:
        /// <see cref="LocalizationManager.Tr"/> falls back to the English at runtime when a language doesn't translate them.
        /// </summary>
        private static readonly string[] Tips = {
            "Connect more stores anytime — every library you link brings more games in and more ways to earn.",
            "Just playing pays off: you earn CR, XP and GameScore automatically while you play your games.",
            "Finished a game? Mark it complete to bank GameScore and climb the rankings.",
            "Spend the CR you earn in the Store on perks and extras.",
            "Check Rankings to see how you stack up against other players this season.",
            "Your game saves back up automatically in the background — no more lost progress.",
            "Open any game's details to see its achievements, your playtime and more.",
            "Got games installed outside a store? Add them in one click — no sign-in needed.",
            "The more you play and finish, the faster you level up and unlock new perks."
        };

        /// <summary>Today's Pro Tip — one of the tips, chosen by day-of-year, translated via <see cref="LocalizationManager.Tr"/>.</summary>
        public static string TipOfTheDay()
        {
            // Guards the modulo below against division by zero.
            if (Tips.Length == 0) { return string.Empty; }
            int idx;
            // DayOfYear runs 1..366, so with 9 tips day 1 gives index 1 and day 10 gives index 1
            // again; the tip changes at local midnight.
            try { idx = Math.Abs(DateTime.Now.DayOfYear) % Tips.Length; } catch { idx = 0; }
            string english = Tips[idx];
            string translated = LocalizationManager.Tr(english);
            // An empty translation falls back to the English text so the masthead never shows a
            // blank tip.
            return string.IsNullOrEmpty(translated) ? english : translated;
        }

        /// <summary>
        /// Every English tip in display order. Read-only.
        /// </summary>
        public static IReadOnlyList<string> AllTips() => Tips;
    }
}
