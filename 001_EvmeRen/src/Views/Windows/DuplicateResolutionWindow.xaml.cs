/*
 * Shows two games detected as duplicates side by side and records which one the user keeps, either
 * for this pair only or as a bulk rule for later pairs. The constructor fills both columns from
 * the two DuplicateGameOption values, picks a platform logo for each and starts two background
 * cover downloads that fill the images when they finish. Each button handler sets the public
 * result properties and then closes the window, so a caller reads Result, Game1Selected,
 * Game2Selected, BulkAction and AutoConfirmMode after the window closes. OK_Click also pushes the
 * chosen game's data into the main window's detail panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Windows
{
    public partial class DuplicateResolutionWindow : Window
    {
        /// <summary>
        /// Stays false unless one of the four confirm buttons ran, so closing the window any other
        /// way reads as a cancel.
        /// </summary>
        public bool Result { get; private set; } = false;
        /// <summary>
        /// Set only by the button handlers; OK_Click guarantees that at least one of the two flags
        /// is true.
        /// </summary>
        public bool Game1Selected { get; private set; } = false;
        public bool Game2Selected { get; private set; } = false;
        /// <summary>
        /// Remains None after a plain OK and names the bulk rule after a Keep-All button.
        /// </summary>
        public DuplicateBulkAction BulkAction { get; private set; } = DuplicateBulkAction.None;
        // True when one of the 3 bulk-resolution buttons was clicked.
        public bool AutoConfirmMode { get; private set; } = false;

        /// <summary>
        /// Stored so OK_Click can reach the games' GameData after the dialog has been filled in.
        /// </summary>
        public DuplicateGameOption Game1Option { get; private set; }
        public DuplicateGameOption Game2Option { get; private set; }

        // The integration name shown as the platform-pill label for a game option.
        // Falls back to the platform's display name when no pill label is available.
        private static string PlatformLabelFor(DuplicateGameOption option)
        {
            // A null option yields an empty label, which the constructor then shows as the
            // translated "UNKNOWN".
            if (option == null) return string.Empty;
            string pill = option.GameData?.PlatformPillLabel ?? string.Empty;
            if (!string.IsNullOrEmpty(pill)) return pill;
            // Reached when GameData is null or its pill label is empty.
            return EvmeRen.Helpers.PlatformDisplayNameConverter.ToDisplayName(option.Platform);
        }

        private readonly HttpClient _httpClient = new HttpClient();

        public DuplicateResolutionWindow(DuplicateGameOption game1, DuplicateGameOption game2)
        {
            InitializeComponent();
            
            Game1Option = game1;
            Game2Option = game2;
            
            HeaderText.Text = LocalizationManager.Tr("DUPLICATE GAME DETECTED");
            // The header shows the first game's name in upper case, because both entries are
            // duplicates of the same title.
            HeaderGameName.Text = game1.Name?.ToUpper() ?? LocalizationManager.Tr("UNKNOWN");

            // The platform pill label drives the display ("PLATFORM: X") and the Keep-All labels.
            string p1Label = PlatformLabelFor(game1);
            string p2Label = PlatformLabelFor(game2);

            // Game 1 column
            Game1CheckBox.Content = game1.Name;
            Game1AppId.Text = string.Format(LocalizationManager.Tr("APPID: {0}"), game1.AppId);
            Game1Info.Text = game1.Info;
            // An empty label, as from a null option, is replaced by the translated "UNKNOWN"
            // instead of being left blank after the prefix.
            Game1Platform.Text = string.Format(LocalizationManager.Tr("PLATFORM: {0}"), p1Label.Length > 0 ? p1Label.ToUpper() : LocalizationManager.Tr("UNKNOWN"));

            // Game 2 column
            Game2CheckBox.Content = game2.Name;
            Game2AppId.Text = string.Format(LocalizationManager.Tr("APPID: {0}"), game2.AppId);
            Game2Info.Text = game2.Info;
            Game2Platform.Text = string.Format(LocalizationManager.Tr("PLATFORM: {0}"), p2Label.Length > 0 ? p2Label.ToUpper() : LocalizationManager.Tr("UNKNOWN"));

            // Set platform logos
            SetPlatformLogo(Game1PlatformLogo, game1.Platform);
            SetPlatformLogo(Game2PlatformLogo, game2.Platform);

            // Both downloads start without being awaited, so the window opens at once and each
            // cover appears when its download finishes; any failure is swallowed inside the fetch.
            FetchGame1ImageAsync(game1.AppId);
            FetchGame2ImageAsync(game2.AppId);

            // The first game starts checked, so pressing OK without changing anything keeps the
            // first game only.
            Game1CheckBox.IsChecked = true;
            Game2CheckBox.IsChecked = false;

            // Smart Keep-All button labels: when both duplicates are on the SAME platform the
            // labels read "KEEP ALL EXISTING / KEEP ALL NEW". When they're on different platforms
            // the platform name disambiguates the choice: "KEEP ALL {PLATFORM}".
            bool samePlatform = string.Equals(game1.Platform?.ToUpper() ?? "EXISTING", game2.Platform?.ToUpper() ?? "NEW", System.StringComparison.OrdinalIgnoreCase);
            // Casting the method group to a delegate lets the label lines below call it by a short
            // name.
            var tr = (System.Func<string, string>)LocalizationManager.Tr;
            string p1Upper = p1Label.Length > 0 ? p1Label.ToUpper() : tr("EXISTING");
            string p2Upper = p2Label.Length > 0 ? p2Label.ToUpper() : tr("NEW");
            // With different platforms, for example "Steam" and "GOG", this reads "KEEP ALL STEAM
            // →", and the second button reads "KEEP ALL GOG →".
            KeepAllPlatform1Button.Content = samePlatform ? tr("KEEP ALL EXISTING →") : string.Format(tr("KEEP ALL {0} →"), p1Upper);
            KeepAllPlatform2Button.Content = samePlatform ? tr("KEEP ALL NEW →")      : string.Format(tr("KEEP ALL {0} →"), p2Upper);

            // Set owner to main window if it exists
            if (Application.Current.MainWindow != null && Application.Current.MainWindow != this)
            {
                // The guard keeps the window from becoming its own owner; an owned window stays in
                // front of its owner and is minimised along with it.
                Owner = Application.Current.MainWindow;
            }
        }

        private void SetPlatformLogo(Image imageControl, string platform)
        {
            // Matching on the upper-cased name makes the lookup case-insensitive; null or unknown
            // platforms map to null and the control keeps whatever image it already had.
            string? logoUri = platform?.ToUpperInvariant() switch
            {
                "STEAM" => "pack://application:,,,/img/steam_square.png",
                "GOG" => "pack://application:,,,/img/goglogoSTATSCOLUMN.png",
                "EPIC" => "pack://application:,,,/img/epiclogoSTATSCOLUMN.png",
                "EVMEREN" => "pack://application:,,,/img/ssbuttonlogo_blended.png",
                _ => null
            };

            if (!string.IsNullOrEmpty(logoUri))
            {
                try
                {
                    var img = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(logoUri);
                    // A null bitmap leaves the existing source in place rather than clearing it.
                    if (img != null) imageControl.Source = img;
                }
                catch (Exception)
                {
                    // Silently fail if image not found
                }
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Game1Selected = Game1CheckBox.IsChecked ?? false;
            Game2Selected = Game2CheckBox.IsChecked ?? false;

            // When both boxes are unchecked the first game is kept, so an OK never discards both
            // copies.
            if (!Game1Selected && !Game2Selected)
            {
                Game1Selected = true;
            }

            Result = true;

            // Populate the right panel with whichever game the user selected
            var mainWin = Application.Current.MainWindow as MainWindow;
            if (mainWin != null)
            {
                // When both games are checked, the second game's data is shown in the panel,
                // because this branch is tested first.
                if (Game2Selected && Game2Option!.GameData != null)
                {
                    mainWin.PopulateDetailPanel(Game2Option.GameData);
                }
                else if (Game1Selected && Game1Option!.GameData != null)
                {
                    mainWin.PopulateDetailPanel(Game1Option.GameData);
                }
            }

            // Close runs after the properties are set, so the caller reads final values once the
            // dialog returns.
            Close();
        }

        private void KeepAllPlatform1_Click(object sender, RoutedEventArgs e)
        {
            // Each Keep-All handler sets the selection flags to match its rule, so a caller that
            // reads only the flags still sees the right choice for this pair.
            Game1Selected = true;
            Game2Selected = false;
            Result = true;
            BulkAction = DuplicateBulkAction.KeepAllPlatform1;
            // Tells the caller to apply BulkAction to the remaining duplicates without opening
            // this window again.
            AutoConfirmMode = true;
            Close();
        }

        private void KeepAllPlatform2_Click(object sender, RoutedEventArgs e)
        {
            Game1Selected = false;
            Game2Selected = true;
            Result = true;
            BulkAction = DuplicateBulkAction.KeepAllPlatform2;
            AutoConfirmMode = true;
            Close();
        }

        private void KeepAllVersions_Click(object sender, RoutedEventArgs e)
        {
            Game1Selected = true;
            Game2Selected = true;
            Result = true;
            BulkAction = DuplicateBulkAction.KeepAllVersions;
            AutoConfirmMode = true;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In WPF, DragMove throws when the left button is not down, so the check guards
            // against that.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Finds the game's record by its app id through the SteamGridDB API, asks for its 600x900
        /// grids and downloads the first grid's image. Each step needs a success status and the
        /// expected JSON fields; if any of them is missing, the method ends quietly and leaves the
        /// cover empty.
        /// </summary>
        private async Task FetchGame1ImageAsync(string appId)
        {
            try
            {
                string sgdbApiUrl = $"https://www.steamgriddb.com/api/v2/games/steam/{appId}";
                var sgdbResponse = await _httpClient.GetAsync(sgdbApiUrl);

                if (sgdbResponse.IsSuccessStatusCode)
                {
                    string sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                    var sgdbData = JsonDocument.Parse(sgdbJson);
                    var rootElement = sgdbData.RootElement;

                    // The lookup counts only when the body has a true "success" flag; without it,
                    // the id under "data" is not read.
                    if (rootElement.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                    {
                        if (rootElement.TryGetProperty("data", out var dataElement) && 
                            dataElement.TryGetProperty("id", out var idElement))
                        {
                            int sgdbId = idElement.GetInt32();
                            string coverUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbId}?dimensions=600x900";
                            
                            var coverResponse = await _httpClient.GetAsync(coverUrl);
                            if (coverResponse.IsSuccessStatusCode)
                            {
                                string coverJson = await coverResponse.Content.ReadAsStringAsync();
                                var coverData = JsonDocument.Parse(coverJson);
                                var coverRootElement = coverData.RootElement;

                                if (coverRootElement.TryGetProperty("data", out var coverDataElement) && 
                                    coverDataElement.GetArrayLength() > 0)
                                {
                                    // Only the first grid returned is used, and an empty array
                                    // ends the chain.
                                    var firstItem = coverDataElement[0];
                                    if (firstItem.TryGetProperty("url", out var urlElement))
                                    {
                                        string imageUrl = urlElement.GetString()!;
                                        
                                        var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                        var bitmapImage = EvmeRen.Helpers.Imaging.GatedBitmap.FromBytes(imageBytes);
                                        // A null result from the gated decoder leaves the cover as
                                        // it is.
                                        if (bitmapImage == null) return;
                                        // Dispatcher.Invoke runs the assignment on the window's UI
                                        // thread, which owns the image controls.
                                        Dispatcher.Invoke(() =>
                                        {
                                            Game1Cover.Source = bitmapImage;
                                                            // The first game's cover also fills the header
                                                            // image; the second game's cover fills only its own
                                                            // column.
                                                            HeaderCoverImage.Source = bitmapImage;
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if image not found
            }
        }

        /// <summary>
        /// Follows the same lookup, grid and download chain as FetchGame1ImageAsync but fills only
        /// the second column's cover.
        /// </summary>
        private async Task FetchGame2ImageAsync(string appId)
        {
            try
            {
                string sgdbApiUrl = $"https://www.steamgriddb.com/api/v2/games/steam/{appId}";
                var sgdbResponse = await _httpClient.GetAsync(sgdbApiUrl);

                if (sgdbResponse.IsSuccessStatusCode)
                {
                    string sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                    var sgdbData = JsonDocument.Parse(sgdbJson);
                    var rootElement = sgdbData.RootElement;

                    if (rootElement.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                    {
                        if (rootElement.TryGetProperty("data", out var dataElement) && 
                            dataElement.TryGetProperty("id", out var idElement))
                        {
                            int sgdbId = idElement.GetInt32();
                            string coverUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbId}?dimensions=600x900";
                            
                            var coverResponse = await _httpClient.GetAsync(coverUrl);
                            if (coverResponse.IsSuccessStatusCode)
                            {
                                string coverJson = await coverResponse.Content.ReadAsStringAsync();
                                var coverData = JsonDocument.Parse(coverJson);
                                var coverRootElement = coverData.RootElement;

                                if (coverRootElement.TryGetProperty("data", out var coverDataElement) && 
                                    coverDataElement.GetArrayLength() > 0)
                                {
                                    var firstItem = coverDataElement[0];
                                    if (firstItem.TryGetProperty("url", out var urlElement))
                                    {
                                        string imageUrl = urlElement.GetString()!;
                                        
                                        var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                        var bitmapImage = EvmeRen.Helpers.Imaging.GatedBitmap.FromBytes(imageBytes);
                                        
                                        if (bitmapImage == null) return;
                                        
                                        Dispatcher.Invoke(() =>
                                        {
                                            Game2Cover.Source = bitmapImage;
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if image not found
            }
        }
    }
}
