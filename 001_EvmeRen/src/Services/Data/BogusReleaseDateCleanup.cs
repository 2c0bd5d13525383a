/*
 * Blanks release years of 3000 or later in the active and historical library lists, once per
 * process. Run claims a static flag atomically. Then, on the dispatcher thread, it walks both
 * collections and sets both date fields to "N/A" on each game whose year or date text yields such
 * a year. It calls both save delegates and writes a log line only when at least one game changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using EvmeRen.Models;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Clears far-future release years (year 3000 and later, e.g. 9998 / 9999) from the library
    /// so they no longer pollute grid cards / filters.
    /// </summary>
    public static class BogusReleaseDateCleanup
    {
        private static int _started;
        private static readonly Regex FourDigitYear = new Regex(@"\b(\d{4})\b", RegexOptions.Compiled);

        public static void Run(
            ObservableCollection<GameData> games,
            ObservableCollection<GameData> historicalGames,
            Dispatcher dispatcher,
            Func<Task> saveGames,
            Func<Task> saveHistorical)
        {
            // A null games list or dispatcher returns before the flag is set, so such a call does
            // not use up the single run.
            if (games == null || dispatcher == null) return;
            // Exchange returns the previous value, so only the first caller sees 0 and continues.
            // Later or concurrent calls exit here.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            dispatcher.Invoke(() =>
            {
                try
                {
                    int fixedCount = 0;
                    void fix(IEnumerable<GameData> src)
                    {
                        if (src == null) return;
                        foreach (var g in src)
                        {
                            if (g == null) continue;
                            if (!IsFarFuture(g)) continue;
                            g.ReleaseDate = "N/A";
                            g.ReleaseYear = "N/A";
                            fixedCount++;
                        }
                    }

                    fix(games);
                    // A game object that sits in both lists is counted twice but only blanked once
                    // in effect.
                    fix(historicalGames);

                    if (fixedCount == 0) return;

                    // The returned tasks are not awaited, so Run finishes before the writes do.
                    saveGames?.Invoke();
                    saveHistorical?.Invoke();

                    try
                    {
                        EvmeRen.Helpers.DebugLog.WriteToDebugFiles("non-game-cleanup.txt",
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Blanked far-future (9998/9999) release dates on {fixedCount} game(s).{Environment.NewLine}");
                    }
                    catch { }
                }
                catch { }
            });
        }

        private static bool IsFarFuture(GameData g)
        {
            // With the 3000 threshold, "9999" flags the game. "2024-05-01" yields 2024 through the
            // regex and is left alone.
            if (ExtractYear(g.ReleaseYear) >= 3000) return true;
            if (ExtractYear(g.ReleaseDate) >= 3000) return true;
            return false;
        }

        private static int ExtractYear(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            var t = value.Trim();

            // A bare number in 1000–9999 is taken whole. Otherwise the first standalone four-digit
            // run is used, so "Dec 31, 9999" gives 9999, while "12345" gives 0 because it is out
            // of range and has no word-bounded four digits.
            if (int.TryParse(t, out int wholeYear) && wholeYear >= 1000 && wholeYear <= 9999)
                return wholeYear;

            var m = FourDigitYear.Match(t);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int y))
                return y;

            return 0;
        }
    }
}
