/*
 * Gives the onboarding screen a language pill that shows the current language's flag, label and
 * native name, plus a dropdown popup for choosing another language. InitOnboardingLanguageButton
 * styles the button once and draws its face. A click builds the popup chrome on first use,
 * rebuilds its rows from LocalizationManager.Supported and toggles it open. The face and the rows
 * both take flag codes and labels from SettingsWindow.LangFlag and treat bare "en" as "en-US".
 * When a language has no LangFlag entry, they show no flag and the uppercased code. After a
 * switch, OnAppLanguageChanged redraws the face and refreshes the localized texts and the Add
 * games surface in place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen;
using EvmeRen.Controls.Games;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs its body at most once, because the hooked flag is set before styling. If the button
        /// is not available yet, the flag stays false, so a later call can still hook it.
        /// </summary>
        private void InitOnboardingLanguageButton()
        {
            if (_onboardingLanguageButtonHooked || OnboardingLanguageButton == null) return;
            _onboardingLanguageButtonHooked = true;
            // The Settings language pill: its template (flag + code +
            // chevron) and its resting/hover color triggers.
            OnboardingLanguageButton.Style = BuildOnboardingLanguagePillStyle();
            // The face is drawn right after the style is applied, so the pill shows the current
            // language before any language change event fires.
            RefreshOnboardingLanguageButtonFace();
        }

        /// <summary>
        /// Language may change while Onboarding is open (user toggles the
        /// language pill). Refreshes the translated surfaces in place:
        /// the language pill's face, OnboardingViewModel's and AuthViewModel's
        /// localized texts, the CONTINUE label, and the Add games surface.
        /// </summary>
        private void OnAppLanguageChanged()
        {
            // Each refresh has its own try, so a failure in one surface does not stop the later
            // ones from updating.
            try { RefreshOnboardingLanguageButtonFace(); }
            catch { }
            try { ViewModel?.RaiseLocalizedTextChanged(); }
            catch { }
            try { AuthViewModel?.RaiseLocalizedTextChanged(); }
            catch { }
            try
            {
                // The CONTINUE label is copied from AuthViewModel after its texts were raised, so
                // it picks up the new language's ContinueButtonText.
                if (ContinueToAppButtonText != null && AuthViewModel != null)
                    ContinueToAppButtonText.Text = AuthViewModel.ContinueButtonText;
            }
            catch { }
            // The Add games surface is rebuilt whole rather than patched, so all of its text is
            // produced again in the new language.
            try { BuildAddGamesSurface(); }
            catch { }
        }

        /// <summary>The shared pill style — SettingsWindow's
        /// LanguagePillTemplate, the #16181C chip that turns #22262B with a
        /// #3A3A3A border on hover, and a transparent resting border.</summary>
        private static Style BuildOnboardingLanguagePillStyle()
        {
            var pill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16181C"));
            var hover = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22262B"));
            var hoverBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A3A3A"));

            // Brushes are created on each call, so each style owns its own instances. The
            // background and border set here are only defaults, which the hover trigger replaces
            // while the mouse is over the button and restores when it leaves.
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, SettingsWindow.LanguagePillTemplate));
            style.Setters.Add(new Setter(Control.BackgroundProperty, pill));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 7, 4)));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            style.Setters.Add(new Setter(UIElement.FocusableProperty, true));

            // The trigger can take effect only because Background and BorderBrush come from style
            // setters. A value set locally on the button would win over the trigger.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hover));
            hoverTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, hoverBorder));
            style.Triggers.Add(hoverTrigger);

            return style;
        }

        /// <summary>
        /// Builds the pill's face: a flag on a CornerRadius-3 #22262B
        /// backing, the bold white language label, and the 8×5 chevron.
        /// AutomationProperties.Name and the tooltip carry the native name.
        /// </summary>
        private void RefreshOnboardingLanguageButtonFace()
        {
            if (OnboardingLanguageButton == null) return;
            try
            {
                // The second value returned is the display label, not the language code. For a
                // language missing from LangFlag, it is the uppercased code and cc is empty.
                var (cc, code, nativeName) = OnboardingCurrentLanguageFace();

                var flag = new System.Windows.Controls.Image
                {
                    Width = 20,
                    Height = RatingStarStripCellWidth,
                    Stretch = Stretch.UniformToFill,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                flag.SnapsToDevicePixels = true;
                var flagBacking = new Border
                {
                    Width = 20,
                    Height = RatingStarStripCellWidth,
                    CornerRadius = new CornerRadius(3),
                    ClipToBounds = true,
                    Child = flag,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22262B")),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // With an empty cc no image is loaded, so only the #22262B backing shows in the
                // flag slot.
                if (!string.IsNullOrEmpty(cc))
                {
                    OnboardingLoadFlag(flag, cc);
                }

                // Bold white language label.
                var codeText = new TextBlock
                {
                    Text = code,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = Fs(11),
                    FontFamily = new FontFamily("Segoe UI"),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                panel.Children.Add(flagBacking);
                panel.Children.Add(codeText);
                panel.Children.Add(OnboardingChevronPath());

                // Replacing Content discards the previous face, so calling this again after a
                // language change never stacks panels.
                OnboardingLanguageButton.Content = panel;
                // The screen-reader name and the tooltip use the native name, while the visible
                // text is the short label.
                AutomationProperties.SetName(OnboardingLanguageButton, nativeName);
                OnboardingLanguageButton.ToolTip = new ToolTip
                {
                    Background = Brushes.Black,
                    Foreground = Brushes.White,
                    FontSize = Fs(11),
                    Content = nativeName,
                };
            }
            catch { }
        }

        /// <summary>The 8×5 chevron, light-gray so it reads on the
        /// #16181C pill.</summary>
        private static System.Windows.Shapes.Path OnboardingChevronPath()
        {
            var chevron = new System.Windows.Shapes.Path
            {
                Width = 8,
                Height = 5,
                Margin = new Thickness(6, 0, 0, 0),
            };
            chevron.Stretch = Stretch.Uniform;
            chevron.VerticalAlignment = VerticalAlignment.Center;
            chevron.Fill = Brushes.Transparent;
            chevron.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            chevron.StrokeThickness = 1.6;
            chevron.StrokeStartLineCap = PenLineCap.Round;
            chevron.StrokeEndLineCap = PenLineCap.Round;
            // The path runs from the top-left corner down to the middle and back up, which draws a
            // downward V. Uniform stretch scales this 8 by 4 geometry into the 8 by 5 box without
            // distorting it.
            chevron.Data = Geometry.Parse("M0,0 L4,4 L8,0");
            return chevron;
        }

        /// <summary>
        /// Current language's flag code, display label and native name, for
        /// the pill face. "en" maps to en-US; flag and label come from
        /// SettingsWindow.LangFlag, else no flag and the uppercased code.
        /// </summary>
        private static (string cc, string code, string nativeName) OnboardingCurrentLanguageFace()
        {
            var current = LocalizationManager.Instance.CurrentLanguage;
            // Bare "en" is looked up as "en-US" in both the supported list and LangFlag, so it
            // matches the en-US row that the popup list offers.
            var code = string.Equals(current, "en", StringComparison.OrdinalIgnoreCase) ? "en-US" : current;
            // Native name at the code's index in the supported list.
            var nativeName = code;
            // Supported and NativeNames are read as parallel arrays, with the native name at the
            // same index as its code. If the code is not found, or NativeNames is shorter, the
            // code itself is used. For example, a current "xx" that is absent from Supported gives
            // the native name "xx".
            for (int i = 0; i < LocalizationManager.Supported.Length; i++)
            {
                if (string.Equals(LocalizationManager.Supported[i], code, StringComparison.OrdinalIgnoreCase))
                {
                    nativeName = i < LocalizationManager.NativeNames.Length ? LocalizationManager.NativeNames[i] : code;
                    break;
                }
            }
            string cc2;
            string label;
            // LangFlag maps a code to a (flag code, label) pair. A miss yields no flag and a label
            // such as "DE" for "de".
            if (!SettingsWindow.LangFlag.TryGetValue(code, out var cn))
            {
                cc2 = "";
                label = code.ToUpperInvariant();
            }
            else
            {
                (cc2, label) = cn;
            }
            return (cc2, label, nativeName);
        }

        private static void OnboardingLoadFlag(System.Windows.Controls.Image target, string cc)
        {
            try
            {
                // The flag code is lowercased to form the resource file name, so a code in either
                // case resolves to the same file under img/flags.
                var bmp = GatedBitmap.FromUri($"pack://application:,,,/img/flags/{cc.ToLowerInvariant()}.png", 0, 0);
                // A null result leaves the image untouched instead of clearing its source. Any
                // load error is swallowed, so a missing flag never breaks the face or a row.
                if (bmp is not null) target.Source = bmp;
            }
            catch { }
        }

        /// <summary>
        /// Toggle the popup open/closed. Builds the content lazily on first
        /// open (and rebuilds each time so the check-mark highlight reflects
        /// the current language when the popup reopens).
        /// </summary>
        private void OnboardingLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // The chrome may be missing if the button was unavailable; in that case the click does
            // nothing.
            EnsureOnboardingLanguagePopup();
            if (_onboardingLanguagePopup == null) return;
            // The list is rebuilt before every toggle, including the one that closes the popup.
            // This keeps the highlight matched to the language that is current at click time.
            BuildOnboardingLanguagePopupList();
            // StaysOpen is false, so a click elsewhere also closes the popup, and clicking the
            // button again flips IsOpen back.
            _onboardingLanguagePopup.IsOpen = !_onboardingLanguagePopup.IsOpen;
        }

        /// <summary>
        /// Build the popup chrome once: a Popup under the button whose list
        /// scrolls (MaxHeight + VerticalScrollBarVisibility=Auto) like a
        /// dropdown rather than flowing off-screen.
        /// </summary>
        private void EnsureOnboardingLanguagePopup()
        {
            // The chrome is built once. Later calls reuse the same Popup and list panel, and only
            // the rows are rebuilt.
            if (_onboardingLanguagePopup != null) return;
            if (OnboardingLanguageButton == null) return;

            var panel = new StackPanel { Orientation = Orientation.Vertical };
            // The panel is kept in a field so the list builder and the highlighter can reach the
            // rows without walking the popup's visual tree.
            _onboardingLanguageListPanel = panel;

            var scroll = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };

            var container = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#101214")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8),
                Child = scroll,
            };

            // AllowsTransparency lets the rounded corners of the border show without a square
            // backing. The Fade popup animation also depends on it.
            _onboardingLanguagePopup = new Popup
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom,
                PlacementTarget = OnboardingLanguageButton,
                PopupAnimation = PopupAnimation.Fade,
                Child = container,
            };
        }

        /// <summary>
        /// Build one row per language (flag + label + native name) on the
        /// Settings pill template: a 26×18 flag on a CornerRadius-3 #22262B
        /// backing. The current language row is then highlighted (green
        /// border + #13301E fill).
        /// </summary>
        private void BuildOnboardingLanguagePopupList()
        {
            if (_onboardingLanguageListPanel == null) return;
            // Clearing first stops each reopening from adding a duplicate set of rows.
            _onboardingLanguageListPanel.Children.Clear();

            var pill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16181C"));

            var langs = LocalizationManager.Supported;
            for (int i = 0; i < langs.Length; i++)
            {
                var code = langs[i];
                // Bare "en" is not offered in the list.
                if (string.Equals(code, "en", StringComparison.OrdinalIgnoreCase)) continue;
                // Indexing by i rather than by a count of added rows keeps native names aligned
                // with their codes, even though "en" is skipped.
                var nativeName = i < LocalizationManager.NativeNames.Length
                    ? LocalizationManager.NativeNames[i]
                    : code;

                string cc;
                string label;
                // Uses the same lookup as the pill face: without a LangFlag entry, the row gets no
                // flag and the uppercased code as its label.
                if (!SettingsWindow.LangFlag.TryGetValue(code, out var cn))
                {
                    cc = "";
                    label = code.ToUpperInvariant();
                }
                else
                {
                    (cc, label) = cn;
                }

                var flag = new System.Windows.Controls.Image
                {
                    Width = 26,
                    Height = 18,
                    Stretch = Stretch.UniformToFill,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                flag.SnapsToDevicePixels = true;
                var flagBacking = new Border
                {
                    Width = 26,
                    Height = 18,
                    CornerRadius = new CornerRadius(3),
                    ClipToBounds = true,
                    Child = flag,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22262B")),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                if (!string.IsNullOrEmpty(cc))
                {
                    OnboardingLoadFlag(flag, cc);
                }

                var codeText = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = Fs(NavLongPressMoveTolerance),
                    FontFamily = new FontFamily("Segoe UI"),
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var nameText = new TextBlock
                {
                    Text = nativeName,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8B8B8")),
                    FontSize = Fs(NavLongPressMoveTolerance),
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                row.Children.Add(flagBacking);
                row.Children.Add(codeText);
                row.Children.Add(nameText);

                // Tag carries the language code that HighlightOnboardingLanguagePopup compares
                // against. Background and BorderBrush are set locally, so highlighting just
                // overwrites these local values.
                var button = new Button
                {
                    Tag = code,
                    Content = row,
                    Template = SettingsWindow.LanguagePillTemplate,
                    Background = pill,
                    Padding = new Thickness(NavLongPressMoveTolerance, 8, RatingStarStripCellWidth, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = Brushes.Transparent,
                    MinWidth = 220,
                    Focusable = true,
                };
                AutomationProperties.SetName(button, nativeName);
                // Every row shares OnboardingLanguageOption_Click, and each row's language code is
                // available through its Tag.
                button.Click += OnboardingLanguageOption_Click;

                _onboardingLanguageListPanel.Children.Add(button);
            }

            // The highlight runs after all rows exist and uses the live current language, so a
            // freshly rebuilt list is marked correctly.
            HighlightOnboardingLanguagePopup(LocalizationManager.Instance.CurrentLanguage);
        }

        private void HighlightOnboardingLanguagePopup(string code)
        {
            if (_onboardingLanguageListPanel == null) return;
            var accentBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853"));
            var normalFill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16181C"));
            var highlightFill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#13301E"));

            // Normalize en ↔ en-US so a bare "en" matches the en-US row.
            var match = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? "en-US" : code;

            // Children that are not buttons, or that carry no string Tag, are skipped, so only
            // language rows change.
            foreach (var child in _onboardingLanguageListPanel.Children)
            {
                if (child is not Button b) continue;
                var tag = b.Tag as string;
                if (tag == null) continue;
                // Case is ignored in the comparison. For example, a current "en" becomes "en-US"
                // and marks that row with a #00C853 border and #13301E fill, while every other row
                // gets a transparent border on #16181C.
                bool isCurrent = string.Equals(tag, match, StringComparison.OrdinalIgnoreCase);
                b.BorderBrush = isCurrent ? accentBorder : Brushes.Transparent;
                b.Background = isCurrent ? highlightFill : normalFill;
            }
        }
    }
}
