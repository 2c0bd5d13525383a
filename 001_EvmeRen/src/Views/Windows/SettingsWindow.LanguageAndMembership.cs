/*
 * Builds the settings window's Language and Membership pages and holds the shared sidebar
 * navigation that every page handler goes through. Each page handler calls HighlightButton, then
 * HideAllContentPanels, and then makes its own content panel visible, so only one panel is shown
 * at a time. The language page creates one rounded button per supported language, and it marks the
 * active one by recolouring buttons whose Tag matches the code. The membership page reads the Pro
 * state from the L6DB2Cache snapshot, subscribes once for cache changes, and loads billing history
 * in the background. The Metacritic badge toggle uses a loading flag so that a programmatic
 * IsChecked change does not write the setting back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow
{
    /// <summary>
    /// Rounded-pill ControlTemplate shared by every language option button. Inlined as a
    /// Border + ContentPresenter so we don't need to import PressButtonStyle's resources at
    /// this point in the tree. The Background / BorderBrush bindings are wired through the
    /// owning Button's properties so the per-button colours still drive the visuals.
    /// </summary>
    private static ControlTemplate BuildLanguagePillTemplate()
    {
        // The Border's Background, BorderBrush, BorderThickness and Padding are bound to the
        // templated Button instead of being fixed. This is what lets HighlightLanguage recolour a
        // pill just by setting the Button's own properties.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The corner radius is the only fixed visual value, so every pill gets the same 8-pixel
        // rounding whatever colours the button is given.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));

        // A ContentPresenter is needed, or the button's StackPanel content would not be drawn at
        // all. Left alignment keeps the flag, ISO label and name lined up across buttons of
        // different widths.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);

        // The template targets Button, so it can be given to any Button, including the language
        // buttons created below.
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }
    /// <summary>
    /// The list is rebuilt each time the page is opened, so the active highlight always follows
    /// LocalizationManager's current language.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(LanguageButton);
        HideAllContentPanels();
        LanguageContent.Visibility = Visibility.Visible;
        BuildLanguageList();
    }

    /// <summary>
    /// Builds the language picker at runtime — one pill button per supported
    /// language. Each button shows the flag at the left, the ISO label next to
    /// it and the native name to the right. Click → live swap, no restart.
    /// The active language gets a green border to mark current.
    /// </summary>
    private void BuildLanguageList()
    {
        // The panel can be null when this runs before the named element exists; nothing is built
        // in that case.
        if (LanguageListPanel == null) return;
        // Clearing first stops repeated visits to the page from adding a second set of buttons.
        LanguageListPanel.Children.Clear();

        // TryFindResource returns null when the style is absent, and the buttons then keep WPF's
        // default focus visual.
        var focusRingStyle = TryFindResource("PowerUserFocusRing") as Style;

        // A single background brush instance is shared by every button built in this pass.
        var baseBgBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#16181C"));
        for (int i = 0; i < LocalizationManager.Supported.Length; i++)
        {
            var code = LocalizationManager.Supported[i];
            // English is the built-in fallback and is not offered in the picker.
            if (string.Equals(code, "en", StringComparison.OrdinalIgnoreCase)) continue;
            // NativeNames is read as a list parallel to Supported by index; when it is shorter,
            // the raw code is shown as the name.
            var nativeName = i < LocalizationManager.NativeNames.Length
                ? LocalizationManager.NativeNames[i]
                : code;

            string flagCountryCode;
            string isoLabel;
            // LangFlag maps a language code to a (flag country code, ISO label) pair. An unmapped
            // code gets an empty country code, so no flag load is attempted, and its label is the
            // upper-cased code, for example "xx" becomes "XX".
            if (!LangFlag.TryGetValue(code, out var mapped))
            {
                // Unknown code — show it as plain text on a neutral plate.
                isoLabel = code.ToUpperInvariant();
                flagCountryCode = "";
            }
            else
            {
                (flagCountryCode, isoLabel) = mapped;
            }

            // Flag as the button's content. StackPanel layout: [flag] [ISO] [native]
            var contentPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // The Image and its Border share the same size, so the clipping Border trims the
            // UniformToFill image exactly.
            var flagImage = new Image
            {
                Width = TextSizePreviewBaseSize,
                Height = 18,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };
            // Wrap the flag image in a Border with a CornerRadius so the Image's
            // rectangular bitmap gets rounded at the edges via ClipToBounds.
            var flagBorder = new Border
            {
                Width = TextSizePreviewBaseSize,
                Height = 18,
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Child = flagImage,
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#22262B")),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // When no flag is loaded, the Border's dark background is what shows in the flag slot.
            if (!string.IsNullOrEmpty(flagCountryCode)) LoadFlag(flagImage, flagCountryCode);

            // Font sizes go through FontScaleService.Scaled, so the labels follow the app's
            // text-size setting when the list is rebuilt.
            var isoTextBlock = new TextBlock
            {
                Text = isoLabel,
                Foreground = Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = FontScaleService.Scaled(12),
                FontFamily = new FontFamily("Segoe UI"),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // The native name is grey, which sets it apart from the bold white ISO label.
            var subText = new TextBlock
            {
                Text = nativeName,
                Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#B8B8B8")),
                FontSize = FontScaleService.Scaled(12),
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            contentPanel.Children.Add(flagBorder);
            contentPanel.Children.Add(isoTextBlock);
            contentPanel.Children.Add(subText);

            // Tag carries the language code, and both LanguageOption_Click and HighlightLanguage
            // read it back to decide which button is which.
            var btn = new Button
            {
                Tag = code,
                Content = contentPanel,
                // Custom ControlTemplate gives us a smooth-rounded back-plate —
                // WPF's default Button template draws a rectangle.
                Template = LanguagePillTemplate,
                Background = baseBgBrush,
                Padding = new Thickness(12, 8, 14, 8),
                Margin = new Thickness(0, 0, 10, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1.5),
                BorderBrush = Brushes.Transparent,
                MinWidth = 150,
                // Keep each button reachable by keyboard.
                Focusable = true,
            };
            // The custom focus style is applied only when the resource was found.
            if (focusRingStyle is not null) btn.FocusVisualStyle = focusRingStyle;
            // Screen readers announce the native language name rather than the flag and ISO label
            // content.
            AutomationProperties.SetName(btn, nativeName);
            btn.Click += LanguageOption_Click;
            LanguageListPanel.Children.Add(btn);
        }
        // Highlighting runs after all buttons exist, because it walks the panel's children to find
        // the matching Tag.
        HighlightLanguage(LocalizationManager.Instance.CurrentLanguage);
    }

    /// <summary>
    /// The flag is loaded from a pack URI of the form img/flags/&lt;code&gt;.png, with the code
    /// lower-cased, for example "DE" becomes img/flags/de.png.
    /// </summary>
    private static void LoadFlag(Image target, string cc)
    {
        try
        {
            var bmp = GatedBitmap.FromUri(
                $"pack://application:,,,/img/flags/{cc.ToLowerInvariant()}.png",
                0, 0);
            // A null bitmap leaves Source unset, which gives the same result as a thrown load
            // error.
            if (bmp != null)
                target.Source = bmp;
        }
        catch
        {
            // Missing flag PNG falls back to the ISO text on the button.
        }
    }

    private void LanguageOption_Click(object sender, RoutedEventArgs e)
    {
        // Clicks that do not come from a Button carrying a string Tag are ignored.
        if (sender is not Button btn || btn.Tag is not string code) return;

        // Ignore a click on the language that is already active ("en" is
        // treated as "en-US").
        var current = LocalizationManager.Instance.CurrentLanguage;
        // For example, when the current language is "en" and the clicked code is "en-US", the two
        // match and the click does nothing.
        var englishEquivalence = string.Equals(current, "en", StringComparison.OrdinalIgnoreCase)
            ? "en-US" : current;
        if (string.Equals(code, englishEquivalence, StringComparison.OrdinalIgnoreCase)) return;

        // Live runtime swap — no restart; the choice is saved to settings.
        LocalizationManager.Instance.SetLanguage(code, persist: true);
        // The change is traced and reported under the "Language" setting name, and it is
        // highlighted only after SetLanguage has been called.
        LocalizationManager.Trace($"Picker: live-switched to '{code}' (no restart, no translation)");
        // The report is made only on a real switch, because a click on the active language
        // returned earlier.
        Services.Career.SettingsChangeReporter.Report("Language");
        HighlightLanguage(code);
        // Navigation tick on every successful language change.
        try { Sfx.Navigation(); } catch { }
    }

    /// <summary>
    /// The brushes are created anew on each call. Exactly the buttons whose Tag equals the
    /// effective code, compared case-insensitively, get the green border and tinted background;
    /// every other button is reset to transparent and the base colour.
    /// </summary>
    private void HighlightLanguage(string code)
    {
        if (LanguageListPanel == null) return;
        var activeBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#00C853"));
        var baseBgBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#16181C"));
        var activeBgBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#13301E"));
        // A bare "en" is compared as "en-US".
        var effectiveCode = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase)
            ? "en-US" : code;
        foreach (var child in LanguageListPanel.Children)
        {
            // Children that are not Buttons with a string Tag are left untouched.
            if (child is Button btn && btn.Tag is string btnTag)
            {
                var isActive = string.Equals(btnTag, effectiveCode, StringComparison.OrdinalIgnoreCase);
                btn.BorderBrush = isActive ? (Brush)activeBrush : Brushes.Transparent;
                btn.Background = isActive ? (Brush)activeBgBrush : (Brush)baseBgBrush;
            }
        }
    }

    /// <summary>
    /// The steps run in order: highlight the sidebar, hide the other panels, show this panel, fill
    /// it from the cached snapshot, and then ask ServerMeFetcher for fresh data. The fetch task is
    /// not awaited, so only exceptions thrown before it returns are caught here.
    /// </summary>
    private void Membership_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(MembershipButton);
        HideAllContentPanels();
        MembershipContent.Visibility = Visibility.Visible;
        BuildMembershipPanel();
        try
        {
            _ = App.Services.GetService<ServerMeFetcher>()?.FetchAsync(default);
        }
        catch { }
        // The flag makes the SnapshotChanged subscription happen once per window, however often
        // the page is opened. The handler is removed when the window closes.
        if (!_membershipLiveHooked)
        {
            // When no cache service is registered, the flag stays false, so a later visit tries to
            // subscribe again.
            var cache = App.Services.GetService<L6DB2Cache>();
            if (cache != null)
            {
                _membershipLiveHooked = true;
                cache.SnapshotChanged += OnMembershipCacheChanged;
                Closed += (s2, e2) =>
                {
                    try { cache.SnapshotChanged -= OnMembershipCacheChanged; } catch { }
                };
            }
        }
    }

    private void BuildMembershipPanel()
    {
        // The snapshot can be null, and every later check treats a null snapshot as not Pro.
        var snap = App.Services.GetService<L6DB2Cache>()?.Current;
        bool suppressPro = false;
        try
        {
            // A failure to read ViewAsService leaves suppressPro false, so the real snapshot state
            // is shown.
            suppressPro = App.Services.GetService<ViewAsService>()?.SuppressPro ?? false;
        }
        catch { }
        // While Pro is suppressed, the page reads as Free even when the snapshot is active. The
        // manage and get-Pro buttons are always shown one at a time, the manage button only when
        // isPro is true.
        bool isPro = !suppressPro && (snap?.IsProActive ?? false);
        if (MembershipStatusText != null)
            MembershipStatusText.Text = suppressPro
                ? LocalizationManager.Instance["Pro_Status_Free"]
                : BuildMembershipStatusText(snap);
        if (MembershipManageButton != null)
            MembershipManageButton.Visibility = isPro ? Visibility.Visible : Visibility.Collapsed;
        if (MembershipGetProButton != null)
            MembershipGetProButton.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;
        // The history load is started without being awaited, so the status text and buttons appear
        // before the history rows do.
        _ = LoadMembershipHistoryAsync();
    }

    private static bool IsLifetimeSnapshot(L6DB2Cache.Snapshot snap)
    {
        // A snapshot counts as lifetime only when Pro is active, no end date is set, and the plan
        // is "pro_lifetime" or "lifetime" in any case. An active plan that has an end date is
        // never lifetime.
        if (snap?.IsProActive != true || snap.ProUntilUtc.HasValue) return false;
        return string.Equals(snap.ProPlan, "pro_lifetime", StringComparison.OrdinalIgnoreCase)
            || string.Equals(snap.ProPlan, "lifetime", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in order: not active means Refunded or Free, then lifetime means Founder,
    /// then an end date gives a cancelled-until or renews text with the formatted date, and
    /// anything else gives the generic active text. For example, an active snapshot with an end
    /// date and ProCancelAtPeriodEnd set uses Pro_Status_CancelledUntil.
    /// </summary>
    private static string BuildMembershipStatusText(L6DB2Cache.Snapshot snap)
    {
        if (snap?.IsProActive != true)
            return snap?.ProRefunded == true
                ? LocalizationManager.Instance["Pro_Status_Refunded"]
                : LocalizationManager.Instance["Pro_Status_Free"];
        if (IsLifetimeSnapshot(snap))
            return LocalizationManager.Instance["Pro_Status_Founder"];
        if (snap.ProUntilUtc.HasValue)
        {
            var key = snap.ProCancelAtPeriodEnd ? "Pro_Status_CancelledUntil" : "Pro_Status_ActiveRenews";
            return string.Format(LocalizationManager.Instance[key],
                DateDisplayHelper.Date(snap.ProUntilUtc.Value));
        }
        return LocalizationManager.Instance["Pro_Status_ActiveGeneric"];
    }

    /// <summary>
    /// Each failure path passes null to ShowMembershipHistory: no billing service, an exception, or
    /// a result that is not Ok. Each success path passes the built list, which can be empty.
    /// </summary>
    private async Task LoadMembershipHistoryAsync()
    {
        var billing = App.Services.GetService<ServerBillingClient>();
        if (billing == null)
        {
            ShowMembershipHistory(null);
            return;
        }
        ServerBillingClient.MembershipHistoryResult result;
        try
        {
            result = await billing.GetMembershipHistoryAsync(default);
        }
        catch
        {
            ShowMembershipHistory(null);
            return;
        }
        if (!result.Ok)
        {
            ShowMembershipHistory(null);
            return;
        }
        var rows = new List<MembershipHistoryRow>();
        // index counts rows from 0, so IsAltRow is false, true, false and so on. For example, the
        // second entry (index 1) is an alternate row.
        int index = 0;
        foreach (var entry in result.Items)
        {
            // The status text and its kind come from one call, so the label and the kind stored in
            // StatusKind always agree.
            var statusText = MembershipStatusLabel(entry, out var kind);
            rows.Add(new MembershipHistoryRow
            {
                PlanText = MembershipPlanLabel(entry),
                AmountText = MembershipAmountLabel(entry),
                StatusText = statusText,
                StatusKind = kind,
                PurchasedText = entry.PurchasedUtc.HasValue
                    ? DateDisplayHelper.Date(entry.PurchasedUtc.Value) : "—",
                EndedText = entry.EndedUtc.HasValue
                    ? DateDisplayHelper.Date(entry.EndedUtc.Value) : "—",
                IsAltRow = index++ % 2 == 1
            });
        }
        ShowMembershipHistory(rows);
    }

    /// <summary>
    /// The entry kinds "gift" and "donation" take priority over the plan code. Any other kind is
    /// labelled from PlanCode.
    /// </summary>
    private static string MembershipPlanLabel(ServerBillingClient.ProHistoryEntry e)
    {
        if (string.Equals(e.Kind, "gift", StringComparison.OrdinalIgnoreCase))
            return LocalizationManager.Instance["Membership_Plan_Gift"];
        if (string.Equals(e.Kind, "donation", StringComparison.OrdinalIgnoreCase))
            return LocalizationManager.Instance["Membership_Plan_Donation"];
        return MembershipDurationLabel(e.PlanCode);
    }

    /// <summary>
    /// The substrings are tested in order and the first match wins. For example, "pro_12mo" gives
    /// Yearly, "pro_lifetime" gives Lifetime, and a null or unrecognised code gives the plain Pro
    /// label.
    /// </summary>
    private static string MembershipDurationLabel(string planCode)
    {
        var plan = (planCode ?? "").ToLowerInvariant();
        if (plan.Contains("lifetime")) return LocalizationManager.Instance["Membership_Plan_Lifetime"];
        if (plan.Contains("12mo")) return LocalizationManager.Instance["Membership_Plan_Yearly"];
        if (plan.Contains("3mo")) return LocalizationManager.Instance["Membership_Plan_Quarterly"];
        if (plan.Contains("1mo")) return LocalizationManager.Instance["Membership_Plan_Monthly"];
        if (plan.Contains("custom")) return LocalizationManager.Instance["Membership_Plan_Custom"];
        return LocalizationManager.Instance["Membership_Plan_Pro"];
    }

    /// <summary>
    /// A null, zero or negative amount shows a dash. A positive amount is formatted with two
    /// decimals in the invariant culture, for example 4.5 becomes "$4.50" whatever the UI language
    /// is.
    /// </summary>
    private static string MembershipAmountLabel(ServerBillingClient.ProHistoryEntry e)
    {
        if (e.AmountUsd.HasValue && e.AmountUsd.Value > 0m)
            return "$" + e.AmountUsd.Value.ToString("0.00", CultureInfo.InvariantCulture);
        return "—";
    }

    private static string MembershipStatusLabel(ServerBillingClient.ProHistoryEntry e, out string kind)
    {
        // A null status is treated as empty. Each of the four named statuses returns its own kind,
        // and any other status is "canceled" when CancelAtPeriodEnd is set and "active" otherwise.
        switch ((e.Status ?? "").ToLowerInvariant())
        {
            case "refunded":
                kind = "refunded";
                return LocalizationManager.Instance["Pro_Status_Refunded"];
            case "canceled":
                kind = "canceled";
                return LocalizationManager.Instance["Membership_St_Cancelled"];
            case "expired":
                kind = "expired";
                return LocalizationManager.Instance["Membership_St_Expired"];
            case "lifetime":
                kind = "lifetime";
                return LocalizationManager.Instance["Membership_Plan_Lifetime"];
            default:
                if (e.CancelAtPeriodEnd)
                {
                    kind = "canceled";
                    return LocalizationManager.Instance["Membership_St_Cancelled"];
                }
                // Breaking out of the default branch continues to the active result below.
                break;
        }
        kind = "active";
        return LocalizationManager.Instance["Pro_Status_ActiveGeneric"];
    }

    /// <summary>
    /// async void is needed for an event handler, so every failure is caught and shown as a message
    /// box rather than thrown.
    /// </summary>
    private async void MembershipManage_Click(object sender, RoutedEventArgs e)
    {
        var billing = App.Services.GetService<ServerBillingClient>();
        if (billing == null)
        {
            DarkMessageBox.Show(LocalizationManager.Instance["Pro_Err_Generic"],
                LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        ServerBillingClient.BillingSessionResult result;
        try
        {
            result = await billing.GetCustomerPortalLinkAsync(default);
        }
        catch
        {
            DarkMessageBox.Show(LocalizationManager.Instance["Pro_Err_Generic"],
                LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        if (!result.Ok || string.IsNullOrEmpty(result.Url))
        {
            // A failed or URL-less result shows the no-subscription text only when Error is
            // exactly "no_customer"; any other error shows the generic text.
            DarkMessageBox.Show(result.Error == "no_customer"
                    ? LocalizationManager.Instance["Pro_Err_NoSubscription"]
                    : LocalizationManager.Instance["Pro_Err_Generic"],
                LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        OpenUrl(result.Url);
    }

    /// <summary>
    /// The Pro flow is handed to the first open MainWindow's Pro_Click, and the settings window
    /// then closes even when no MainWindow was found.
    /// </summary>
    private void MembershipGetPro_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var app = Application.Current;
            if (app != null)
                app.Windows.OfType<MainWindow>().FirstOrDefault()?.Pro_Click(null, null);
        }
        catch { }
        try { Close(); } catch { }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is required so that a URL opens through the system's default handler
            // rather than being started as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // When the browser cannot be launched, the error text is shown, and a failure while
            // showing it is also caught.
            try
            {
                DarkMessageBox.Show(LocalizationManager.Instance["Pro_Err_Browser"],
                    LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch { }
        }
    }

    private void MetacriticBadgeRow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The flag is set before IsChecked changes so that the Toggled handler this assignment
            // raises returns at once instead of writing the value back. The finally block clears
            // it even if reading the service fails.
            _loadingMetacriticBadgeSetting = true;
            ShowMetacriticBadgeCheckBox.IsChecked = !MetacriticVisibilityService.HiddenForAll;
        }
        catch { }
        finally
        {
            _loadingMetacriticBadgeSetting = false;
        }
    }

    private void ShowMetacriticBadge_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingMetacriticBadgeSetting) return;
        try
        {
            // An indeterminate (null) checkbox is treated as show, which clears the hidden-for-all
            // setting.
            bool show = ShowMetacriticBadgeCheckBox.IsChecked.GetValueOrDefault(true);
            MetacriticVisibilityService.SetHiddenForAll(!show);
        }
        catch { }
    }

    /// <summary>
    /// A null Tag marks a sidebar button as inactive, and HighlightButton then sets the chosen
    /// button's Tag to "active".
    /// </summary>
    private void SetAllSidebarButtonsInactive()
    {
        GeneralButton.Tag = null;
        SecurityButton.Tag = null;
        DirectoriesButton.Tag = null;
        LibraryButton.Tag = null;
        UpdatesButton.Tag = null;
        ThemeButton.Tag = null;
        PerformanceButton.Tag = null;
        SoundsButton.Tag = null;
        ToastsButton.Tag = null;
        TaskiconButton.Tag = null;
        BackupButton.Tag = null;
        ResetButton.Tag = null;
        AboutButton.Tag = null;
        ConnectionsButton.Tag = null;
        OverlayButton.Tag = null;
        SpeedrunSettingsButton.Tag = null;
        FriendsButton.Tag = null;
        GSLauncherButton.Tag = null;
        GsFocusSettingsButton.Tag = null;
        LanguageButton.Tag = null;
        KeyboardButton.Tag = null;
        MembershipButton.Tag = null;
        ProTipsButton.Tag = null;
        RetroButton.Tag = null;
        NotAGameButton.Tag = null;
        SaveBackupsButton.Tag = null;
        StaffToolsButton.Tag = null;
    }

    /// <summary>
    /// Each step has its own try, so one failing step, such as the sound or help context, does not
    /// stop the others.
    /// </summary>
    private void HighlightButton(Button button)
    {
        try { Sfx.Navigation(); } catch { }
        try { SetAllSidebarButtonsInactive(); } catch { }
        try
        {
            if (button != null) button.Tag = "active";
        }
        catch { }
        try { ExpandGroupForButton(button); } catch { }
        try { HelpContextProvider.SetSettingsSection(button?.Name ?? string.Empty); } catch { }
        try
        {
            // Removing the handler before adding it keeps it attached at most once, however many
            // times the user moves between sections.
            Closed -= HelpContext_RestoreOnClose;
            Closed += HelpContext_RestoreOnClose;
        }
        catch { }
    }

    private void HelpContext_RestoreOnClose(object sender, EventArgs e)
    {
        try { HelpContextProvider.RestorePage(); } catch { }
    }

    /// <summary>
    /// Border children of SettingsContentStack are collapsed first. The named panels are then
    /// collapsed one by one, and SkippedContent is among them even though it has no sidebar button
    /// above.
    /// </summary>
    private void HideAllContentPanels()
    {
        if (SettingsContentStack != null)
        {
            foreach (var child in SettingsContentStack.Children)
            {
                if (child is Border border) border.Visibility = Visibility.Collapsed;
            }
        }
        try
        {
            GeneralContent.Visibility = Visibility.Collapsed;
            SecurityContent.Visibility = Visibility.Collapsed;
            DirectoriesContent.Visibility = Visibility.Collapsed;
            LibraryContent.Visibility = Visibility.Collapsed;
            UpdatesContent.Visibility = Visibility.Collapsed;
            SkippedContent.Visibility = Visibility.Collapsed;
            ThemeContent.Visibility = Visibility.Collapsed;
            PerformanceContent.Visibility = Visibility.Collapsed;
            SoundsContent.Visibility = Visibility.Collapsed;
            ToastsContent.Visibility = Visibility.Collapsed;
            TaskiconContent.Visibility = Visibility.Collapsed;
            BackupContent.Visibility = Visibility.Collapsed;
            ResetContent.Visibility = Visibility.Collapsed;
            AboutContent.Visibility = Visibility.Collapsed;
            ConnectionsContent.Visibility = Visibility.Collapsed;
            OverlayContent.Visibility = Visibility.Collapsed;
            SpeedrunContent.Visibility = Visibility.Collapsed;
            FriendsContent.Visibility = Visibility.Collapsed;
            GSLauncherContent.Visibility = Visibility.Collapsed;
            GsFocusContent.Visibility = Visibility.Collapsed;
            LanguageContent.Visibility = Visibility.Collapsed;
            KeyboardContent.Visibility = Visibility.Collapsed;
            MembershipContent.Visibility = Visibility.Collapsed;
            RetroContent.Visibility = Visibility.Collapsed;
            NotAGameContent.Visibility = Visibility.Collapsed;
            ProTipsContent.Visibility = Visibility.Collapsed;
            SaveBackupsContent.Visibility = Visibility.Collapsed;
            StaffToolsContent.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// Pages with no data to refresh only switch panels, unlike the Language and Membership pages,
    /// which rebuild their content.
    /// </summary>
    private void General_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(GeneralButton);
        HideAllContentPanels();
        GeneralContent.Visibility = Visibility.Visible;
    }

    private void Directories_Click(object sender, RoutedEventArgs e)
    {
        NavigateToDirectories();
    }

    /// <summary>
    /// This public entry point lets other code open the Directories page and goes through the same
    /// highlight and hide steps as a sidebar click.
    /// </summary>
    public void NavigateToDirectories()
    {
        HighlightButton(DirectoriesButton);
        HideAllContentPanels();
        DirectoriesContent.Visibility = Visibility.Visible;
    }

    private void Library_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(LibraryButton);
        HideAllContentPanels();
        LibraryContent.Visibility = Visibility.Visible;
    }

    private void Updates_Click(object sender, RoutedEventArgs e)
    {
        NavigateToUpdates();
    }

    /// <summary>
    /// Like NavigateToDirectories, this lets other code open the Updates page directly.
    /// </summary>
    public void NavigateToUpdates()
    {
        HighlightButton(UpdatesButton);
        HideAllContentPanels();
        UpdatesContent.Visibility = Visibility.Visible;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(ThemeButton);
        HideAllContentPanels();
        ThemeContent.Visibility = Visibility.Visible;
    }
}
