/*
 * Builds and drives the colour-swatch controls plus the Connections and devices sections of the
 * settings window. A swatch click and the custom-colour dialog both follow the same path: apply
 * the colour to the row, save its hex, re-highlight the row, then fire tracking and reporting only
 * when the hex changed. HighlightRow marks the swatch whose Tag equals the active hex, or turns
 * the custom button into an anchor painted with the active colour when none matches. The
 * Connections page loads its toggles under a _connectionsLoading guard, holds a feature-flag
 * subscription while loaded, and fetches Discord link state in the background, caching it so a
 * language change can rebuild the text. The devices block lists the account's devices, marks the
 * one matching this machine's id, and caches the rows and the status kind for retranslation.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        // === Swatch creation ===================================================================

        private Border CreateCustomButton(ColorSwatchRow row)
        {
            // The label is what the button shows until HighlightRow switches it into anchor mode.
            // Its size goes through FontScaleService so it follows the app's text scale.
            var label = new TextBlock
            {
                Text = LocalizationManager.Tr("CUSTOM COLOR"),
                FontSize = Services.Core.FontScaleService.Scaled(8.5),
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(ParseHex("#CFCFCF", Colors.White)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The checkmark starts collapsed. Its stroke is computed against black here, and
            // HighlightRow recomputes it from the active colour whenever it shows it.
            var check = MakeCheckmark(Colors.Black);

            // A Grid puts label and checkmark in the same cell so one can be toggled over the
            // other. HighlightRow finds them by type and takes the first of each, so the grid
            // should hold one TextBlock and one Path.
            var inner = new Grid();
            inner.Children.Add(label);
            inner.Children.Add(check);

            // Tag "CUSTOM" is how HighlightRow tells this button from predefined swatches, whose
            // Tag holds their hex string. With any other tag this button would be treated as a
            // swatch and compared against the active hex.
            var btn = new Border
            {
                Width = CustomButtonWidth,
                Height = SwatchSize,
                CornerRadius = new System.Windows.CornerRadius(8),
                Margin = new System.Windows.Thickness(SwatchMargin),
                Background = new SolidColorBrush(ParseHex("#1C1C1C", Colors.Black)),
                BorderBrush = new SolidColorBrush(ParseHex("#2E2E2E", Colors.Gray)),
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = Cursors.Hand,
                Tag = "CUSTOM",
                Child = inner
            };

            // The row is captured so the dialog result is applied to the row that owns this
            // button.
            btn.MouseLeftButtonUp += (_, __) => OnCustomColorClicked(row);
            return btn;
        }

        /// <summary>
        /// Returns a checkmark that starts collapsed and ignores hit testing, so clicks fall
        /// through to the Border that hosts it.
        /// </summary>
        private static System.Windows.Shapes.Path MakeCheckmark(Color swatchColor)
        {
            // Stretch.Uniform scales the small path geometry into the 18 by 18 box while keeping
            // its proportions.
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 3 8 L 7 12 L 13 4"),
                Stretch = Stretch.Uniform,
                Width = 18,
                Height = 18,
                Stroke = new SolidColorBrush(ContrastInk(swatchColor)),
                StrokeThickness = 2.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Picks a readable ink for colour c from weighted luma (0.299 R + 0.587 G + 0.114 B),
        /// scaled to 0..1. White gives 1.0, above 0.6, so the ink is near-black. Pure red (255,0,0)
        /// gives 0.299, and mid grey 128 gives about 0.50, so both get white ink.
        /// </summary>
        private static Color ContrastInk(Color c)
        {
            double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            return lum > 0.6 ? Color.FromRgb(16, 16, 16) : Colors.White;
        }

        // === Swatch click handlers =============================================================

        private void OnSwatchPicked(ColorSwatchRow row, string hex)
        {
            // Read before anything is applied, so the tracking and reporting calls can compare the
            // old hex with the new one.
            string previousHex = CurrentHexFor(row);
            var color = ParseHex(hex, Colors.Black);
            // Failures while applying or saving are swallowed so that highlighting and reporting
            // still run. The highlight then shows the picked hex even if saving it failed.
            try
            {
                row.Apply(color);
                ThemeColorPreferences.Set(row.SettingKey, hex);
            }
            catch { }
            // The row is highlighted from the hex string, so the swatch whose Tag equals this
            // string gets the mark.
            HighlightRow(row, hex);
            // Both calls below skip their work when previousHex equals hex, for example when the
            // already active swatch is clicked again.
            TrackColorChangeIfNeeded(previousHex, hex);
            ReportColorSettingChanged(row, previousHex, hex);
        }

        /// <summary>
        /// Everything runs inside one try. A cancelled dialog returns before any state changes, and
        /// a failure at any step leaves the remaining steps undone without surfacing an error.
        /// </summary>
        private void OnCustomColorClicked(ColorSwatchRow row)
        {
            try
            {
                string currentHex = CurrentHexFor(row);
                // The dialog opens on the row's current colour. If that hex cannot be parsed, it
                // opens on white.
                Color seed = ParseHex(currentHex, Colors.White);
                var picker = new CustomColorDialog(seed) { Owner = this };
                // ShowDialog blocks until the picker closes, and Owner keeps it centred on and
                // modal to this window.
                picker.ShowDialog();
                if (!picker.Confirmed) return;

                Color updated = picker.SelectedColor;
                // Formats the picked colour as #RRGGBB and drops alpha. For example, R=255, G=128,
                // B=0 gives "#FF8000". This uppercase form lets HighlightRow match a predefined
                // swatch whose tag has the same digits.
                string updatedHex = $"#{updated.R:X2}{updated.G:X2}{updated.B:X2}";

                // Same order as OnSwatchPicked (apply, save, highlight, track, report), but
                // without its inner try, so a failing Apply skips saving and highlighting here.
                row.Apply(updated);
                ThemeColorPreferences.Set(row.SettingKey, updatedHex);
                HighlightRow(row, updatedHex);
                TrackColorChangeIfNeeded(currentHex, updatedHex);
                ReportColorSettingChanged(row, currentHex, updatedHex);
            }
            catch { }
        }

        /// <summary>Reports a career counter for the row's setting key, but only when the stored
        /// hex actually changed. Best-effort: failures are swallowed.</summary>
        private static void ReportColorSettingChanged(ColorSwatchRow row, string previousHex, string newHex)
        {
            try
            {
                // A row without a setting key has no name to report under, so nothing is sent.
                if (row == null || string.IsNullOrWhiteSpace(row.SettingKey)) return;
                // The comparison ignores case, so "#ff8000" and "#FF8000" count as unchanged and
                // produce no report.
                if (string.Equals(previousHex, newHex, StringComparison.OrdinalIgnoreCase)) return;
                // The reported name is the setting key with a fixed prefix, so each colour row
                // gets its own counter.
                Services.Career.SettingsChangeReporter.Report("ThemeColor_" + row.SettingKey);
            }
            catch { }
        }

        /// <summary>Fires the "color changed" activity track when the stored hex actually changed.
        /// Fire-and-forget: it is best-effort reporting and must never fail or slow the colour
        /// picker. Skips when the user picks the colour the row already had.</summary>
        private static void TrackColorChangeIfNeeded(string previousHex, string newHex)
        {
            // Checked before any service lookup, so re-picking the same colour costs nothing.
            if (string.Equals(previousHex, newHex, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // If App.Services or the tracker is absent, nothing is tracked.
                var tracker = App.Services?.GetService<Services.Career.ActivityTracker>();
                // Task.Run returns at once and the task is discarded. The surrounding catch only
                // covers the lookup and the scheduling, not the work done inside the task.
                if (tracker != null) _ = Task.Run(async () =>
                {
                    await tracker.TrackActionAsync(Services.Career.UserActionTypes.ColorSettingUpdated);
                    // Runs only after TrackActionAsync has completed, and passes the enum member's
                    // name as a string.
                    TryNotifyEvent(tracker, Services.Career.IntScore.CustomizeColor.ToString());
                });
            }
            catch { }
        }

        /// <summary>
        /// Works in two passes over the row's host. The first marks predefined swatches by Tag. The
        /// second restyles the custom button based on whether any swatch matched.
        /// </summary>
        private void HighlightRow(ColorSwatchRow row, string activeHex)
        {
            // A row that has no host panel has nothing to highlight.
            if (row.Host is null) return;

            var activeColor = ParseHex(activeHex, Colors.Black);
            bool anyPredefinedMatch = false;

            // Pass 1 looks only at Border children, since the swatches and the custom button are
            // Borders.
            foreach (var child in row.Host.Children)
            {
                var border = child as Border;
                if (border is null) continue;

                var tag = border.Tag as string;
                if (tag == "CUSTOM") continue; // updated in pass 2

                // Swatch tags are compared with the hex as strings, ignoring case. "#ff8000"
                // matches a swatch tagged "#FF8000", but "#F80" does not match "#FF8800" even
                // though both parse to the same colour.
                bool match = string.Equals(tag, activeHex, StringComparison.OrdinalIgnoreCase);
                if (match) anyPredefinedMatch = true;

                // A matching swatch gets the highlight border. Every other swatch is reset to
                // transparent, which clears the previous highlight.
                border.BorderBrush = match
                    ? new SolidColorBrush(ParseHex("#00C853", Colors.LimeGreen))
                    : Brushes.Transparent;

                // Only swatches whose direct child is a Path have a checkmark to toggle. Other
                // children are left alone.
                if (border.Child is System.Windows.Shapes.Path cm)
                    cm.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            }

            // Pass 2 restyles the custom button, taking the first Border tagged "CUSTOM".
            var customBtn = row.Host.Children
                .OfType<Border>()
                .FirstOrDefault(b => (b.Tag as string) == "CUSTOM");
            // Stops if there is no custom button or its child is not the Grid built by
            // CreateCustomButton.
            if (customBtn?.Child is not Grid grid) return;

            var label = grid.Children.OfType<TextBlock>().FirstOrDefault();
            var check = grid.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();

            // Anchor mode applies when no predefined swatch matched, meaning the active colour
            // came from the dialog or is not in the palette. For example, "#123456" with no such
            // tag paints the custom button in that colour and shows its check.
            bool anchorMode = !anyPredefinedMatch;

            if (anchorMode)
            {
                // The button itself becomes the swatch, so it takes the active colour and the same
                // highlight border as a matched swatch.
                customBtn.Background = new SolidColorBrush(activeColor);
                customBtn.BorderBrush = new SolidColorBrush(ParseHex("#00C853", Colors.LimeGreen));
                // The label is hidden so it doesn't clash with the coloured fill. The check is
                // shown instead.
                if (label is not null) label.Visibility = Visibility.Collapsed;
                if (check is not null)
                {
                    // The ink is recomputed from the active colour so the check stays readable. A
                    // light fill gets a dark check.
                    check.Stroke = new SolidColorBrush(ContrastInk(activeColor));
                    check.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Restores the same default look CreateCustomButton gives the button.
                customBtn.Background = new SolidColorBrush(ParseHex("#1C1C1C", Colors.Black));
                customBtn.BorderBrush = new SolidColorBrush(ParseHex("#2E2E2E", Colors.Gray));
                if (label is not null) label.Visibility = Visibility.Visible;
                if (check is not null) check.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Accepts any string ColorConverter understands, including names and #AARRGGBB forms. Any
        /// conversion exception gives the fallback, so callers never see a parse failure.
        /// </summary>
        private static Color ParseHex(string hex, Color fallback)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return fallback; }
        }

        /// <summary>
        /// Switches the settings pane to Connections: it highlights the nav button, hides every
        /// content panel, then shows this one.
        /// </summary>
        private void Connections_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HighlightButton(ConnectionsButton);
            HideAllContentPanels();
            ConnectionsContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs each time the Connections page is loaded. The refresh is fired after the
        /// synchronous setup so the page shows without waiting for the network.
        /// </summary>
        private void ConnectionsContent_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            EnsureConnectionsLanguageHook();
            // While this flag is set, the toggle Changed handlers return early, so setting
            // IsChecked below does not write straight back to DiscordPreferences.
            _connectionsLoading = true;
            try
            {
                RichPresenceToggle.IsChecked = DiscordPreferences.RichPresenceEnabled;
                BroadcastToggle.IsChecked = DiscordPreferences.BroadcastCompletionsEnabled;
                // Gating runs after the values are loaded, so a toggle can show its saved state
                // while being disabled.
                ApplyFlagGating();
                // Subscribes only once while loaded. Unloaded removes the handler and clears the
                // flag, so a reload subscribes again.
                if (!_connectionsSubscribed)
                {
                    if (App.FeatureGate != null) App.FeatureGate.FeaturesChanged += OnConnectionsFeaturesChanged;
                    // The flag is set even when FeatureGate is null, and Unloaded checks
                    // FeatureGate again before unsubscribing.
                    _connectionsSubscribed = true;
                }

                // PriceCharting token: show the saved token (or empty if none) so
                // the user can see what's stored and edit it without re-entering.
                if (PriceChartingTokenBox != null)
                    PriceChartingTokenBox.Text = Services.Core.ThemeSettings.GetPriceChartingToken();
            }
            finally
            {
                // Cleared in finally so the toggles never stay muted if loading throws.
                _connectionsLoading = false;
            }

            // The discarded task does its own error handling and returns quietly on failure.
            _ = RefreshDiscordConnectionStateAsync();
        }

        /// <summary>
        /// Saves the trimmed token. A missing text box saves an empty token.
        /// </summary>
        private void PriceChartingSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Services.Core.ThemeSettings.SetPriceChartingToken(PriceChartingTokenBox?.Text?.Trim() ?? string.Empty);
            DarkMessageBox.Show(
                Helpers.Localization.LocalizationManager.Tr("PriceCharting token saved. You can now fetch retro prices from the mark-complete dialog."),
                Helpers.Localization.LocalizationManager.Tr("TOKEN SAVED"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                owner: this);
        }

        private void PriceChartingClear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clears the stored token and the visible box together so they stay in step.
            Services.Core.ThemeSettings.SetPriceChartingToken(string.Empty);
            if (PriceChartingTokenBox != null) PriceChartingTokenBox.Text = string.Empty;
            DarkMessageBox.Show(
                Helpers.Localization.LocalizationManager.Tr("PriceCharting token cleared."),
                Helpers.Localization.LocalizationManager.Tr("TOKEN CLEARED"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                owner: this);
        }

        /// <summary>
        /// Removes the feature-flag handler so the gate does not keep calling into a page that is
        /// no longer shown.
        /// </summary>
        private void ConnectionsContent_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_connectionsSubscribed)
            {
                if (App.FeatureGate != null) App.FeatureGate.FeaturesChanged -= OnConnectionsFeaturesChanged;
                _connectionsSubscribed = false;
            }
        }

        private void ApplyFlagGating()
        {
            // A null gate or null state counts as everything enabled, so the page works when no
            // flags are present.
            var state = App.FeatureGate?.State;
            bool discordOn = state == null || state.IsDiscordEnabled;
            // This only collapses the page. It never makes it visible again when Discord is
            // switched back on.
            if (!discordOn)
                ConnectionsContent.Visibility = Visibility.Collapsed;

            // Each toggle is enabled from its own flag, independent of the page-level Discord
            // flag.
            RichPresenceToggle.IsEnabled = state == null || state.IsDiscordRichPresenceEnabled;
            BroadcastToggle.IsEnabled = state == null || state.IsDiscordBroadcastEnabled;
        }

        private void OnConnectionsFeaturesChanged()
        {
            // Marshals onto the window's dispatcher before touching any control.
            Dispatcher.InvokeAsync(() =>
            {
                // Read before ApplyFlagGating runs. Missing state counts as on, which skips the
                // fallback below.
                bool wasDiscordOn = App.FeatureGate?.State?.IsDiscordEnabled ?? true;
                ApplyFlagGating();
                // With Discord switched off the Connections page is collapsed; fall back to
                // General rather than leaving an empty pane.
                if (!wasDiscordOn && ConnectionsContent.Visibility != Visibility.Visible)
                {
                    // Falls back to the General page, using the same steps as a nav click.
                    HighlightButton(GeneralButton);
                    HideAllContentPanels();
                    GeneralContent.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Fetches the account's platform links and shows the active Discord link, if there is one.
        /// Any lookup failure or unsuccessful result returns early and leaves the panels as they
        /// were.
        /// </summary>
        private async Task RefreshDiscordConnectionStateAsync()
        {
            Services.Server.PlatformLinkClient.ListResult? result = null;
            try
            {
                var client = App.Services?.GetService<Services.Server.PlatformLinkClient>();
                // With no client registered, result stays null and nothing changes.
                if (client != null) result = await client.TryListAsync();
            }
            catch { }

            if (result == null || result.Ok == false) return;

            // Takes the first connection whose provider is discord and whose status is active,
            // both compared ignoring case. A linked but inactive Discord entry counts as unlinked.
            var discord = result.Connections.FirstOrDefault(c =>
                string.Equals(c.Provider, "discord", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Status, "active", StringComparison.OrdinalIgnoreCase));

            // Invoke is synchronous, so the cache and panels are updated before this method
            // finishes. The continuation after the await is not guaranteed to run on the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                // Cached so RebuildConnectionsLocalizedText can retranslate without a second
                // request. Known is set to true even when no link was found.
                _lastDiscordConnection = discord;
                _lastDiscordConnectionKnown = true;
                if (discord != null)
                {
                    DiscordLinkedPanel.Visibility = Visibility.Visible;
                    DiscordUnlinkedPanel.Visibility = Visibility.Collapsed;
                    // Shows a translated generic label when Discord returned no username.
                    DiscordHandleText.Text = string.IsNullOrWhiteSpace(discord.ProviderUsername) ? LocalizationManager.Tr("Discord account") : discord.ProviderUsername;
                    // For example, a link made 45 days ago shows "Linked 1mo ago" through
                    // RelativeTime.
                    DiscordLinkedAgoText.Text = string.Format(LocalizationManager.Tr("Linked {0}"), RelativeTime(discord.LinkedUtc));
                    LoadDiscordAvatar(discord.ProviderAvatarUrl);
                }
                else
                {
                    DiscordLinkedPanel.Visibility = Visibility.Collapsed;
                    DiscordUnlinkedPanel.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Registers the language callback only once per window, however often the page is loaded.
        /// </summary>
        private void EnsureConnectionsLanguageHook()
        {
            if (_connectionsLanguageHooked) return;
            _connectionsLanguageHooked = true;
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildConnectionsLocalizedText);
        }
        /// <summary>
        /// Retranslates only while the page is visible and a linked account is cached. In every
        /// other case the texts are left for the next load to set.
        /// </summary>
        private void RebuildConnectionsLocalizedText()
        {
            if (ConnectionsContent == null || ConnectionsContent.Visibility != Visibility.Visible) return;
            if (!_lastDiscordConnectionKnown || _lastDiscordConnection == null) return;
            DiscordHandleText.Text = string.IsNullOrWhiteSpace(_lastDiscordConnection.ProviderUsername) ? LocalizationManager.Tr("Discord account") : _lastDiscordConnection.ProviderUsername;
            DiscordLinkedAgoText.Text = string.Format(LocalizationManager.Tr("Linked {0}"), RelativeTime(_lastDiscordConnection.LinkedUtc));
        }

        // Loads the avatar through the gated image loader. With no URL the image is cleared so a
        // previously linked account's picture doesn't linger, and the letter is shown instead.
        private void LoadDiscordAvatar(string? avatarUrl)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(avatarUrl))
                {
                    // Both the letter and the image are made visible here, and the image source is
                    // handed to GatedImage.
                    DiscordAvatarLetter.Visibility = Visibility.Visible;
                    DiscordAvatarImage.Visibility = Visibility.Visible;
                    GatedImage.SetSource(DiscordAvatarImage, avatarUrl);
                }
                else
                {
                    // Clears the source both through GatedImage and directly on the control, then
                    // hides the image and leaves only the letter.
                    GatedImage.SetSource(DiscordAvatarImage, null);
                    DiscordAvatarImage.Source = null;
                    DiscordAvatarImage.Visibility = Visibility.Collapsed;
                    DiscordAvatarLetter.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Any avatar failure falls back to the letter.
                DiscordAvatarImage.Visibility = Visibility.Collapsed;
                DiscordAvatarLetter.Visibility = Visibility.Visible;
            }
        }

        private void RichPresenceToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignores changes caused by ConnectionsContent_Loaded setting IsChecked.
            if (_connectionsLoading) return;
            // An indeterminate or unchecked state saves false.
            DiscordPreferences.RichPresenceEnabled = RichPresenceToggle.IsChecked == true;
        }

        private void BroadcastToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_connectionsLoading) return;
            DiscordPreferences.BroadcastCompletionsEnabled = BroadcastToggle.IsChecked == true;
        }

        /// <summary>
        /// An async void event handler, so every exception has to be caught here; the catch shows
        /// it as a dialog.
        /// </summary>
        private async void DiscordConnect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Does nothing if the current main window is not a MainWindow.
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw != null)
                {
                    bool ok = await mw.LinkPlatformFromCareerAsync("discord");
                    // Refreshes only when linking reports success, so a cancelled link leaves the
                    // panels unchanged.
                    if (ok) await RefreshDiscordConnectionStateAsync();
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Could not connect Discord: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Connect Discord"), MessageBoxButton.OK, MessageBoxImage.Warning, owner: this);
            }
        }

        private async void DiscordUseDifferentAccount_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw != null)
                {
                    bool ok = await mw.ReconnectDiscordWithFreshSessionAsync();
                    // Same flow as DiscordConnect_Click, but reconnects with a fresh session so a
                    // different Discord account can be chosen.
                    if (ok) await RefreshDiscordConnectionStateAsync();
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Could not switch Discord account: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Connect Discord"), MessageBoxButton.OK, MessageBoxImage.Warning, owner: this);
            }
        }

        private async void DiscordDisconnect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var client = App.Services?.GetService<Services.Server.PlatformLinkClient>();
                // Returns silently, with no dialog, when the link client is not registered.
                if (client == null) return;

                var confirm = DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Are you sure you want to unlink your {0} account? You'll need to sign in again to re-link it."), "Discord"),
                    string.Format(LocalizationManager.Tr("Unlink {0}?"), "Discord"),
                    MessageBoxButton.YesNo, MessageBoxImage.None);
                // Anything other than Yes, including closing the dialog, cancels the unlink.
                if (confirm != MessageBoxResult.Yes) return;

                // Unlink runs first, then the refresh switches the panels to unlinked. The refresh
                // swallows its own failures, so the notification still shows.
                await client.UnlinkAsync("discord");
                await RefreshDiscordConnectionStateAsync();
                (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(LocalizationManager.Tr("Discord disconnected."));
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Could not disconnect Discord: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Disconnect Discord"), MessageBoxButton.OK, MessageBoxImage.Warning, owner: this);
            }
        }

        private void JoinDiscord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string url = "https://discord.gg/example";
            try
            {
                var provider = App.Services?.GetService<IRemoteConfigProvider>();
                // A fixed invite is used unless remote config supplies one under this key. Lookup
                // failures keep the fixed value.
                if (provider != null) url = provider.GetString("discord.invite_url", url);
            }
            catch { }

            try
            {
                // UseShellExecute is needed so the URL opens in the default browser rather than
                // being run as a file.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The click is intentional, so silence here would be dishonest. Surface a dialog
                // and keep the breadcrumb.
                CrashLogger.Breadcrumb("JoinDiscord_Click (suppressed): " + ex.Message);
                // The dialog has its own try so a failure showing it cannot escape the click
                // handler.
                try
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Couldn't open Discord in your browser."),
                        LocalizationManager.Tr("Join Discord"), MessageBoxButton.OK, MessageBoxImage.Warning, owner: this);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a compact, translated age from the largest whole unit. For example, 400 days
        /// gives "1y ago", 45 days "1mo ago", 90 minutes "1h ago", and 30 seconds or a future time
        /// "just now". Years and months use fixed 365- and 30-day lengths.
        /// </summary>
        private static string RelativeTime(DateTime utc)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time before subtracting.
            var span = DateTime.UtcNow - utc.ToUniversalTime();
            if (span.TotalDays >= 365) return string.Format(LocalizationManager.Tr("{0}y ago"), (int)(span.TotalDays / 365));
            if (span.TotalDays >= 30) return string.Format(LocalizationManager.Tr("{0}mo ago"), (int)(span.TotalDays / 30));
            if (span.TotalDays >= 1) return string.Format(LocalizationManager.Tr("{0}d ago"), (int)span.TotalDays);
            if (span.TotalHours >= 1) return string.Format(LocalizationManager.Tr("{0}h ago"), (int)span.TotalHours);
            if (span.TotalMinutes >= 1) return string.Format(LocalizationManager.Tr("{0}m ago"), (int)span.TotalMinutes);
            return LocalizationManager.Tr("just now");
        }

        // === Your devices ======================================================================
        //
        // The loaded rows are cached as (Device, IsThis) pairs so a language change can rebuild the
        // visible text without refetching.

        private void DevicesBlock_Loaded(object sender, System.Windows.RoutedEventArgs e)
        { EnsureDevicesLanguageHook(); _ = LoadDevicesAsync(); }

        private async Task LoadDevicesAsync()
        {
            // Guard against a second concurrent Loaded racing this one and duplicating rows. The
            // finally below is the only place the flag clears.
            if (_devicesLoading) return;
            // The flag is set before the first await, so a second Loaded that arrives during the
            // fetch returns at the check above.
            _devicesLoading = true;
            try
            {
                // Static strings first, so they resolve even on the early exits below.
                if (DevicesHeaderText != null) DevicesHeaderText.Text = LocalizationManager.Tr("Your devices");
                // The device limit is passed in as a format argument rather than written into the
                // translated string.
                if (DevicesExplainerText != null)
                    DevicesExplainerText.Text = string.Format(
                        LocalizationManager.Tr("You can stay signed in on up to {0} devices at once — for example your PC and a handheld. Remove one to free up a slot."),
                        3);
                // Old rows and the cache are cleared first, so every early exit below leaves an
                // empty list with a status line.
                DevicesListPanel?.Children.Clear();
                _devicesCache = null;

                // App.Services is used without a null check here. If that throws, the outer catch
                // reports LoadError.
                var client = App.Services.GetService<Services.Server.DevicesClient>();
                var auth = App.Services.GetService<Services.Server.ServerAuthBridge>();
                // Signed in means the auth bridge holds a non-empty access token.
                bool signedIn = auth != null && !string.IsNullOrEmpty(auth.AccessToken);
                if (client == null || !signedIn)
                {
                    SetDevicesStatus(DevicesStatusKind.SignIn);
                    return;
                }

                SetDevicesStatus(DevicesStatusKind.Loading);
                IReadOnlyList<Services.Server.DevicesClient.Device>? list;
                // A failed request shows LoadError and ends the load.
                try { list = await client.ListAsync(); }
                catch { SetDevicesStatus(DevicesStatusKind.LoadError); return; }

                if (list == null) { SetDevicesStatus(DevicesStatusKind.LoadError); return; }

                if (list.Count == 0)
                {
                    // An empty but non-null cache records a load that succeeded but returned no
                    // rows, unlike null, which means nothing loaded.
                    _devicesCache = new List<(Services.Server.DevicesClient.Device, bool)>();
                    SetDevicesStatus(DevicesStatusKind.Empty);
                    return;
                }

                // Rows are about to be shown, so the status line is cleared and its kind reset.
                _devicesStatusKind = DevicesStatusKind.None;
                if (DevicesStatusText != null) DevicesStatusText.Visibility = Visibility.Collapsed;

                // "This device" is the entry whose machine_id is THIS PC. A device that never
                // reported one carries an empty id, which never matches. A failing machine-id
                // lookup just shows no badge at all.
                string thisMachineId;
                // A failing lookup gives an empty id, which the check below treats as matching
                // nothing.
                try { thisMachineId = MachineIdentity.GetMachineId(); }
                catch { thisMachineId = string.Empty; }

                var cache = new List<(Services.Server.DevicesClient.Device, bool)>();
                foreach (var d in list)
                {
                    // Both ids are compared ignoring case. At most one entry is expected, but
                    // every device whose id matches would be marked as this device.
                    bool isThisDevice = !string.IsNullOrEmpty(thisMachineId)
                        && string.Equals(d.MachineId, thisMachineId, StringComparison.OrdinalIgnoreCase);
                    DevicesListPanel?.Children.Add(BuildDeviceRow(d, isThisDevice));
                    cache.Add((d, isThisDevice));
                }
                // The cache is published only after every row is built, so a failure midway leaves
                // it null.
                _devicesCache = cache;
            }
            catch
            {
                // Any other failure, including building a row, ends in the LoadError status.
                SetDevicesStatus(DevicesStatusKind.LoadError);
            }
            finally
            {
                // The only place the guard clears, so it is released on every exit path.
                _devicesLoading = false;
            }
        }

#pragma warning disable GS042 // intentional: infrequent load/reload-driven, not per-frame
        /// <summary>Sets the in-section status line. The kind is stored, not the text, so a
        /// language change can retranslate the current line.</summary>
        private void SetDevicesStatus(DevicesStatusKind kind)
        {
            // The kind is stored before the null check, so it is kept even when the status text
            // block is missing.
            _devicesStatusKind = kind;
            // None, or any unlisted kind, maps to an empty string, but the status line is still
            // made visible.
            string? text = kind switch
            {
                DevicesStatusKind.SignIn => LocalizationManager.Tr("Sign in to manage your devices."),
                DevicesStatusKind.Loading => LocalizationManager.Tr("Loading your devices…"),
                DevicesStatusKind.LoadError => LocalizationManager.Tr("Couldn't load your devices. Check your connection and try again."),
                DevicesStatusKind.Empty => LocalizationManager.Tr("No devices found."),
                DevicesStatusKind.Removed => LocalizationManager.Tr("Device removed."),
                _ => string.Empty
            };
            if (DevicesStatusText == null) return;
            DevicesStatusText.Text = text;
            DevicesStatusText.Visibility = Visibility.Visible;
        }
#pragma warning restore GS042

        private void EnsureDevicesLanguageHook()
        {
            if (_devicesLanguageHooked) return;
            _devicesLanguageHooked = true;
            // Registers the devices rebuild callback only once per window, so repeated loads do
            // not stack handlers.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildDevicesLocalizedText);
        }
    }
}
