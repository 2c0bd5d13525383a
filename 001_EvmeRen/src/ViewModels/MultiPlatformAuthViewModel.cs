/*
 * Tracks for each game platform whether the user has signed in and whether that platform's games
 * have been added. From those flags it derives whether continuing is allowed, how many platforms
 * are signed in, which platforms are pending and the localized continue-button text. Steam, Epic,
 * GOG, Xbox, EA, Itch and PSN keep an ordered account list whose first entry is the primary
 * account behind a single-credential property. Valdemex, Battlenet, Riot and Discord hold one
 * plain credential each. The sign-in and games-added setters, apart from Discord's, also raise
 * notifications for the derived properties so bound views refresh.
 */
namespace EvmeRen.ViewModels
{
    using EvmeRen.Services.GameAdding;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;

    public class MultiPlatformAuthViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sign-in flags. A platform counts as pending when its flag here is true and its matching
        /// games-added flag below is false.
        /// </summary>
        private bool _isSteamAuthenticated = false;
        private bool _isEpicAuthenticated = false;
        private bool _isGogAuthenticated = false;
        private bool _isXboxAuthenticated = false;
        private bool _isValdemexAuthenticated = false;
        private bool _isEaAuthenticated = false;
        private bool _isItchAuthenticated = false;
        private bool _isPsnAuthenticated = false;
        private bool _isBattlenetAuthenticated = false;
        private bool _isRiotAuthenticated = false;

        /// <summary>
        /// Games-added flags. Only the computed properties read them, and only in combination with
        /// the sign-in flags.
        /// </summary>
        private bool _steamGamesAdded = false;
        private bool _epicGamesAdded = false;
        private bool _gogGamesAdded = false;
        private bool _xboxGamesAdded = false;
        private bool _valdemexGamesAdded = false;
        private bool _eaGamesAdded = false;
        private bool _itchGamesAdded = false;
        private bool _battlenetGamesAdded = false;
        private bool _psnGamesAdded = false;
        private bool _riotGamesAdded = false;

        /// <summary>
        /// Account lists with the primary account at index 0. The credential properties below read
        /// and write that slot, and the lists are get-only so bindings always see the same
        /// instances.
        /// </summary>
        public ObservableCollection<PlatformCredentials> SteamAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> EpicAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> GogAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> XboxAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> EaAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> ItchAccounts { get; } = new ObservableCollection<PlatformCredentials>();
        public ObservableCollection<PlatformCredentials> PsnAccounts { get; } = new ObservableCollection<PlatformCredentials>();

        /// <summary>
        /// The getter returns the first Steam account, or null when the list is empty. Assigning
        /// null clears every Steam account, not only the primary, and assigning a credential
        /// upserts it at the front.
        /// </summary>
        public PlatformCredentials? SteamCredentials
        {
            get => Primary(SteamAccounts);
            set => SetPrimary(SteamAccounts, value, nameof(SteamCredentials));
        }
        public PlatformCredentials? EpicCredentials
        {
            get => Primary(EpicAccounts);
            set => SetPrimary(EpicAccounts, value, nameof(EpicCredentials));
        }
        public PlatformCredentials? GogCredentials
        {
            get => Primary(GogAccounts);
            set => SetPrimary(GogAccounts, value, nameof(GogCredentials));
        }
        public PlatformCredentials? XboxCredentials
        {
            get => Primary(XboxAccounts);
            set => SetPrimary(XboxAccounts, value, nameof(XboxCredentials));
        }
        public PlatformCredentials? EaCredentials
        {
            get => Primary(EaAccounts);
            set => SetPrimary(EaAccounts, value, nameof(EaCredentials));
        }
        public PlatformCredentials? ItchCredentials
        {
            get => Primary(ItchAccounts);
            set => SetPrimary(ItchAccounts, value, nameof(ItchCredentials));
        }
        public PlatformCredentials? PsnCredentials
        {
            get => Primary(PsnAccounts);
            set => SetPrimary(PsnAccounts, value, nameof(PsnCredentials));
        }

        /// <summary>
        /// Shared getter for the credential properties: the element at index 0, or null for an
        /// empty list.
        /// </summary>
        private static PlatformCredentials? Primary(ObservableCollection<PlatformCredentials> c) =>
            c.Count > 0 ? c[0] : null;

        private void SetPrimary(ObservableCollection<PlatformCredentials> c, PlatformCredentials? value, string facadeProp)
        {
            // Null means "no credentials": the whole list is emptied. The Count check only skips
            // the Clear on an already empty list.
            if (value == null)
            {
                if (c.Count > 0)
                    c.Clear();
            }
            else
            {
                // Setting a credential directly adds or updates it by account key and makes it primary.
                Upsert(c, value, makePrimary: true);
            }
            // Raised after either branch, including when the list was already empty and nothing
            // changed, so the bound credential property is always re-read.
            OnPropertyChanged(facadeProp);
        }

        /// <summary>
        /// Finds an existing entry with the same AccountKey (case-insensitive) and replaces it in
        /// place, otherwise adds a new one. With makePrimary the entry ends at index 0. Example:
        /// for [A, B], upserting B2 (same key as B) as primary gives [A, B2] and then Move(1, 0)
        /// gives [B2, A]. Without makePrimary a new C gives [A, B, C]. Only the first matching
        /// entry is replaced.
        /// </summary>
        private static void Upsert(ObservableCollection<PlatformCredentials> c, PlatformCredentials creds, bool makePrimary)
        {
            var key = AccountKey(creds);
            int existingIndex = -1;
            for (int i = 0; i < c.Count; i++)
            {
                // The same comparison RemoveAccount uses, so an account can be removed by the key
                // it was stored under.
                if (string.Equals(AccountKey(c[i]), key, System.StringComparison.OrdinalIgnoreCase))
                {
                    existingIndex = i;
                    break;
                }
            }

            if (existingIndex >= 0)
            {
                // Replacing rather than removing and inserting keeps an account's position when it
                // is re-authenticated without becoming primary.
                c[existingIndex] = creds;
                if (makePrimary && existingIndex != 0)
                    c.Move(existingIndex, 0);
            }
            else if (makePrimary)
            {
                c.Insert(0, creds);
            }
            else
            {
                c.Add(creds);
            }
        }

        /// <summary>
        /// Builds the identity used to match accounts from the first non-blank field, in this
        /// order: UserId, AccountId, PersonaId, XblUserHash, ProfileName, each trimmed, so " 123 "
        /// becomes "123". With none of them set it falls back to the platform name, so two id-less
        /// credentials of one platform replace each other. A null credential yields "".
        /// </summary>
        internal static string AccountKey(PlatformCredentials? c)
        {
            if (c == null) return "";
            if (!string.IsNullOrWhiteSpace(c.UserId)) return c.UserId.Trim();
            if (!string.IsNullOrWhiteSpace(c.AccountId)) return c.AccountId.Trim();
            if (!string.IsNullOrWhiteSpace(c.PersonaId)) return c.PersonaId.Trim();
            if (!string.IsNullOrWhiteSpace(c.XblUserHash)) return c.XblUserHash.Trim();
            if (!string.IsNullOrWhiteSpace(c.ProfileName)) return c.ProfileName.Trim();
            return c.Platform ?? "";
        }

        /// <summary>
        /// Matching is trimmed and case-insensitive ("  Steam " finds SteamAccounts). Valdemex,
        /// Battlenet, Riot and Discord have no list and return null.
        /// </summary>
        private ObservableCollection<PlatformCredentials>? AccountsFor(string platform)
        {
            // Null, empty or whitespace names map to no list, the same as an unknown platform.
            if (string.IsNullOrWhiteSpace(platform)) return null;
            switch (platform.Trim().ToLowerInvariant())
            {
                case "steam":  return SteamAccounts;
                case "epic":   return EpicAccounts;
                case "gog":    return GogAccounts;
                case "xbox":   return XboxAccounts;
                case "ea":     return EaAccounts;
                case "itch":   return ItchAccounts;
                case "psn":    return PsnAccounts;
                default:       return null;
            }
        }

        /// <summary>
        /// Uses the same trimmed, lower-cased names as AccountsFor, so each list is paired with the
        /// credential property whose change must be announced. A null platform is treated as "" and
        /// returns null.
        /// </summary>
        private static string? FacadePropFor(string platform)
        {
            switch ((platform ?? "").Trim().ToLowerInvariant())
            {
                case "steam":  return nameof(SteamCredentials);
                case "epic":   return nameof(EpicCredentials);
                case "gog":    return nameof(GogCredentials);
                case "xbox":   return nameof(XboxCredentials);
                case "ea":     return nameof(EaCredentials);
                case "itch":   return nameof(ItchCredentials);
                case "psn":    return nameof(PsnCredentials);
                default:       return null;
            }
        }

        /// <summary>
        /// Returns a fresh List copy, so callers cannot alter the stored accounts through it and
        /// later changes are not reflected. Unknown platforms give an empty array.
        /// </summary>
        public IReadOnlyList<PlatformCredentials> GetAccounts(string platform)
        {
            var c = AccountsFor(platform);
            return c == null ? System.Array.Empty<PlatformCredentials>() : c.ToList();
        }

        public void AddOrUpdateAccount(string platform, PlatformCredentials creds)
        {
            var c = AccountsFor(platform);
            // Unknown platforms (including Valdemex, Battlenet, Riot and Discord) and null
            // credentials are ignored without any notification.
            if (c == null || creds == null) return;

            // First account of this platform becomes primary; a re-auth of an existing account does not.
            Upsert(c, creds, makePrimary: c.Count == 0);

            // The primary may now be a new or replaced object, so the credential property is
            // announced even when only a non-primary entry changed.
            var facade = FacadePropFor(platform);
            if (facade != null) OnPropertyChanged(facade);
        }

        /// <summary>
        /// Matches providerUserId against each stored AccountKey, whichever field that key came
        /// from, case-insensitively but without trimming the argument. Only the first match is
        /// removed. Removing index 0 makes the next account primary, which is why the credential
        /// property is announced. Returns false when nothing matched or the input was unusable.
        /// </summary>
        public bool RemoveAccount(string platform, string providerUserId)
        {
            var c = AccountsFor(platform);
            if (c == null || string.IsNullOrWhiteSpace(providerUserId)) return false;

            for (int i = 0; i < c.Count; i++)
            {
                if (string.Equals(AccountKey(c[i]), providerUserId, System.StringComparison.OrdinalIgnoreCase))
                {
                    c.RemoveAt(i);
                    var facade = FacadePropFor(platform);
                    if (facade != null) OnPropertyChanged(facade);
                    return true;
                }
            }
            return false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises a change notification with an empty property name so that all bound
        /// (localized) texts are re-read.
        /// </summary>
        public void RaiseLocalizedTextChanged()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Each of these setters acts only on a real change. It then also announces CanContinue,
        /// AuthenticatedPlatformCount and ContinueButtonText, because those are computed getters
        /// with no notifications of their own.
        /// </summary>
        public bool IsSteamAuthenticated
        {
            get => _isSteamAuthenticated;
            set
            {
                if (_isSteamAuthenticated != value)
                {
                    _isSteamAuthenticated = value;
                    OnPropertyChanged(nameof(IsSteamAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsEpicAuthenticated
        {
            get => _isEpicAuthenticated;
            set
            {
                if (_isEpicAuthenticated != value)
                {
                    _isEpicAuthenticated = value;
                    OnPropertyChanged(nameof(IsEpicAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsGogAuthenticated
        {
            get => _isGogAuthenticated;
            set
            {
                if (_isGogAuthenticated != value)
                {
                    _isGogAuthenticated = value;
                    OnPropertyChanged(nameof(IsGogAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsXboxAuthenticated
        {
            get => _isXboxAuthenticated;
            set
            {
                if (_isXboxAuthenticated != value)
                {
                    _isXboxAuthenticated = value;
                    OnPropertyChanged(nameof(IsXboxAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsValdemexAuthenticated
        {
            get => _isValdemexAuthenticated;
            set
            {
                if (_isValdemexAuthenticated != value)
                {
                    _isValdemexAuthenticated = value;
                    OnPropertyChanged(nameof(IsValdemexAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsEaAuthenticated
        {
            get => _isEaAuthenticated;
            set
            {
                if (_isEaAuthenticated != value)
                {
                    _isEaAuthenticated = value;
                    OnPropertyChanged(nameof(IsEaAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsItchAuthenticated
        {
            get => _isItchAuthenticated;
            set
            {
                if (_isItchAuthenticated != value)
                {
                    _isItchAuthenticated = value;
                    OnPropertyChanged(nameof(IsItchAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool IsPsnAuthenticated
        {
            get => _isPsnAuthenticated;
            set
            {
                if (_isPsnAuthenticated != value)
                {
                    _isPsnAuthenticated = value;
                    OnPropertyChanged(nameof(IsPsnAuthenticated));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(AuthenticatedPlatformCount));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        /// <summary>
        /// Same behaviour as the multi-line setters above, written on one line.
        /// </summary>
        public bool IsBattlenetAuthenticated
        {
            get => _isBattlenetAuthenticated;
            set { if (_isBattlenetAuthenticated != value) { _isBattlenetAuthenticated = value; OnPropertyChanged(nameof(IsBattlenetAuthenticated)); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(AuthenticatedPlatformCount)); OnPropertyChanged(nameof(ContinueButtonText)); } }
        }

        public bool IsRiotAuthenticated
        {
            get => _isRiotAuthenticated;
            set { if (_isRiotAuthenticated != value) { _isRiotAuthenticated = value; OnPropertyChanged(nameof(IsRiotAuthenticated)); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(AuthenticatedPlatformCount)); OnPropertyChanged(nameof(ContinueButtonText)); } }
        }

        /// <summary>
        /// Games-added setters announce CanContinue and ContinueButtonText but not
        /// AuthenticatedPlatformCount, which does not read these flags.
        /// </summary>
        public bool SteamGamesAdded
        {
            get => _steamGamesAdded;
            set
            {
                if (_steamGamesAdded != value)
                {
                    _steamGamesAdded = value;
                    OnPropertyChanged(nameof(SteamGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool EpicGamesAdded
        {
            get => _epicGamesAdded;
            set
            {
                if (_epicGamesAdded != value)
                {
                    _epicGamesAdded = value;
                    OnPropertyChanged(nameof(EpicGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool GogGamesAdded
        {
            get => _gogGamesAdded;
            set
            {
                if (_gogGamesAdded != value)
                {
                    _gogGamesAdded = value;
                    OnPropertyChanged(nameof(GogGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool XboxGamesAdded
        {
            get => _xboxGamesAdded;
            set
            {
                if (_xboxGamesAdded != value)
                {
                    _xboxGamesAdded = value;
                    OnPropertyChanged(nameof(XboxGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool ValdemexGamesAdded
        {
            get => _valdemexGamesAdded;
            set
            {
                if (_valdemexGamesAdded != value)
                {
                    _valdemexGamesAdded = value;
                    OnPropertyChanged(nameof(ValdemexGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool EaGamesAdded
        {
            get => _eaGamesAdded;
            set
            {
                if (_eaGamesAdded != value)
                {
                    _eaGamesAdded = value;
                    OnPropertyChanged(nameof(EaGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool ItchGamesAdded
        {
            get => _itchGamesAdded;
            set
            {
                if (_itchGamesAdded != value)
                {
                    _itchGamesAdded = value;
                    OnPropertyChanged(nameof(ItchGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool BattlenetGamesAdded
        {
            get => _battlenetGamesAdded;
            set { if (_battlenetGamesAdded != value) { _battlenetGamesAdded = value; OnPropertyChanged(nameof(BattlenetGamesAdded)); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(ContinueButtonText)); } }
        }

        public bool PsnGamesAdded
        {
            get => _psnGamesAdded;
            set
            {
                if (_psnGamesAdded != value)
                {
                    _psnGamesAdded = value;
                    OnPropertyChanged(nameof(PsnGamesAdded));
                    OnPropertyChanged(nameof(CanContinue));
                    OnPropertyChanged(nameof(ContinueButtonText));
                }
            }
        }

        public bool RiotGamesAdded
        {
            get => _riotGamesAdded;
            set { if (_riotGamesAdded != value) { _riotGamesAdded = value; OnPropertyChanged(nameof(RiotGamesAdded)); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(ContinueButtonText)); } }
        }

        /// <summary>
        /// Single-credential platforms: plain auto-properties that raise no change notification and
        /// are not backed by an account list.
        /// </summary>
        public PlatformCredentials? ValdemexCredentials { get; set; }
        public PlatformCredentials? BattlenetCredentials { get; set; }
        public PlatformCredentials? RiotCredentials { get; set; }
        private bool _isDiscordAuthenticated;
        /// <summary>
        /// Discord announces only its own change because CanContinue, AuthenticatedPlatformCount
        /// and ContinueButtonText leave Discord out.
        /// </summary>
        public bool IsDiscordAuthenticated
        {
            get => _isDiscordAuthenticated;
            set { if (_isDiscordAuthenticated != value) { _isDiscordAuthenticated = value; OnPropertyChanged(nameof(IsDiscordAuthenticated)); } }
        }
        public PlatformCredentials? DiscordCredentials { get; set; }

        /// <summary>
        /// True when at least one platform is signed in but its games are not yet added. Example:
        /// Steam signed in and added, Epic signed in and not added, gives true; if Epic is marked
        /// added too, it gives false.
        /// </summary>
        public bool CanContinue
        {
            get
            {
                return (IsSteamAuthenticated && !SteamGamesAdded) ||
                       (IsEpicAuthenticated && !EpicGamesAdded) ||
                       (IsGogAuthenticated && !GogGamesAdded) ||
                       (IsXboxAuthenticated && !XboxGamesAdded) ||
                       (IsValdemexAuthenticated && !ValdemexGamesAdded) ||
                       (IsEaAuthenticated && !EaGamesAdded) ||
                       (IsItchAuthenticated && !ItchGamesAdded) ||
                       (IsBattlenetAuthenticated && !BattlenetGamesAdded) ||
                       (IsRiotAuthenticated && !RiotGamesAdded) ||
                       (IsPsnAuthenticated && !PsnGamesAdded);
            }
        }

        /// <summary>
        /// Counts the ten sign-in flags that take part in games syncing; Discord is not included,
        /// so the range is 0 to 10.
        /// </summary>
        public int AuthenticatedPlatformCount
        {
            get
            {
                int count = 0;
                if (IsSteamAuthenticated) count++;
                if (IsEpicAuthenticated) count++;
                if (IsGogAuthenticated) count++;
                if (IsXboxAuthenticated) count++;
                if (IsValdemexAuthenticated) count++;
                if (IsEaAuthenticated) count++;
                if (IsItchAuthenticated) count++;
                if (IsBattlenetAuthenticated) count++;
                if (IsRiotAuthenticated) count++;
                if (IsPsnAuthenticated) count++;
                return count;
            }
        }

        /// <summary>
        /// Unlike AccountsFor, names must match exactly and case-sensitively ("GOG", "EA", "PSN"),
        /// so "gog" or " Steam" fall to the default and give false.
        /// </summary>
        public bool HasGamesBeenAdded(string platform)
        {
            return platform switch
            {
                "Steam" => SteamGamesAdded,
                "Epic" => EpicGamesAdded,
                "GOG" => GogGamesAdded,
                "Xbox" => XboxGamesAdded,
                "Valdemex" => ValdemexGamesAdded,
                "EA" => EaGamesAdded,
                "Itch" => ItchGamesAdded,
                "Battlenet" => BattlenetGamesAdded,
                "Riot" => RiotGamesAdded,
                "PSN" => PsnGamesAdded,
                "Discord" => false,
                _ => false
            };
        }

        /// <summary>
        /// Goes through the property setters so change notifications fire. Unknown names, like
        /// Discord, change nothing.
        /// </summary>
        public void ClearGamesAdded(string platform)
        {
            switch (platform)
            {
                case "Steam": SteamGamesAdded = false; break;
                case "Epic": EpicGamesAdded = false; break;
                case "GOG": GogGamesAdded = false; break;
                case "Xbox": XboxGamesAdded = false; break;
                case "Valdemex": ValdemexGamesAdded = false; break;
                case "EA": EaGamesAdded = false; break;
                case "Itch": ItchGamesAdded = false; break;
                case "Battlenet": BattlenetGamesAdded = false; break;
                case "Riot": RiotGamesAdded = false; break;
                case "PSN": PsnGamesAdded = false; break;
                case "Discord": break; // no game sync for Discord
            }
        }

        // Marks the given platform's games as added. Mirrors ClearGamesAdded's per-platform switch.
        public void MarkGamesAdded(string platform)
        {
            switch (platform)
            {
                case "Steam": SteamGamesAdded = true; break;
                case "Epic": EpicGamesAdded = true; break;
                case "GOG": GogGamesAdded = true; break;
                case "Xbox": XboxGamesAdded = true; break;
                case "Valdemex": ValdemexGamesAdded = true; break;
                case "EA": EaGamesAdded = true; break;
                case "Itch": ItchGamesAdded = true; break;
                case "Battlenet": BattlenetGamesAdded = true; break;
                case "Riot": RiotGamesAdded = true; break;
                case "PSN": PsnGamesAdded = true; break;
                case "Discord": break; // no game sync for Discord
            }
        }

        /// <summary>
        /// Lists pending platforms in a fixed order and picks a template by count. Example: Steam
        /// and PSN pending gives "ADD {0} + {1}" filled with STEAM and PLAYSTATION. Three or more
        /// give a fixed text, and zero gives "ADD LIBRARIES". Templates pass through Tr before
        /// string.Format, so translations need the {0} and {1} placeholders for the names to
        /// appear.
        /// </summary>
        public string ContinueButtonText
        {
            get
            {
                var pendingPlatforms = new List<string>();
                if (IsSteamAuthenticated && !SteamGamesAdded) pendingPlatforms.Add("STEAM");
                if (IsEpicAuthenticated && !EpicGamesAdded) pendingPlatforms.Add("EPIC");
                if (IsGogAuthenticated && !GogGamesAdded) pendingPlatforms.Add("GOG");
                if (IsXboxAuthenticated && !XboxGamesAdded) pendingPlatforms.Add("XBOX");
                if (IsValdemexAuthenticated && !ValdemexGamesAdded) pendingPlatforms.Add("VALDEMEX");
                if (IsEaAuthenticated && !EaGamesAdded) pendingPlatforms.Add("EA");
                if (IsItchAuthenticated && !ItchGamesAdded) pendingPlatforms.Add("ITCH");
                if (IsBattlenetAuthenticated && !BattlenetGamesAdded) pendingPlatforms.Add("BATTLE.NET");
                if (IsRiotAuthenticated && !RiotGamesAdded) pendingPlatforms.Add("RIOT GAMES");
                if (IsPsnAuthenticated && !PsnGamesAdded) pendingPlatforms.Add("PLAYSTATION");

                var count = pendingPlatforms.Count;
                if (count == 1)
                    return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD {0} LIBRARY"),
                        pendingPlatforms[0]);
                else if (count == 2)
                    return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD {0} + {1}"),
                        pendingPlatforms[0], pendingPlatforms[1]);
                else if (count >= 3)
                    return EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD ALL LIBRARIES");
                else
                    return EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD LIBRARIES");
            }
        }

        // Platforms that are authenticated, including Discord.
        public List<string> GetAuthenticatedPlatforms()
        {
            // Builds a new list on each call, using the same exact names that HasGamesBeenAdded,
            // ClearGamesAdded and MarkGamesAdded accept.
            var platforms = new List<string>();
            if (IsSteamAuthenticated) platforms.Add("Steam");
            if (IsEpicAuthenticated) platforms.Add("Epic");
            if (IsGogAuthenticated) platforms.Add("GOG");
            if (IsXboxAuthenticated) platforms.Add("Xbox");
            if (IsValdemexAuthenticated) platforms.Add("Valdemex");
            if (IsEaAuthenticated) platforms.Add("EA");
            if (IsItchAuthenticated) platforms.Add("Itch");
            if (IsBattlenetAuthenticated) platforms.Add("Battlenet");
            if (IsRiotAuthenticated) platforms.Add("Riot");
            if (IsPsnAuthenticated) platforms.Add("PSN");
            if (IsDiscordAuthenticated) platforms.Add("Discord");
            return platforms;
        }

        /// <summary>
        /// Same pending rule and order as ContinueButtonText, but with names that can be passed
        /// back to MarkGamesAdded. Discord never appears.
        /// </summary>
        public List<string> GetPendingPlatforms()
        {
            var pendingPlatforms = new List<string>();

            if (IsSteamAuthenticated && !SteamGamesAdded) pendingPlatforms.Add("Steam");
            if (IsEpicAuthenticated && !EpicGamesAdded) pendingPlatforms.Add("Epic");
            if (IsGogAuthenticated && !GogGamesAdded) pendingPlatforms.Add("GOG");
            if (IsXboxAuthenticated && !XboxGamesAdded) pendingPlatforms.Add("Xbox");
            if (IsValdemexAuthenticated && !ValdemexGamesAdded) pendingPlatforms.Add("Valdemex");
            if (IsEaAuthenticated && !EaGamesAdded) pendingPlatforms.Add("EA");
            if (IsItchAuthenticated && !ItchGamesAdded) pendingPlatforms.Add("Itch");
            if (IsBattlenetAuthenticated && !BattlenetGamesAdded) pendingPlatforms.Add("Battlenet");
            if (IsRiotAuthenticated && !RiotGamesAdded) pendingPlatforms.Add("Riot");
            if (IsPsnAuthenticated && !PsnGamesAdded) pendingPlatforms.Add("PSN");

            return pendingPlatforms;
        }

		// Resets all authentication, games added and credential state
		public void Reset()
		{
            // Assigns through the setters, so each flag that was true raises its own and the
            // derived notifications.
            IsSteamAuthenticated = false;
            IsEpicAuthenticated = false;
            IsGogAuthenticated = false;
            IsXboxAuthenticated = false;
            IsValdemexAuthenticated = false;
            IsEaAuthenticated = false;
            IsItchAuthenticated = false;
			IsBattlenetAuthenticated = false;
			IsRiotAuthenticated = false;
			IsPsnAuthenticated = false;

            SteamGamesAdded = false;
            EpicGamesAdded = false;
            GogGamesAdded = false;
            XboxGamesAdded = false;
            ValdemexGamesAdded = false;
            EaGamesAdded = false;
            ItchGamesAdded = false;
			BattlenetGamesAdded = false;
			RiotGamesAdded = false;
			PsnGamesAdded = false;

            // Setting these to null clears each platform's whole account list, not just its
            // primary account.
            SteamCredentials = null;
            EpicCredentials = null;
            GogCredentials = null;
            XboxCredentials = null;
            // Valdemex, Battlenet, Riot and Discord credentials are plain properties, so clearing
            // them raises no notification.
            ValdemexCredentials = null;
            EaCredentials = null;
            ItchCredentials = null;
			BattlenetCredentials = null;
			RiotCredentials = null;
			PsnCredentials = null;
			IsDiscordAuthenticated = false;
			DiscordCredentials = null;
        }

    }
}
