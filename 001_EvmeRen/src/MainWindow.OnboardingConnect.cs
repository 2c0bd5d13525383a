/*
 * Runs the onboarding "add games" screen: the store connect buttons' styling and hero text, the
 * per-platform account dialog, and the Continue button. The hover handlers record the last
 * platform in _lastHoveredHomeLibraryPlatform, and RepaintHomeLibraryHeroText reads that value to
 * rebuild the heading and description. Login buttons switch between a default "connect" look and a
 * green connected look. Each switch stores a label key in _loginButtonLabelKeys so the label can
 * be rebuilt from that key. Logging out or removing an account clears state through AuthViewModel
 * and PlatformCredentialStore, resets the button, and then recomputes the Continue button. The
 * Continue button's enabled state also depends on _continueArmedByUserConnect, which only
 * ShowContinueButton sets to true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen
{
    public partial class MainWindow
    {
        // ============================================
        // ADD GAMES SCREEN BUTTON LOADED HANDLERS
        // ============================================

        private void AddSteamLibrariesButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs when the Steam button loads. Besides the edge brush, it puts the Steam logo
            // into the hero viewbox, so the Steam logo is showing before anything is hovered.
            AddSteamLibrariesButtonBorder.BorderBrush = ChromeEdgeBrush();
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/steam-logoh.png");
        }

        /// <summary>
        /// Only restyles the border edge; unlike the Steam loaded handler, it leaves the hero logo
        /// alone.
        /// </summary>
        private void LoginToGogButton_Loaded(object sender, RoutedEventArgs e)
        {
            LoginToGogButtonBorder.BorderBrush = ChromeEdgeBrush();
        }

        private System.Windows.Media.Brush ChromeEdgeBrush()
        {
            // TryFindResource returns null when the key is not found, and the `as` cast also
            // yields null when the resource is not a Brush. Either case falls through to the fixed
            // colour below.
            System.Windows.Media.Brush b = TryFindResource("ConnectButtonChromeEdge") as System.Windows.Media.Brush;
            // The fallback is a new SolidColorBrush on every call, so the border still gets a
            // visible edge when the theme has no such resource.
            if (b == null) b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33));
            return b;
        }

        private System.Windows.Media.Brush ChromeFillBrush()
        {
            // Same lookup-then-fallback pattern as ChromeEdgeBrush, but for the button's
            // background fill.
            System.Windows.Media.Brush b = TryFindResource("ConnectButtonChromeFill") as System.Windows.Media.Brush;
            if (b == null) b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x18));
            return b;
        }

        private System.Windows.Media.Brush ChromeFillHoverBrush()
        {
            // Hover fill colour. It uses the same pattern, with its own resource key and a
            // slightly lighter fallback than ChromeFillBrush.
            System.Windows.Media.Brush b = TryFindResource("ConnectButtonChromeFillHover") as System.Windows.Media.Brush;
            if (b == null) b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22));
            return b;
        }

        private void AddSteamLibrariesButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Swaps the hero logo first, then records the platform and updates the view-model
            // text. The "Steam" string must match a case label in RepaintHomeLibraryHeroText.
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/steam-logoh.png");
            // Stored so RepaintHomeLibraryHeroText can show the same heading and description again
            // later without a new hover.
            _lastHoveredHomeLibraryPlatform = "Steam";
            ViewModel.HomeLibraryHeading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR STEAM LIBRARY");
            ViewModel.HomeLibraryDescription = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your Steam library");
        }

        private void LoginToGogButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // GOG counterpart of the Steam hover handler. "GOG" must match the "GOG" case in
            // RepaintHomeLibraryHeroText, or a repaint falls back to the welcome text.
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/goglogo.png");
            _lastHoveredHomeLibraryPlatform = "GOG";
            ViewModel.HomeLibraryHeading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR GOG LIBRARY");
            ViewModel.HomeLibraryDescription = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your GOG library");
        }

        private void RepaintHomeLibraryHeroText()
        {
            // The named TextBlocks can be null when this runs before the visual tree exists. In
            // that case nothing is written, and _lastHoveredHomeLibraryPlatform stays in place for
            // a later call.
            if (HomeLibraryHeading == null || HomeLibraryDescription == null) return;
            string heading, description;
            // Matching is exact and case-sensitive, so only the platform strings written by the
            // hover handlers select a store text. Null or any other value goes to the default
            // welcome text.
            switch (_lastHoveredHomeLibraryPlatform)
            {
                case "GOG":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR GOG LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your GOG library");
                    break;
                case "Steam":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR STEAM LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your Steam library");
                    break;
                case "Epic":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR EPIC GAMES LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your EPIC Games library");
                    break;
                case "Xbox":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR XBOX AND XBOX 360 LIBRARIES");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all the games from your Xbox and Xbox 360 libraries");
                    break;
                case "EA":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR EA LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your EA library");
                    break;
                case "Battlenet":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR BATTLE.NET LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your Battle.net library");
                    break;
                case "Itch":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR ITCH LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your itch.io library");
                    break;
                // This case passes key-style identifiers to Tr instead of English sentences,
                // unlike the other stores.
                case "Valdemex":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Valdemex_HeroHeading");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Valdemex_HeroDescription");
                    break;
                case "Riot":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR RIOT GAMES LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Detect and add the Riot Games titles installed on this PC");
                    break;
                case "PSN":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR PLAYSTATION LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your PlayStation library");
                    break;
                case "Custom":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD CUSTOM LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically add games from custom directories");
                    break;
                // "CustomLeave" reuses the Steam heading but pairs it with a description that also
                // mentions adding game directories by hand.
                case "CustomLeave":
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR STEAM LIBRARY");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your Steam libraries, or manually add game directories");
                    break;
                default:
                    heading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("WELCOME TO EVMEREN");
                    description = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Point at any store below to see what EvmeRen imports from it.");
                    break;
            }
            // Writes straight to the TextBlocks instead of the ViewModel properties that the hover
            // handlers set.
            HomeLibraryHeading.Text = heading;
            HomeLibraryDescription.Text = description;
        }

        private void AddSteamLibrariesButtonBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks on the Steam border go to the same handler as the Steam button, with null
            // passed as the event arguments.
            LoginToSteam_Click(sender, null);
        }

        /// <summary>
        /// Opens the account window for a platform's login button and applies the action the user
        /// picked there (log out, remove games, re-import the library, add another account).
        /// </summary>
        private void HandlePlatformAccountPopup(string platform, EvmeRen.Services.GameAdding.PlatformCredentials credentials, System.Windows.Controls.Button loginButton, System.Windows.Controls.Border loginBorder, System.Action clearCredentials)
        {
            // The dialog gets this window, the platform name, the current credentials and
            // AuthViewModel. Owner keeps it centred on and tied to the main window.
            var platformWindow = new EvmeRen.Views.PlatformAccountWindow(this, platform, credentials, AuthViewModel)
            {
                Owner = this
            };
            // ShowDialog blocks until the dialog closes, so UserAction below is already final when
            // the switch reads it.
            platformWindow.ShowDialog();

            switch (platformWindow.UserAction)
            {
                // Full logout. First the caller's clearCredentials delegate runs, then the
                // games-added flag, the session flag and the stored credentials are cleared. The
                // button is reset last so its look matches the now-empty state.
                case EvmeRen.Views.PlatformAccountAction.LogOut:
                    clearCredentials();
                    AuthViewModel.ClearGamesAdded(platform);
                    SetClearSessionFlag(platform);
                    EvmeRen.Services.Platform.PlatformCredentialStore.Remove(platform);
                    ResetSingleLoginButton(loginButton, loginBorder, platform);
                    UpdateContinueButtonState();
                    break;
                case EvmeRen.Views.PlatformAccountAction.LogOutAndRemoveGames:
                    // The account chosen in the dialog wins. If none was chosen, the credentials
                    // the button was opened with are used.
                    EvmeRen.Services.GameAdding.PlatformCredentials popoverAccount = platformWindow.SelectedAccount ?? credentials;
                    string accountKey = EvmeRen.ViewModels.MultiPlatformAuthViewModel.AccountKey(popoverAccount);
                    // Games are removed before the account is dropped from AuthViewModel.
                    // RemoveGamesForAccount needs the account list as it was, to tell one
                    // account's games from the rest of the platform.
                    RemoveGamesForAccount(platform, popoverAccount);
                    // Removal from the credential store is keyed by account. It happens only when
                    // AuthViewModel actually removed the account and the key is not blank, so a
                    // blank key never reaches the keyed Remove call.
                    if (AuthViewModel.RemoveAccount(platform, accountKey) && !string.IsNullOrWhiteSpace(accountKey))
                    {
                        EvmeRen.Services.Platform.PlatformCredentialStore.Remove(platform, accountKey);
                    }
                    // When the last account is gone, the platform gets the same full logout as the
                    // LogOut case, including the button reset.
                    if (AuthViewModel.GetAccounts(platform).Count == 0)
                    {
                        clearCredentials();
                        AuthViewModel.ClearGamesAdded(platform);
                        SetClearSessionFlag(platform);
                        EvmeRen.Services.Platform.PlatformCredentialStore.Remove(platform);
                        ResetSingleLoginButton(loginButton, loginBorder, platform);
                    }
                    UpdateContinueButtonState();
                    break;
                case EvmeRen.Views.PlatformAccountAction.ImportLibrary:
                    AuthViewModel.ClearGamesAdded(platform);
                    // The platform name is lower-cased before it is passed as the provider key.
                    // The task is started without being awaited, so the dialog handler returns at
                    // once.
                    _ = ImportPlatformLibraryFromCareerAsync(platform.ToLowerInvariant());
                    break;
                case EvmeRen.Views.PlatformAccountAction.AddAnotherAccount:
                    AuthViewModel.ClearGamesAdded(platform);
                    SetClearSessionFlag(platform);
                    // Clears the games-added flag and sets the session flag before linking again.
                    // The second argument is true here, as opposed to a first-time link.
                    _ = LinkPlatformFromCareerAsync(platform.ToLowerInvariant(), true);
                    break;
                case EvmeRen.Views.PlatformAccountAction.Cancel:
                default:
                    break;
            }
        }

        // Removes only the games owned by `account`; with a single (or unknown) account the whole
        // platform's games are removed.
        internal void RemoveGamesForAccount(string platform, EvmeRen.Services.GameAdding.PlatformCredentials account)
        {
            // AuthViewModel may be null here; accounts then stays null and the platform-wide
            // branch below is taken.
            var accounts = AuthViewModel?.GetAccounts(platform);
            // With a null account, no account list, or at most one account, removing one account's
            // games is the same as removing them all. For example, one linked Steam account means
            // every Steam game is removed.
            if (account == null || accounts == null || accounts.Count <= 1)
            {
                RemoveGamesFromPlatform(platform);
                return;
            }
            // wantKey is compared against the key derived from each game. If it cannot be derived
            // (null or empty), the method returns without removing or saving anything.
            string wantKey = CredGroupKey(platform, account);
            if (string.IsNullOrEmpty(wantKey)) return;
            var selector = AccountIdSelector(platform);
            // A game matches when its Platform equals the argument ignoring case and its group key
            // equals wantKey exactly. Example: with two GOG accounts, only the GOG games whose key
            // matches the chosen account's key are selected.
            System.Func<EvmeRen.Models.GameData, bool> mine = g => g != null && string.Equals(g.Platform, platform, System.StringComparison.OrdinalIgnoreCase) && string.Equals(GroupKeyForGame(g, selector), wantKey, System.StringComparison.Ordinal);
            // ToList takes a snapshot first, so the loop removes from ViewModel.Games without
            // enumerating the collection it is changing.
            foreach (EvmeRen.Models.GameData g in ViewModel.Games.Where(g => mine(g)).ToList()) ViewModel.Games.Remove(g);
            // Saving is started but not awaited, so the placeholder update below runs straight
            // away.
            SaveGamesAsync();
            int total = ViewModel.LibraryGameCount;
            // Example: 12 games left gives the translated "SEARCH {0} GAMES..." with 12 in place
            // of {0}. With 0 games the placeholder becomes an empty string.
            ViewModel.SearchPlaceholderText = total > 0 ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEARCH {0} GAMES..."), total) : "";
            UpdateSearchPlaceholders();
        }

        private void RemoveGamesFromPlatform(string platform)
        {
            // Platform match is case-insensitive, so "steam" and "Steam" games both go. The list
            // is materialised before any removal.
            var gamesToRemove = ViewModel.Games.Where(g => string.Equals(g.Platform, platform, System.StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var game in gamesToRemove)
            {
                ViewModel.Games.Remove(game);
            }
            SaveGamesAsync();
            // Force placeholder re-evaluation
            int total = ViewModel.LibraryGameCount;
            // Uses the same placeholder rule as RemoveGamesForAccount: a count above zero gives
            // the formatted text, and zero gives an empty string.
            ViewModel.SearchPlaceholderText = total > 0 ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEARCH {0} GAMES..."), total) : "";
            UpdateSearchPlaceholders();
        }

        /// <summary>
        /// Valdemex and Riot have no session flag here, so for them this call does nothing. Any
        /// other platform name that does not match is ignored too.
        /// </summary>
        private void SetClearSessionFlag(string platform)
        {
            // A plain string switch, so matching is case-sensitive. A lower-cased name such as
            // "steam" sets no flag.
            switch (platform)
            {
                case "Steam": _clearSteamSession = true; break;
                case "Epic": _clearEpicSession = true; break;
                case "GOG": _clearGogSession = true; break;
                case "Xbox": _clearXboxSession = true; break;
                case "Itch": _clearItchSession = true; break;
                case "EA": _clearEaSession = true; break;
                case "Battlenet": _clearBattlenetSession = true; break;
                case "PSN": _clearPsnSession = true; break;
            }
        }

        private void ResetSingleLoginButton(System.Windows.Controls.Button button, System.Windows.Controls.Border border, string platform)
        {
            // The connected-state refresh runs before the button is restyled.
            RefreshAddGamesConnectedState();
            // Always re-enable the button on logout
            button.IsEnabled = true;
            // Enable, opacity and border brushes are applied for every platform before the switch.
            // That includes a name that hits the default case and returns.
            button.Opacity = 1.0;
            border.Background = ChromeFillBrush();
            border.BorderBrush = ChromeEdgeBrush();
            System.Windows.Media.Imaging.BitmapImage logo;
            string label;
            switch (platform)
            {
                // Steam, Epic, GOG and Xbox take their logo from the cached small logos and fall
                // through to build a horizontal icon-plus-label panel below.
                case "Steam": logo = _cachedSteamSmallLogo.Value; label = EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT STEAM"); break;
                case "Epic": logo = _cachedEpicSmallLogo.Value; label = EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT EPIC"); break;
                case "GOG": logo = _cachedGogSmallLogo.Value; label = EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT GOG"); break;
                case "Xbox": logo = _cachedXboxSmallLogo.Value; label = EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT XBOX"); break;
                case "Itch":
                    // The remaining stores are handed to ResetLoginButtonToDefault, which builds
                    // its own grid layout. These calls use the fixed named button and border, not
                    // the button and border arguments.
                    ResetLoginButtonToDefault(LoginToItchButton, LoginToItchButtonBorder, "pack://application:,,,/img/itchbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToItch"));
                    return;
                case "EA":
                    ResetLoginButtonToDefault(LoginToEaButton, LoginToEaButtonBorder, "pack://application:,,,/img/EAgold.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToEa"));
                    return;
                case "Valdemex":
                    ResetLoginButtonToDefault(ScanValdemexButton, ScanValdemexButtonBorder, "pack://application:,,,/img/oldVallaraButton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToValdemex"));
                    return;
                case "Battlenet":
                    ResetLoginButtonToDefault(LoginToBattlenetButton, LoginToBattlenetButtonBorder, "pack://application:,,,/img/BNET.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT BATTLE.NET"));
                    return;
                case "Riot":
                    ResetLoginButtonToDefault(ConnectRiotButton, ConnectRiotButtonBorder, "pack://application:,,,/img/riotbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT RIOT GAMES"));
                    return;
                case "PSN":
                    ResetLoginButtonToDefault(ConnectPsnButton, ConnectPsnButtonBorder, EvmeRen.Helpers.Imaging.PlatformMarkImage.PlayStationMark, EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT PLAYSTATION"));
                    return;
                // An unknown platform keeps the enabled state and brushes set above, but its
                // content and label key are left unchanged.
                default: return;
            }

            var stackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Icon sized by GroupByTitleIconGutter in both directions, with a 6-pixel gap on its
            // right before the label.
            stackPanel.Children.Add(new System.Windows.Controls.Image
            {
                Width = GroupByTitleIconGutter,
                Height = GroupByTitleIconGutter,
                Source = logo,
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                Stretch = System.Windows.Media.Stretch.Uniform
            });
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(NavLongPressMoveTolerance),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            ((System.Windows.Controls.ContentControl)button).Content = stackPanel;
            // The button-specific key is stored when known. Otherwise the already-translated label
            // is stored as a fallback key.
            _loginButtonLabelKeys[button] = DefaultLoginLabelKeyFor(button) ?? label;
        }

        private bool HasExistingLibraryForOnboarding()
        {
            // Any exception while reading the library count is treated as "no existing library",
            // so onboarding continues as if the library were empty.
            try
            {
                return ViewModel != null && ViewModel.LibraryGameCount > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Two modes. With games already in the library, the Continue button is hidden and
        /// disabled. Otherwise it is shown with AuthViewModel's text.
        /// </summary>
        private void UpdateContinueButtonState()
        {
            if (ContinueToAppButtonBorder == null || AuthViewModel == null) return;
            if (HasExistingLibraryForOnboarding())
            {
                ViewModel.IsContinueButtonVisible = false;
                ContinueToAppButtonBorder.Visibility = Visibility.Collapsed;
                SetContinueButtonEnabled(false);
            }
            else
            {
                ViewModel.IsContinueButtonVisible = AuthViewModel.CanContinue;
                ContinueToAppButtonBorder.Visibility = Visibility.Visible;
                ContinueToAppButtonText.Text = AuthViewModel.ContinueButtonText;
                // Enabled only when both conditions hold. CanContinue alone is not enough until
                // ShowContinueButton has set _continueArmedByUserConnect.
                SetContinueButtonEnabled(_continueArmedByUserConnect && AuthViewModel.CanContinue);
            }
        }

        private void ContinueToAppButton_Loaded(object sender, RoutedEventArgs e)
        {
            ContinueToAppButtonBorder.BorderBrush = ChromeEdgeBrush();
            // Runs the state rule once when the button first loads, so its initial look matches
            // the current library and connections.
            UpdateContinueButtonState();
        }

        private void SetContinueButtonEnabled(bool enabled)
        {
            // Either element may not exist yet. The call is then ignored entirely, so the button
            // can never end up half updated.
            if (ContinueToAppButton == null || ContinueToAppButtonBorder == null) return;
            ContinueToAppButton.IsEnabled = enabled;
            // Disabled state is shown at HeroReelDimOpacity instead of full opacity, with an arrow
            // cursor and an explaining tooltip. Enabling clears the tooltip by setting it to null.
            ContinueToAppButtonBorder.Opacity = enabled ? 1.0 : HeroReelDimOpacity;
            var cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            ContinueToAppButtonBorder.Cursor = cursor;
            ContinueToAppButton.Cursor = cursor;
            ContinueToAppButtonBorder.ToolTip = enabled
                ? null
                : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Connect at least one store first, then this button will add your games.");
        }

        /// <summary>
        /// Shows the "Continue" button during onboarding. When a library already exists, the button is
        /// hidden instead and the newly connected platform's library is imported; returns true in that case.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ShowContinueButton(string providerKey)
        {
            // Returns false without doing anything when the UI element or AuthViewModel is
            // missing. Callers cannot tell this case from the normal onboarding path.
            if (ContinueToAppButtonBorder == null || AuthViewModel == null) return false;
            if (HasExistingLibraryForOnboarding())
            {
                ViewModel.IsContinueButtonVisible = false;
                ContinueToAppButtonBorder.Visibility = Visibility.Collapsed;
                SetContinueButtonEnabled(false);
                // A blank providerKey skips the import but still returns true, because the button
                // was hidden.
                if (!string.IsNullOrWhiteSpace(providerKey))
                    await ImportPlatformLibraryFromCareerAsync(providerKey);
                return true;
            }
            // Arming happens here and is cleared again only by ResetAllLoginButtons. After this,
            // UpdateContinueButtonState lets CanContinue decide the enabled state.
            _continueArmedByUserConnect = true;
            ViewModel.IsContinueButtonVisible = AuthViewModel.CanContinue;
            ContinueToAppButtonBorder.Visibility = Visibility.Visible;
            ContinueToAppButtonText.Text = AuthViewModel.ContinueButtonText;
            // Unlike UpdateContinueButtonState, this does not check the armed flag, which was just
            // set to true above.
            SetContinueButtonEnabled(AuthViewModel.CanContinue);
            return false;
        }

        /// <summary>
        /// Marks a login button as authenticated with green checkmark but keeps it clickable.
        /// </summary>
        private void MarkLoginButtonAsAuthenticated(System.Windows.Controls.Button button, System.Windows.Controls.Border border, string connectedText, string rawTextKey = null)
        {
            // IsEnabled is not touched here, which is what keeps the button clickable. The
            // ForResume variant disables it afterwards.
            button.Opacity = 1.0;
            border.BorderBrush = ChromeEdgeBrush();
            border.Background = ChromeFillBrush();

            var stackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // A separate bold check-mark TextBlock, sized by RatingStarStripCellWidth, sits to the
            // left of the label text.
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "✓ ",
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(RatingStarStripCellWidth),
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            stackPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = connectedText,
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(NavLongPressMoveTolerance),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            });

            button.Content = stackPanel;
            // Called after the new content is set, so the connected-state refresh sees the button
            // in its authenticated form.
            RefreshAddGamesConnectedState();
            // Keep the raw key (not the translated text) so the button can be retranslated on culture change.
            _loginButtonLabelKeys[button] = rawTextKey ?? AuthenticatedLoginLabelKeyFor(button) ?? connectedText;
        }

        /// <summary>Renders the green "connected" badge and also disables the button.</summary>
        internal void MarkLoginButtonAsAuthenticatedForResume(System.Windows.Controls.Button button, System.Windows.Controls.Border border, string connectedText)
        {
            // Without a rawTextKey, the label key comes from AuthenticatedLoginLabelKeyFor, or
            // from connectedText when the button is not one of the known ten.
            MarkLoginButtonAsAuthenticated(button, border, connectedText);
            button.IsEnabled = false;
        }

        internal void ResetLoginButtonToDefault(System.Windows.Controls.Button button, System.Windows.Controls.Border border, string logoPackUri, string labelText)
        {
            // Wraps the pack URI in a BitmapImage. A malformed URI string makes the System.Uri
            // constructor throw before any styling is applied.
            ResetLoginButtonToDefault(button, border, new System.Windows.Media.Imaging.BitmapImage(new System.Uri(logoPackUri)), labelText);
        }

        internal void ResetLoginButtonToDefault(System.Windows.Controls.Button button, System.Windows.Controls.Border border, System.Windows.Media.ImageSource logo, string labelText)
        {
            button.IsEnabled = true;
            button.Opacity = 1.0;

            // Fixed 182-unit grid: a 40-unit column for the logo and a star column that takes the
            // rest for the label.
            var grid = new System.Windows.Controls.Grid { Width = 182, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(40) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // The logo is 28x28 and left-aligned inside its 40-unit column, which leaves a gap
            // before the text.
            var logoImage = new System.Windows.Controls.Image { Width = 28, Height = 28, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Source = logo };
            System.Windows.Controls.Grid.SetColumn(logoImage, 0);
            grid.Children.Add(logoImage);

            var textBlock = new System.Windows.Controls.TextBlock { Text = labelText, FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(NavLongPressMoveTolerance), FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily("Segoe UI") };
            System.Windows.Controls.Grid.SetColumn(textBlock, 1);
            grid.Children.Add(textBlock);

            button.Content = grid;
            border.BorderBrush = ChromeEdgeBrush();
            border.Background = ChromeFillBrush();
            // Same key rule as ResetSingleLoginButton: the button's default key when known,
            // otherwise the given label text.
            _loginButtonLabelKeys[button] = DefaultLoginLabelKeyFor(button) ?? labelText;
        }

        internal void ResetAllLoginButtons()
        {
            // Restores all ten store buttons to their connect look, each with its own logo and
            // default label.
            ResetLoginButtonToDefault(AddSteamLibrariesButton, AddSteamLibrariesButtonBorder, "pack://application:,,,/img/steam-smallbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT STEAM"));
            ResetLoginButtonToDefault(LoginToGogButton, LoginToGogButtonBorder, "pack://application:,,,/img/goglogo.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT GOG"));
            ResetLoginButtonToDefault(LoginToEpicButton, LoginToEpicButtonBorder, "pack://application:,,,/img/epicgameslogo2.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT EPIC"));
            ResetLoginButtonToDefault(LoginToXboxButton, LoginToXboxButtonBorder, "pack://application:,,,/img/xbox-smallbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT XBOX"));
            ResetLoginButtonToDefault(LoginToItchButton, LoginToItchButtonBorder, "pack://application:,,,/img/itchbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToItch"));
            ResetLoginButtonToDefault(LoginToEaButton, LoginToEaButtonBorder, "pack://application:,,,/img/EAgold.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToEa"));
            ResetLoginButtonToDefault(ScanValdemexButton, ScanValdemexButtonBorder, "pack://application:,,,/img/oldVallaraButton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("MainWindow_LoginToValdemex"));
            ResetLoginButtonToDefault(LoginToBattlenetButton, LoginToBattlenetButtonBorder, "pack://application:,,,/img/BNET.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT BATTLE.NET"));
            ResetLoginButtonToDefault(ConnectRiotButton, ConnectRiotButtonBorder, "pack://application:,,,/img/riotbutton.png", EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT RIOT GAMES"));
            ResetLoginButtonToDefault(ConnectPsnButton, ConnectPsnButtonBorder, EvmeRen.Helpers.Imaging.PlatformMarkImage.PlayStationMark, EvmeRen.Helpers.Localization.LocalizationManager.Tr("CONNECT PLAYSTATION"));
            // Reset flags
            AuthViewModel.IsSteamAuthenticated = false;
            // Clears the authenticated flag, the games-added flag and the credentials for all ten
            // platforms on AuthViewModel.
            AuthViewModel.IsEpicAuthenticated = false;
            AuthViewModel.IsGogAuthenticated = false;
            AuthViewModel.IsXboxAuthenticated = false;
            AuthViewModel.IsItchAuthenticated = false;
            AuthViewModel.IsEaAuthenticated = false;
            AuthViewModel.IsValdemexAuthenticated = false;
            AuthViewModel.IsBattlenetAuthenticated = false;
            AuthViewModel.IsRiotAuthenticated = false;
            AuthViewModel.IsPsnAuthenticated = false;
            AuthViewModel.SteamGamesAdded = false;
            AuthViewModel.EpicGamesAdded = false;
            AuthViewModel.GogGamesAdded = false;
            AuthViewModel.XboxGamesAdded = false;
            AuthViewModel.ItchGamesAdded = false;
            AuthViewModel.EaGamesAdded = false;
            AuthViewModel.ValdemexGamesAdded = false;
            AuthViewModel.BattlenetGamesAdded = false;
            AuthViewModel.RiotGamesAdded = false;
            AuthViewModel.PsnGamesAdded = false;
            AuthViewModel.SteamCredentials = null;
            AuthViewModel.EpicCredentials = null;
            AuthViewModel.GogCredentials = null;
            AuthViewModel.XboxCredentials = null;
            AuthViewModel.ItchCredentials = null;
            AuthViewModel.EaCredentials = null;
            AuthViewModel.ValdemexCredentials = null;
            AuthViewModel.BattlenetCredentials = null;
            AuthViewModel.RiotCredentials = null;
            AuthViewModel.PsnCredentials = null;
            // Only these eight ViewModel login-enabled flags are set here.
            ViewModel.IsSteamLoginEnabled = true;
            ViewModel.IsGogLoginEnabled = true;
            ViewModel.IsEpicLoginEnabled = true;
            ViewModel.IsXboxLoginEnabled = true;
            ViewModel.IsItchLoginEnabled = true;
            ViewModel.IsEaLoginEnabled = true;
            ViewModel.IsValdemexLoginEnabled = true;
            ViewModel.IsBattleNetLoginEnabled = true;
            ViewModel.IsContinueButtonVisible = false;
            // Disarms Continue, so UpdateContinueButtonState keeps it disabled until
            // ShowContinueButton arms it again.
            _continueArmedByUserConnect = false;

            // ONBOARDING: Reset Continue button
            ContinueToAppButtonBorder.Visibility = Visibility.Visible;
            // The button is made visible here with its text refreshed, but kept disabled.
            ContinueToAppButtonText.Text = AuthViewModel.ContinueButtonText;
            SetContinueButtonEnabled(false);
            // Clears GameAddingInitiated as the last step of the reset.
            GameAddingInitiated = false;
        }

        /// <summary>
        /// Maps a login button, by reference, to the key used for its connected label. Unknown
        /// buttons give null, so callers fall back to other text.
        /// </summary>
        private string AuthenticatedLoginLabelKeyFor(System.Windows.Controls.Button button)
        {
            if (button == AddSteamLibrariesButton) return "STEAM CONNECTED";
            if (button == LoginToGogButton) return "GOG CONNECTED";
            if (button == LoginToEpicButton) return "EPIC CONNECTED";
            if (button == LoginToXboxButton) return "XBOX CONNECTED";
            if (button == LoginToItchButton) return "ITCH CONNECTED";
            if (button == LoginToEaButton) return "EA CONNECTED";
            if (button == ScanValdemexButton) return "Valdemex_Connected";
            if (button == LoginToBattlenetButton) return "BATTLE.NET CONNECTED";
            if (button == ConnectRiotButton) return "RIOT GAMES CONNECTED";
            if (button == ConnectPsnButton) return "PLAYSTATION CONNECTED";
            return null;
        }

        /// <summary>
        /// Maps a login button, by reference, to the key used for its default connect label. It
        /// returns null for any other button, and callers then store the given label text instead.
        /// </summary>
        private string DefaultLoginLabelKeyFor(System.Windows.Controls.Button button)
        {
            if (button == AddSteamLibrariesButton) return "CONNECT STEAM";
            if (button == LoginToGogButton) return "CONNECT GOG";
            if (button == LoginToEpicButton) return "CONNECT EPIC";
            if (button == LoginToXboxButton) return "CONNECT XBOX";
            if (button == LoginToItchButton) return "MainWindow_LoginToItch";
            if (button == LoginToEaButton) return "MainWindow_LoginToEa";
            if (button == ScanValdemexButton) return "MainWindow_LoginToValdemex";
            if (button == LoginToBattlenetButton) return "CONNECT BATTLE.NET";
            if (button == ConnectRiotButton) return "CONNECT RIOT GAMES";
            if (button == ConnectPsnButton) return "CONNECT PLAYSTATION";
            return null;
        }
    }
}
