using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Input;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Stan palety komend (Ctrl+K). Czysta logika bez WPF: lista wynikow filtrowana i sortowana
    /// wg dopasowania do SearchTerms, nawigacja klawiatura (SelectedIndex + MoveSelection),
    /// aktywacja wyniku przez callbacki (uruchom gre / wykonaj komende). Zdarzenie
    /// CloseRequested informuje, ze palete nalezy zamknac. Etykiety (nazwy komend i rodzaje)
    /// leca przez LocalizationManager, id komend trzyma AppCommandDescriptor.
    /// </summary>
    public sealed class CommandPaletteViewModel : INotifyPropertyChanged
    {
        // Kolejnosc rangowania; mniejszy rank wyzej. Najpierw najlepsze dopasowanie tekstu
        // (prefix < cala fraza < wszystkie termy < podciag), przy rownym dopasowaniu komenda bije gre,
        // a przy remisie leksykograficznie.
        private const int MaxResults = 50;

        private readonly List<GameData> _games;
        private readonly List<AppCommandDescriptor> _commands;
        private readonly Action<GameData> _onLaunchGame;
        private readonly Action<string> _onRunCommand;
        private readonly string _kindGame;
        private readonly string _kindNav;
        private readonly string _kindAction;
        private int _selectedIndex;

        public event Action CloseRequested;

        private string _query = string.Empty;

        /// <summary>Wyniki widoczne w palecie; przebudowywane przy zmianie Query.</summary>
        public ObservableCollection<PaletteResultItem> Results { get; } = new ObservableCollection<PaletteResultItem>();

        /// <param name="games">Gry dostepne do zaladowania (filtrowane wewnetrznie do niepustej nazwy).</param>
        /// <param name="commands">Komendy do zaladowania (zewnetrzna kolekcja nie jest mutowana).</param>
        /// <param name="onLaunchGame">Wywolywane, gdy uzytkownik aktywuje wynik "gra" (Enter/klik).</param>
        /// <param name="onRunCommand">Wywolywane z id komendy.</param>
        public CommandPaletteViewModel(
            IEnumerable<GameData> games,
            IReadOnlyList<AppCommandDescriptor> commands,
            Action<GameData> onLaunchGame,
            Action<string> onRunCommand)
        {
            // Games with a null entry or a blank name are dropped here, so later code can use
            // g.Name without null checks and MatchScore never sees an empty game title.
            _games = (games ?? Enumerable.Empty<GameData>()).Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name)).ToList();
            _commands = (commands ?? Array.Empty<AppCommandDescriptor>()).ToList();
            // Null callbacks are replaced with no-ops so ActivateSelected never has to check them.
            _onLaunchGame = onLaunchGame ?? (_ => { });
            _onRunCommand = onRunCommand ?? (_ => { });
            // Kind labels are read once at construction; a language change after that does not
            // update subtitles, while command titles are looked up again on every rebuild.
            _kindGame = LocalizationManager.Instance["Palette_Kind_Game"];
            _kindNav = LocalizationManager.Instance["Palette_Kind_Nav"];
            _kindAction = LocalizationManager.Instance["Palette_Kind_Action"];
            Rebuild();
        }

        /// <summary>
        /// Co wpisal uzytkownik; null zamieniany na pusty string.
        /// Setter przebudowuje wyniki; HasResults/IsQueryEmpty dostaja powiadomienie.
        /// </summary>
        public string Query
        {
            get => _query;
            set
            {
                // The comparison uses the raw value, so setting null while the query is already
                // empty passes this check, stores an empty string again and rebuilds once more.
                if (_query == value) return;
                _query = value ?? string.Empty;
                OnPropertyChanged(nameof(Query));
                OnPropertyChanged(nameof(IsQueryEmpty));
                Rebuild();
            }
        }

        /// <summary>Czy pole wyszukiwania jest puste (np. do pokazania placeholdera).</summary>
        public bool IsQueryEmpty => string.IsNullOrEmpty(_query);

        /// <summary>Czy jakikolwiek wynik zostal znaleziony?</summary>
        public bool HasResults => Results.Count > 0;

        /// <summary>
        /// Wybrany wiersz (indeks w <see cref="Results"/>), obejmowany w [0..Count-1]
        /// albo -1, gdy brak wynikow.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Any value is coerced into range, so bindings may write out-of-range indices;
                // with no results the index stays -1.
                int clamped = Clamp(value);
                if (_selectedIndex == clamped) return;
                _selectedIndex = clamped;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>Strzalka Up/Down: przesuwa wybor o delta (-1 / +1) obejmujac w [0..Count-1].</summary>
        public void MoveSelection(int delta) => SelectedIndex = Clamp(_selectedIndex + delta);

        /// <summary>
        /// Enter: uruchamia wybrany wynik przez callback OnLaunchGame / OnRunCommand, 
        /// i zawsze wola CloseRequested na koniec (palette zamyka sie niezaleznie od rezultatu wywolania).
        /// </summary>
        public void ActivateSelected()
        {
            // Guards the -1 state and any index left stale by a change to Results that did not go
            // through Rebuild.
            if (_selectedIndex < 0 || _selectedIndex >= Results.Count) return;
            PaletteResultItem item = Results[_selectedIndex];
            try
            {
                // A game row is launched only if it still carries its GameData; otherwise a
                // non-empty CommandId is run, and a row with neither does nothing but still closes
                // the palette.
                if (item.Kind == "game" && item.Game != null) _onLaunchGame(item.Game);
                else if (!string.IsNullOrEmpty(item.CommandId)) _onRunCommand(item.CommandId!);
            }
            finally
            {
                // CloseRequested fires from finally, so the palette closes even when the callback
                // throws; the exception still propagates to the caller afterwards.
                CloseRequested?.Invoke();
            }
        }

        // Odbudowuje Results z filtrem _query; pusto -> wszystkie komendy + gry (bez filtra), wpisane -> ranking SearchTerms.
        private void Rebuild()
        {
            IEnumerable<PaletteResultItem> filtered = string.IsNullOrWhiteSpace(_query)
                ? BuildEmptyQuery()
                : BuildFiltered(_query.Trim());
            Results.Clear();
            // At most MaxResults rows are kept after ranking, so the cut removes the worst
            // matches, not arbitrary ones.
            foreach (PaletteResultItem item in filtered.Take(MaxResults)) Results.Add(item);
            // The field is written directly instead of through SelectedIndex so the change is
            // always announced, even when the index stays 0 across queries but the row under it is
            // a different item.
            _selectedIndex = Results.Count > 0 ? 0 : -1;
            OnPropertyChanged(nameof(SelectedIndex));
            OnPropertyChanged(nameof(HasResults));
        }

        // Pusta Query: wszystkie komendy (Nav przed Action, alfabetycznie) i gry (alfabetycznie).
        private IEnumerable<PaletteResultItem> BuildEmptyQuery()
        {
            foreach (AppCommandDescriptor c in _commands.OrderBy(KindRank).ThenBy(c => CommandName(c), StringComparer.CurrentCultureIgnoreCase))
                yield return ToCommandItem(c);
            foreach (GameData g in _games.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
                yield return ToGameItem(g);
        }

        // Wpisana Query: filtruj + rankuj; kindRank jest wtorna osia rankingu (0=Nav, 1=Action, 2=gra przy rownym bucket).
        private IEnumerable<PaletteResultItem> BuildFiltered(string query)
        {
            // bucket: mniejszy wyzej - komendy wg tytulu, gry wg nazwy.
            SearchTerms terms = SearchTerms.Parse(query);
            List<(int bucket, int kindRank, string sortKey, PaletteResultItem item)> results
                = new List<(int bucket, int kindRank, string sortKey, PaletteResultItem item)>();
            foreach (AppCommandDescriptor c in _commands)
            {
                string title = CommandName(c);
                int bucket = MatchScore(title, terms);
                if (bucket >= 0) results.Add((bucket, KindRank(c), title, ToCommandItem(c)));
            }
            foreach (GameData g in _games)
            {
                int bucket = MatchScore(g.Name, terms);
                // kindRank 2 = komendy wygrywaja przy rownym dopasowaniu.
                if (bucket >= 0) results.Add((bucket, 2, g.Name, ToGameItem(g)));
            }
            // Order is bucket first, then kind rank (Nav 0, Action 1, game 2), then title ignoring
            // case; a command prefix match at bucket 0 beats a game prefix match, but a game
            // prefix match still beats any command at bucket 1.
            return results
                .OrderBy(t => t.bucket).ThenBy(t => t.kindRank).ThenBy(t => t.sortKey, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => t.item);
        }

        // Dopasowanie tekstu do terminow: -1=brak, 0=prefix, 1=cala fraza zawarta w tekscie,
        // 2=wszystkie termy pasuja (lub brak termow), 3=znaki frazy wystepuja w tekscie po kolei (podciag)
        private static int MatchScore(string text, SearchTerms terms)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            // Terms can be empty even for a non-blank query, for example when parsing drops
            // everything typed; every named entry then matches in bucket 2 instead of being
            // filtered out.
            if (terms.IsEmpty) return 2;
            if (terms.IsPrefixOf(text)) return 0;
            if (terms.ContainsWhole(text)) return 1;
            if (terms.Matches(text, null, null, null, null, null, null, null)) return 2;
            // Text is folded before the subsequence test so it compares in the same form as
            // WholeKey; for example "Hollow Knight" matches the typed "hkn" and lands in bucket 3.
            return IsSubsequence(SearchTerms.Fold(text), terms.WholeKey) ? 3 : -1;
        }

        // true, gdy wszystkie znaki needle wystepuja w hay w tej samej kolejnosci
        private static bool IsSubsequence(string hay, string needle)
        {
            if (needle.Length == 0) return true;
            int n = 0;
            foreach (char c in hay)
            {
                // No bounds check on n is needed because the loop returns as soon as n reaches
                // needle.Length, so needle[n] is never read past the end.
                if (c == needle[n])
                {
                    n++;
                    if (n == needle.Length) return true;
                }
            }
            return false;
        }

        // Komendy nawigacji przed akcjami.
        private static int KindRank(AppCommandDescriptor c) => c.Category == AppCommandCategory.Navigation ? 0 : 1;

        /// <summary>
        /// Nazwa komendy z lokalizacji wg klucza NameKey; jesli tlumaczenia brakuje, uzywa 
        /// NameKey jako fallback.
        /// </summary>
        private static string CommandName(AppCommandDescriptor c)
        {
            string name = LocalizationManager.Instance[c.NameKey];
            // An empty translation falls back to the key itself, so a command always has a
            // non-empty title to match and sort by.
            return string.IsNullOrEmpty(name) ? c.NameKey : name;
        }

        private PaletteResultItem ToGameItem(GameData g)
            => new PaletteResultItem
            {
                Display = g.Name,
                Subtitle = _kindGame,
                IconLetter = FirstLetter(g.Name),
                Kind = "game",
                Game = g,
                CommandId = null,
            };

        private PaletteResultItem ToCommandItem(AppCommandDescriptor c)
        {
            string title = CommandName(c);
            bool isNav = c.Category == AppCommandCategory.Navigation;
            return new PaletteResultItem
            {
                Display = title,
                Subtitle = isNav ? _kindNav : _kindAction,
                IconLetter = FirstLetter(title),
                Kind = isNav ? "nav" : "action",
                Game = null,
                CommandId = c.Id,
            };
        }

        private static string FirstLetter(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "?";
            // Leading whitespace is skipped, so "  portal" gives "P"; the invariant upper-casing
            // keeps the letter the same in every culture.
            foreach (char c in s) if (!char.IsWhiteSpace(c)) return char.ToUpperInvariant(c).ToString();
            return "?";
        }

        // Obejmuje nowy indeks w zakresie Results; pusty wynik -> -1 (bez wybrania), w przeciwnym razie limity [0..Count-1]
        private int Clamp(int index)
        {
            if (Results.Count == 0) return -1;
            if (index < 0) return 0;
            if (index >= Results.Count) return Results.Count - 1;
            return index;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }
}
