/*
 * Runs a profile page in two modes: an owner studio with Edit and Preview tabs, a section rail and
 * a live board of panels drawn from the shared current customization, and a read-only visitor view
 * built from another player's saved customization JSON. The owner board is rebuilt on each
 * LayoutChanged, on each language change and when the user's own profile arrives from the
 * background fetch. A drag reorder writes back through SetVisibleOrder behind a flag that makes
 * that rebuild skip itself. The unpublished pill compares the current design JSON with the last
 * published or last fetched JSON, ignoring whitespace. ShowOtherProfile and ShowOwnProfile switch
 * which roots are visible, and the visitor side can offer a report item for an image backdrop.
 */
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Profile;
using EvmeRen.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Views.Pages
{
    public partial class PublicProfilePage
    {
        /// <summary>
        /// Set once the layout, drag and publish events are hooked, so a second InitializePreview
        /// call does not subscribe them again and rebuild the board twice per change.
        /// </summary>
        private bool _previewHooked;
        /// <summary>
        /// True only while OnPanelsDragged is inside SetVisibleOrder; RebuildPreviewPanels returns
        /// early while it is set.
        /// </summary>
        private bool _committingDraggedOrder;
        /// <summary>
        /// The user's own profile from LoadOwnProfileAsync; it stays null until a fetch succeeds,
        /// and the hero band and panels are drawn with null until then.
        /// </summary>
        private PublicProfile _ownProfile;
        /// <summary>
        /// Lets BeginLoadOwnProfile start at most one fetch until RefreshOwnProfile clears it.
        /// </summary>
        private bool _ownProfileRequested;
        /// <summary>
        /// True when the visited profile's PublicId matches the signed-in account's id, ignoring
        /// case; it is passed to visitor panels as isSelf and it suppresses the report menu.
        /// </summary>
        private bool _viewingSelf;
        /// <summary>
        /// The profile shown in visitor mode, kept so RepaintViewTitle can redraw the header after
        /// a language change; null in owner mode.
        /// </summary>
        private PublicProfile _viewedProfile;
        /// <summary>
        /// Set straight after InitializeComponent; ShowEdit and Rail_Click ignore calls made before
        /// it, such as handlers raised while the XAML is still loading.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Guards SelectSection and Rail_Click against re-entry while ApplySection is switching the
        /// rail's checked states.
        /// </summary>
        private bool _railSyncing;
        /// <summary>
        /// The page name Back_Click hands back to the main window; ShowOtherProfile replaces it and
        /// falls back to "Rankings" when given a blank value.
        /// </summary>
        private string _returnPage = "Rankings";

        public PublicProfilePage()
        {
            InitializeComponent();
            _uiReady = true;
            // Both the panels and the view title hold text translated through
            // LocalizationManager.Tr when they are built, so a language change has to rebuild and
            // repaint them.
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                RebuildPreviewPanels();
                RepaintViewTitle();
            });
            // Runs after every named element exists; it also starts the single background fetch of
            // the user's own profile.
            InitializePreview();
        }

        /// <summary>Put one panel shell around content: rounded corners, padding,
        /// gap, accent on hover and the on-card section menu.</summary>
        // Every panel goes inside one scroller, so a panel that runs taller
        // than the board scrolls instead of stretching the rows and dragging
        // the small panels down with it.
        private FrameworkElement BuildPanelShell(
            UIElement content, ProfilePanelKind kind,
            PublicProfileCustomization design, bool interactive)
        {
            // The card's fill and idle border are fixed dark brushes. Only the corner radius,
            // padding and margin follow the design, through bindings, so they can track later
            // changes to those design properties without rebuilding the shell.
            Border card = new()
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x0B, 0x0B, 0x0B)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A)),
                BorderThickness = new Thickness(1),
            };
            Bind(card, Border.CornerRadiusProperty, design, nameof(PublicProfileCustomization.PanelCorner));
            Bind(card, Border.PaddingProperty, design, nameof(PublicProfileCustomization.PanelPadding));
            Bind(card, FrameworkElement.MarginProperty, design, nameof(PublicProfileCustomization.PanelGap));

            // The idle brush is captured before the hover handlers are attached so MouseLeave
            // restores it. The accent is read from design.AccentBrush at each hover, so a new
            // accent shows on the next hover.
            System.Windows.Media.Brush idle = card.BorderBrush;
            card.MouseEnter += (_, _) =>
            {
                card.BorderBrush = design.AccentBrush;
                if (interactive) card.Cursor = Cursors.Hand;
            };
            card.MouseLeave += (_, _) => card.BorderBrush = idle;
            // Only interactive shells get the hand cursor and the right-click section menu;
            // visitor shells keep the hover accent and nothing else.
            if (interactive)
            {
                card.MouseRightButtonUp += (_, e) =>
                {
                    ProfileMenus.Show(BuildPanelMenu(kind), card);
                    // Marking the click handled stops ancestor right-click handlers from opening
                    // their own menu on top of this one.
                    e.Handled = true;
                };
            }

            // The gloss sits OUTSIDE the scroller so it frames the panel rather
            // than scrolling away with its content.
            Grid shell = new();

            // Only the vertical bar is set, so the content is not scrolled sideways and lays out
            // to the panel's width.
            ScrollViewer scroll = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content,
            };
            EvmeRen.Helpers.BubbleScrollBehavior.SetBubble(scroll, true);
            shell.Children.Add(scroll);

            // The top-edge catch-light: a faint one-pixel line just inside the
            // top edge, inset from the corners.
            double corner = design.PanelPadding.Top - 2;
            // The negative top margin cancels most of the card padding. For example, with
            // PanelPadding.Top 12, corner is 10 and the line sits 2 pixels below the card's inner
            // edge. The padding is read once here, so a later padding change moves the line only
            // when the shell is rebuilt.
            shell.Children.Add(new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, -corner, 6, 0),
                Opacity = 0.10,
                IsHitTestVisible = false,
                Background = System.Windows.Media.Brushes.White,
            });

            // The outer card is what callers receive; RebuildPreviewPanels puts the panel kind in
            // its Tag, and OnPanelsDragged reads it back from there.
            card.Child = shell;
            return card;
        }

        /// <summary>The oil-bottle menu: the moves that don't warp the layout.</summary>
        private ContextMenu BuildPanelMenu(ProfilePanelKind kind)
        {
            // Every action edits the shared live customization rather than the design passed to
            // the shell. That matches how the menu is used, because it is only attached to
            // interactive owner shells.
            PublicProfileCustomization design = PublicProfileCustomization.Current;
            ContextMenu menu = ProfileMenus.New();

            // Opens the Edit tab at the rail section returned by RailTagFor; Links and Embeds both
            // land on "Links".
            menu.Items.Add(ProfileMenus.Item("✏", string.Format(LocalizationManager.Tr("EDIT {0}"), PanelName(kind)), () =>
                JumpToSection(RailTagFor(kind))));
            menu.Items.Add(ProfileMenus.Sep());

            menu.Items.Add(ProfileMenus.Item("⬅", "MOVE IT BACK",
                () => design.MovePanel(kind, -1)));
            menu.Items.Add(ProfileMenus.Item("➡", "MOVE IT FORWARD",
                () => design.MovePanel(kind, 1)));
            menu.Items.Add(ProfileMenus.Item("👁", "HIDE THIS PANEL",
                () => design.SetPanelVisible(kind, false)));
            menu.Items.Add(ProfileMenus.Sep());

            // Each Choice's checked flag is evaluated when the menu is built. A new menu is built
            // on every right-click, so the marks reflect the design at that moment.
            MenuItem corners = ProfileMenus.Sub("▣", "CORNERS");
            corners.Items.Add(ProfileMenus.Choice("CUT",
                design.CornerStyle == ProfileCornerStyle.Cut,
                () => design.CornerStyle = ProfileCornerStyle.Cut));
            corners.Items.Add(ProfileMenus.Choice("ROUNDED",
                design.CornerStyle == ProfileCornerStyle.Rounded,
                () => design.CornerStyle = ProfileCornerStyle.Rounded));
            corners.Items.Add(ProfileMenus.Choice("SQUARE",
                design.CornerStyle == ProfileCornerStyle.Square,
                () => design.CornerStyle = ProfileCornerStyle.Square));
            menu.Items.Add(corners);

            MenuItem density = ProfileMenus.Sub("▤", "SPACING");
            density.Items.Add(ProfileMenus.Choice("TIGHT",
                design.Density == ProfileDensity.Compact,
                () => design.Density = ProfileDensity.Compact));
            density.Items.Add(ProfileMenus.Choice("ROOMY",
                design.Density == ProfileDensity.Comfortable,
                () => design.Density = ProfileDensity.Comfortable));
            menu.Items.Add(density);

            MenuItem accent = ProfileMenus.Sub("🎨", "ACCENT COLOR");
            // The current accent is found by equality with design.AccentColor, so a colour that is
            // not among AccentChoices leaves every entry unchecked.
            foreach (var (nm, color) in ProfileMenus.AccentChoices())
            {
                bool now = design.AccentColor == color;
                accent.Items.Add(ProfileMenus.Choice(nm, now, () => design.AccentColor = color));
            }
            menu.Items.Add(accent);

            menu.Items.Add(ProfileMenus.Sep());
            // Panel order and visibility for all panels are set in the Layout section, beyond the
            // one-step moves above.
            menu.Items.Add(ProfileMenus.Item("▦", "PANEL ORDER AND PRIVACY", () =>
                JumpToSection("Layout")));

            return menu;
        }

        private static string PanelName(ProfilePanelKind kind) =>
            LocalizationManager.Tr(PanelNameEnglish(kind));

        /// <summary>
        /// Any kind without its own arm, Identity included, falls to "ACTIVITY"; the English text
        /// is also the key PanelName passes to Tr.
        /// </summary>
        private static string PanelNameEnglish(ProfilePanelKind kind) => kind switch
        {
            ProfilePanelKind.Battlestation => "RIG",
            ProfilePanelKind.Mastery => "GLOBAL MASTERY",
            ProfilePanelKind.HallOfFame => "HALL OF FAME",
            ProfilePanelKind.Spotlight => "SPOTLIGHT",
            ProfilePanelKind.Links => "LINKS",
            ProfilePanelKind.Embeds => "VIDEOS",
            _ => "ACTIVITY",
        };

        /// <summary>
        /// Returns the tag string that ApplySection compares against. Embeds shares "Links", and
        /// any kind without its own arm, Identity included, goes to "Activity".
        /// </summary>
        private static string RailTagFor(ProfilePanelKind kind) => kind switch
        {
            ProfilePanelKind.Battlestation => "Rig",
            ProfilePanelKind.Mastery => "Mastery",
            ProfilePanelKind.HallOfFame => "HallOfFame",
            ProfilePanelKind.Spotlight => "Spotlight",
            ProfilePanelKind.Links => "Links",
            ProfilePanelKind.Embeds => "Links",
            _ => "Activity",
        };

        /// <summary>
        /// The binding names its Source directly, so the target element does not need a DataContext
        /// for it to resolve.
        /// </summary>
        private static void Bind(DependencyObject target, DependencyProperty property, object source, string path)
        {
            System.Windows.Data.BindingOperations.SetBinding(target, property,
                new System.Windows.Data.Binding(path) { Source = source });
        }

        /// <summary>
        /// English text of the note panels show while the own profile is missing; null once a
        /// profile is loaded. It is kept in English so OwnProfileNote can translate it into the
        /// language that is current at each rebuild.
        /// </summary>
        private string _ownProfileNoteEnglish = "Loading your profile...";

        /// <summary>
        /// A null or empty note yields null, which the panels receive as no note at all.
        /// </summary>
        private string OwnProfileNote =>
            string.IsNullOrEmpty(_ownProfileNoteEnglish) ? null : LocalizationManager.Tr(_ownProfileNoteEnglish);

        private void InitializePreview()
        {
            if (!_previewHooked)
            {
                // Both handlers run on every layout change, the rebuild first, because multicast
                // handlers run in the order they were added.
                PublicProfileCustomization.Current.LayoutChanged += RebuildPreviewPanels;
                // The moment a publish lands, the studio's passport restyles
                // itself and the pill clears in the same beat.
                PublicProfileCustomization.Current.LayoutChanged += ApplyPublishState;
                if (PanelHost != null) PanelHost.OrderChanged += OnPanelsDragged;
                // Published can be raised away from the UI thread; OnDesignPublished moves itself
                // onto the dispatcher.
                PublicProfileAutoSave.Published += OnDesignPublished;
                _previewHooked = true;
            }
            // The first draw happens with _ownProfile still null; LoadOwnProfileAsync repeats
            // these same three redraws when the fetch ends.
            ApplyPreviewHeroBand();
            RebuildPreviewPanels();
            ApplyPublishState();
            BeginLoadOwnProfile();
        }

        /// <summary>
        /// The studio's own passport is drawn from the one live customization
        /// and the user's own profile as last read from the community service.
        /// </summary>
        private void ApplyPreviewHeroBand()
        {
            // Nothing happens before the named element exists; the band always shows the live
            // design marked as the user's own.
            if (PreviewHeroBand == null) return;
            PreviewHeroBand.Design = PublicProfileCustomization.Current;
            PreviewHeroBand.IsOwnProfile = true;
            PreviewHeroBand.Player = _ownProfile;
        }

        /// <summary>Fired the first time the studio is opened this session;
        /// the page caches afterward, so this doesn't loop.</summary>
        private void BeginLoadOwnProfile()
        {
            if (_ownProfileRequested) return;
            _ownProfileRequested = true;
            _ = LoadOwnProfileAsync();
        }

        /// <summary>
        /// Asks the community service for how the user's own profile reads to
        /// someone else. The fetch can be slow and the studio is usable before
        /// it lands.
        /// </summary>
        private async System.Threading.Tasks.Task LoadOwnProfileAsync()
        {
            // English reason no profile was loaded; it stays null on success.
            string failureEnglish = null;
            try
            {
                // Both services come from App.Services; a missing cache, an empty PublicId or a
                // missing client is treated as not signed in.
                var cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
                string publicId = cache?.Current?.PublicId;
                var publicProfileClient = App.Services?.GetService<EvmeRen.Services.Server.PublicProfileClient>();
                if (string.IsNullOrWhiteSpace(publicId) || publicProfileClient == null)
                {
                    failureEnglish = "Sign in to see your profile the way other players see it.";
                }
                else
                {
                    // The await resumes on the UI thread that started it, so the field writes and
                    // redraws below run there.
                    PublicProfile profile = await publicProfileClient.FetchAsync(publicId);
                    if (profile == null)
                    {
                        failureEnglish = "Your profile could not be read just now. Please try again in a moment.";
                    }
                    else
                    {
                        _ownProfile = profile;
                    }
                }
            }
            catch
            {
                // Any exception becomes the retry message and is not rethrown, which matters
                // because BeginLoadOwnProfile discards the task.
                failureEnglish = "Your profile could not be read just now. Please try again in a moment.";
            }

            // A profile from an earlier success survives a later failed attempt: after
            // RefreshOwnProfile fails, _ownProfile is still set, so the note is cleared rather
            // than replaced.
            _ownProfileNoteEnglish = _ownProfile != null ? null : failureEnglish;
            ApplyPreviewHeroBand();
            RebuildPreviewPanels();
            ApplyPublishState();
        }

        /// <summary>
        /// Lets the page fetch the user's own profile again, e.g. when the
        /// first fetch came too early.
        /// </summary>
        internal void RefreshOwnProfile()
        {
            // Clearing the flag first is what lets BeginLoadOwnProfile start a new fetch;
            // overlapping fetches each write _ownProfile and the note as they finish.
            _ownProfileRequested = false;
            BeginLoadOwnProfile();
        }

        /// <summary>
        /// The saved JSON that everyone else sees. A publish this session wins;
        /// otherwise the last design the passport service read comes back.
        /// </summary>
        private string _publishedJson;

        private void ApplyPublishState()
        {
            // Nothing happens before the named element exists.
            if (UnpublishedPill == null) return;

            bool unpublished = false;
            try
            {
                // A publish this session wins over the fetched profile's JSON; with neither known
                // there is nothing to compare, so the pill stays hidden.
                string live = _publishedJson ?? _ownProfile?.CustomizationJson;
                if (live != null)
                {
                    // CaptureJson gives the current design; for example, "{ \"a\": 1 }" and
                    // "{\"a\":1}" count as the same design after Normalize.
                    string current = PublicProfileStore.CaptureJson();
                    unpublished = !SameDesign(current, live);
                }
            }
            catch
            {
                // Any failure while capturing or comparing hides the pill rather than showing it.
                unpublished = false;
            }

            UnpublishedPill.Visibility = unpublished ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDesignPublished(string json)
        {
            Application app = Application.Current;
            // Called off the UI thread, it re-posts itself to the dispatcher and returns; the
            // re-posted call passes this check and does the work.
            if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(() => OnDesignPublished(json));
                return;
            }
            _publishedJson = json;
            ApplyPublishState();
        }

        /// <summary>
        /// Two null or blank strings both normalize to empty and compare as equal.
        /// </summary>
        private static bool SameDesign(string a, string b)
        {
            // Whitespace differences between the two serializations don't count.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }

        private void RebuildPreviewPanels()
        {
            // The named element may not exist yet; then there is nothing to rebuild.
            if (PanelHost == null) return;
            // While a drag commit is being written through, the board already
            // shows the new order and its containers are the right ones - a
            // rebuild here would destroy them under the drag.
            if (_committingDraggedOrder) return;
            // The board is rebuilt from scratch each time, so every shell and panel is new and
            // reflects the current _ownProfile and note.
            PanelHost.Children.Clear();
            PublicProfileCustomization d = PublicProfileCustomization.Current;

            // The identity passport is its own band above this grid, so it is
            // dropped here together with anything hidden.
            List<ProfilePanelKind> visible = new();
            // Order comes only from PanelOrder: listed kinds that are hidden are skipped, and
            // kinds absent from the list never appear.
            foreach (ProfilePanelKind kind in d.PanelOrder)
            {
                if (kind == ProfilePanelKind.Identity) continue;
                if (!d.IsPanelVisible(kind)) continue;
                visible.Add(kind);
            }

            if (visible.Count == 0)
            {
                // Nothing else to show: the page is still a page, so it keeps the
                // passport and points the visitor to where their panels come from.
                PanelHost.Columns = 1;
                // This fallback shell gets no Tag, so a drag involving it yields no kinds and
                // OnPanelsDragged writes nothing.
                PanelHost.Children.Add(BuildPanelShell(
                    new ProfilePublicPanel(ProfilePanelKind.Identity, _ownProfile, d, OwnProfileNote),
                    ProfilePanelKind.Identity, d, interactive: true));
                return;
            }

            // Native three-up grid.
            PanelHost.Columns = 3;
            for (int i = 0; i < visible.Count; i++)
            {
                ProfilePanelKind kind = visible[i];
                FrameworkElement shell = BuildPanelShell(BuildPanelContent(kind), kind, d, interactive: true);
                // The kind in Tag is how OnPanelsDragged maps dragged elements back to panel
                // kinds.
                shell.Tag = kind;
                PanelHost.Children.Add(shell);
            }
        }

        private void OnPanelsDragged(System.Collections.Generic.IReadOnlyList<UIElement> newOrder)
        {
            var visible = new System.Collections.Generic.List<ProfilePanelKind>(newOrder.Count);
            foreach (var element in newOrder)
            {
                // Elements without a panel-kind Tag are skipped, so only real panels reach
                // SetVisibleOrder.
                if (element is FrameworkElement fe && fe.Tag is ProfilePanelKind kind)
                    visible.Add(kind);
            }
            // An empty list writes nothing, which keeps a drag made only of untagged shells from
            // clearing the order.
            if (visible.Count == 0) return;

            // Guard the write so the model's LayoutChanged event doesn't tear
            // the live board down and rebuild it under the user's cursor - the
            // drag already shows the new order.
            _committingDraggedOrder = true;
            // The finally clears the flag even if SetVisibleOrder throws; a flag left set would
            // block every later rebuild.
            try { PublicProfileCustomization.Current.SetVisibleOrder(visible); }
            finally { _committingDraggedOrder = false; }
        }

        /// <summary>
        /// The panel captures _ownProfile and the note as they are now; later changes show only
        /// after the next rebuild.
        /// </summary>
        private UIElement BuildPanelContent(ProfilePanelKind kind)
            => new ProfilePublicPanel(kind, _ownProfile, PublicProfileCustomization.Current, OwnProfileNote);

        internal string CurrentReturnPage => _returnPage;

        internal void ShowOtherProfile(PublicProfile profile, string returnPage)
        {
            // A null profile leaves the page exactly as it was.
            if (profile == null) return;
            _returnPage = string.IsNullOrWhiteSpace(returnPage) ? "Rankings" : returnPage;

            // Someone else's profile is a READ-ONLY view: exactly what the
            // community sees, with no move-it-back menu.
            MainWindow main = Window.GetWindow(this) as MainWindow;
            // With no main window or an empty id, _viewingSelf is false and the page treats the
            // profile as someone else's.
            string own = main?.AccountDisplayVm?.PublicId ?? string.Empty;
            _viewingSelf = !string.IsNullOrWhiteSpace(own)
                           && string.Equals(profile.PublicId, own, StringComparison.OrdinalIgnoreCase);
            // All owner chrome and both owner roots are collapsed before the visitor content is
            // built.
            OwnerTitle.Visibility = Visibility.Collapsed;
            OwnerTabs.Visibility = Visibility.Collapsed;
            OwnerActions.Visibility = Visibility.Collapsed;
            EditRoot.Visibility = Visibility.Collapsed;
            PreviewRoot.Visibility = Visibility.Collapsed;

            // Stored before RepaintViewTitle, which reads it.
            _viewedProfile = profile;
            RepaintViewTitle();

            // The visitor board is built first and only then made visible.
            BuildOtherProfile(profile);
            ViewHeader.Visibility = Visibility.Visible;
            ViewRoot.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the viewed player's name in the header, or the localized
        /// word "Player" when the profile carries no name.
        /// </summary>
        private void RepaintViewTitle()
        {
            // Does nothing in owner mode or before the named element exists.
            if (ViewTitle == null || _viewedProfile == null) return;
            ViewTitle.Text = string.IsNullOrWhiteSpace(_viewedProfile.DisplayName)
                             ? LocalizationManager.Tr("Player")
                             : _viewedProfile.DisplayName;
        }

        private void BuildOtherProfile(PublicProfile profile)
        {
            // The profile's own saved design drives the view; when FromJson returns null, the
            // shared defaults are used instead.
            PublicProfileCustomization design =
                EvmeRen.Services.Profile.PublicProfileStore.FromJson(profile.CustomizationJson)
                ?? PublicProfileCustomization.Defaults;

            ViewHeroBand.Design = design;
            ViewHeroBand.Player = profile;
            // BuildVisitorPageBackgroundMenu reads this DataContext back to decide whether to
            // offer a report.
            if (ViewRoot != null) ViewRoot.DataContext = design;

            if (ViewPanelHost == null) return;
            // Visitors cannot drag panels around.
            ViewPanelHost.AllowReorder = false;
            ViewPanelHost.Children.Clear();

            // A restricted profile shows only the Identity panel, whatever its visibility settings
            // say.
            if (profile.Restricted)
            {
                ViewPanelHost.Columns = 1;
                ViewPanelHost.Children.Add(BuildPanelShell(
                    new ProfilePublicPanel(ProfilePanelKind.Identity, profile, design, null,
                                           visitorView: true, isSelf: _viewingSelf),
                    ProfilePanelKind.Identity, design, interactive: false));
                return;
            }

            var visible = new System.Collections.Generic.List<ProfilePanelKind>();
            foreach (ProfilePanelKind kind in design.PanelOrder)
            {
                if (kind == ProfilePanelKind.Identity) continue;
                if (!design.IsPanelVisible(kind)) continue;
                visible.Add(kind);
            }

            if (visible.Count == 0)
            {
                // The visitor's page is still a real page - the passport is on
                // it either way.
                ViewPanelHost.Columns = 1;
                ViewPanelHost.Children.Add(BuildPanelShell(
                    new ProfilePublicPanel(ProfilePanelKind.Identity, profile, design, null,
                                           visitorView: true, isSelf: _viewingSelf),
                    ProfilePanelKind.Identity, design, interactive: false));
                return;
            }

            // Native three-up grid, the studio preview's shape.
            ViewPanelHost.Columns = 3;
            // Every visitor shell is non-interactive, so it has no section menu.
            foreach (ProfilePanelKind kind in visible)
            {
                var panel = new ProfilePublicPanel(kind, profile, design, null,
                                                   visitorView: true, isSelf: _viewingSelf);
                ViewPanelHost.Children.Add(BuildPanelShell(panel, kind, design, interactive: false));
            }
        }

        internal void ShowOwnProfile()
        {
            ViewHeader.Visibility = Visibility.Collapsed;
            ViewRoot.Visibility = Visibility.Collapsed;
            _viewingSelf = false;
            _viewedProfile = null;

            // Back to their own passport.
            ViewHeroBand.Player = null;
            ViewHeroBand.Design = PublicProfileCustomization.Current;
            // The null check allows for a missing named element; otherwise the visitor's panels
            // are dropped.
            ViewPanelHost?.Children.Clear();

            OwnerTitle.Visibility = Visibility.Visible;
            OwnerTabs.Visibility = Visibility.Visible;
            OwnerActions.Visibility = Visibility.Visible;
            // Always returns the owner to the Edit tab; ShowEdit does nothing while _uiReady is
            // false.
            ShowEdit(true);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Uses the application's main window rather than the window hosting this page.
            MainWindow main = Application.Current?.MainWindow as MainWindow;
            main?.ReturnFromPlayerProfile(_returnPage);
        }

        // ------------------------------------------------------------
        // Right-click page-background menu on the visitor side. The
        // backdrop comes from the PublicProfileCustomization read from
        // the service JSON above.
        // ------------------------------------------------------------
        private void ViewRoot_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Your own page gets no menu here; someone else's image backdrop
            // gets a narrow menu with the report action.
            ContextMenu menu = BuildVisitorPageBackgroundMenu();
            // An empty menu leaves the click unhandled and shows nothing.
            if (menu.Items.Count == 0) return;
            ProfileMenus.Show(menu, ViewRoot);
            e.Handled = true;
        }

        /// <summary>
        /// "REPORT THIS PHOTO" for someone else's profile backdrop, filed
        /// against the profile being viewed and the exact image shown. Their
        /// own backdrop is a setting, not a report target: no menu offered.
        /// </summary>
        private ContextMenu BuildVisitorPageBackgroundMenu()
        {
            ContextMenu menu = ProfileMenus.New();
            // A missing DataContext or player means no visitor profile is shown, so an empty menu
            // comes back.
            var design = ((FrameworkElement)ViewRoot)?.DataContext as PublicProfileCustomization;
            var profile = ViewHeroBand?.Player;
            if (design == null || profile == null) return menu;
            // Reference equality with the live customization or a matching account id both mean
            // the user's own page.
            if (design == PublicProfileCustomization.Current || _viewingSelf) return menu; // your own page
            if (design.BackgroundMode != ProfileBackgroundMode.Image) return menu;

            string imageUrl = design.BackgroundImageUrl ?? string.Empty;
            if (string.IsNullOrWhiteSpace(imageUrl)) return menu;

            var item = ProfileMenus.Item("🚩", "REPORT THIS PHOTO", () => ReportPageBackground(imageUrl));
            string reportedPublicId = ViewHeroBand?.Player?.PublicId;
            // HasReported is keyed by kind, profile id and image URL, so a different image on the
            // same profile can be reported again.
            bool alreadyReported = Services.Social.ReportGate.Instance.HasReported(
                EvmeRen.Models.Social.ReportTargetKind.ProfileBackground,
                publicId: reportedPublicId, contentUrl: imageUrl);
            // Already reported takes precedence over reporting being disabled; in both cases the
            // item stays visible but disabled.
            if (alreadyReported)
            {
                item.Header = "🚩  " + Services.Social.ReportGate.AlreadyReportedLabel(
                    EvmeRen.Models.Social.ReportTargetKind.ProfileBackground);
                item.IsEnabled = false;
            }
            else if (!Services.Social.ReportGate.Instance.CanReport)
            {
                item.IsEnabled = false;
                item.ToolTip = Services.Social.ReportGate.ReportingDisabledLabel();
            }
            menu.Items.Add(item);
            return menu;
        }

        private void ReportPageBackground(string imageUrl)
        {
            // The player is read again when the report is made, not when the menu was built.
            var player = ViewHeroBand?.Player;
            if (player == null || string.IsNullOrWhiteSpace(imageUrl)) return;
            var owner = Window.GetWindow(this);
            // With no hosting window there is nothing to own the report flow, so nothing is filed.
            if (owner == null) return;

            var req = new EvmeRen.Models.Social.ReportRequest
            {
                Kind = EvmeRen.Models.Social.ReportTargetKind.ProfileBackground,
                OffenderPublicId = player.PublicId,
                OffenderDisplayName = player.DisplayName,
                OffenderAvatarUrl = player.AvatarPath,
                ContentUrl = imageUrl,
                SurfaceLabel = LocalizationManager.Tr("Their profile background picture"),
            };
            // The report flow is started without awaiting it; the handler returns at once.
            Helpers.Social.ReportFlow.ReportAsync(owner, req);
        }

        private void TabEdit_Click(object sender, RoutedEventArgs e) => ShowEdit(true);

        private void TabPreview_Click(object sender, RoutedEventArgs e) => ShowEdit(false);

        private void ShowEdit(bool edit)
        {
            // Ignores calls made before the UI is ready.
            if (!_uiReady) return;
            TabEdit.IsChecked = edit;
            TabPreview.IsChecked = !edit;
            EditRoot.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
            PreviewRoot.Visibility = edit ? Visibility.Collapsed : Visibility.Visible;
            // Reset is offered only on the Edit tab.
            ResetButton.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
            // Switching to Preview refreshes the pill, because edits may have changed the design.
            if (!edit) ApplyPublishState();
        }

        private void Rail_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady || _railSyncing) return;
            // The tag comes from the clicked element's Tag and has to match one of the strings
            // ApplySection compares against.
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            SelectSection(tag);
        }

        private void SelectSection(string tag)
        {
            if (_railSyncing) return;
            // The finally clears the guard even if ApplySection throws, so the rail does not stay
            // locked.
            _railSyncing = true;
            try { ApplySection(tag); }
            finally { _railSyncing = false; }
        }

        private void ApplySection(string tag)
        {
            // Each rail button and section pairs with one tag; an unknown tag unchecks every
            // button and hides every section.
            RailIdentity.IsChecked = tag == "Identity";
            RailRig.IsChecked = tag == "Rig";
            RailMastery.IsChecked = tag == "Mastery";
            RailHallOfFame.IsChecked = tag == "HallOfFame";
            RailSpotlight.IsChecked = tag == "Spotlight";
            RailActivity.IsChecked = tag == "Activity";
            RailBackground.IsChecked = tag == "Background";
            RailLinks.IsChecked = tag == "Links";
            RailLayout.IsChecked = tag == "Layout";

            SectionIdentity.Visibility = Vis(tag == "Identity");
            SectionRig.Visibility = Vis(tag == "Rig");
            SectionMastery.Visibility = Vis(tag == "Mastery");
            SectionHallOfFame.Visibility = Vis(tag == "HallOfFame");
            SectionSpotlight.Visibility = Vis(tag == "Spotlight");
            SectionActivity.Visibility = Vis(tag == "Activity");
            SectionBackground.Visibility = Vis(tag == "Background");
            SectionLinks.Visibility = Vis(tag == "Links");
            SectionLayout.Visibility = Vis(tag == "Layout");
        }

        internal void JumpToSection(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            // Switches to the Edit tab first so the selected section is actually on screen.
            ShowEdit(true);
            SelectSection(tag);
        }

        private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        private void PreviewSurface_RightClick(object sender, MouseButtonEventArgs e)
        {
            PublicProfileCustomization design = PublicProfileCustomization.Current;
            ContextMenu menu = ProfileMenus.New();

            // Each background mode is a Choice whose check mark reflects the mode when the menu
            // opens.
            menu.Items.Add(ProfileMenus.Choice("APP DEFAULT BACKGROUND",
                design.BackgroundMode == ProfileBackgroundMode.Default,
                () => design.BackgroundMode = ProfileBackgroundMode.Default));
            menu.Items.Add(ProfileMenus.Choice("ONE FLAT COLOR",
                design.BackgroundMode == ProfileBackgroundMode.Solid,
                () => design.BackgroundMode = ProfileBackgroundMode.Solid));
            menu.Items.Add(ProfileMenus.Choice("TWO-COLOR FADE",
                design.BackgroundMode == ProfileBackgroundMode.Gradient,
                () => design.BackgroundMode = ProfileBackgroundMode.Gradient));
            menu.Items.Add(ProfileMenus.Sep());

            menu.Items.Add(ProfileMenus.Item("📷", "USE MY OWN PICTURE", () =>
            {
                // Cancelling the picker leaves the design untouched.
                string picked = ProfileImagePicker.Pick();
                if (string.IsNullOrEmpty(picked)) return;
                design.BackgroundImagePath = picked;
                design.BackgroundMode = ProfileBackgroundMode.Image;
                // The picture is shared in the background without awaiting; the local path and
                // mode are already set.
                _ = ProfileImageSharing.ShareQuietlyAsync("background", picked);
            }));

            if (design.BackgroundMode == ProfileBackgroundMode.Image)
            {
                MenuItem dim = ProfileMenus.Sub("◐", "DARKEN THE PICTURE");
                // Each click moves the darkening by 0.1; limits, if any, are left to the
                // BackgroundDim property.
                dim.Items.Add(ProfileMenus.Item("+", "MORE", () => design.BackgroundDim += 0.1));
                dim.Items.Add(ProfileMenus.Item("–", "LESS", () => design.BackgroundDim -= 0.1));
                menu.Items.Add(dim);
            }

            menu.Items.Add(ProfileMenus.Sep());
            menu.Items.Add(ProfileMenus.Item("✏", "OPEN THE BACKGROUND EDITOR",
                () => JumpToSection("Background")));

            // The menu is anchored to PreviewSurface and the click is marked handled.
            ProfileMenus.Show(menu, PreviewSurface);
            e.Handled = true;
        }
        // ------------------------------------------------------------
        // Dark-themed yes/no prompt used by the Edit Profile reset.
        // ------------------------------------------------------------
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                Localize("This puts every part of your profile back to the way it started - your colors, your pictures, your links and the order of your panels. It saves straight away and cannot be undone."),
                Localize("Start your profile over?"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only Yes goes on; No or closing the box leaves the profile unchanged.
            if (answer != MessageBoxResult.Yes) return;
            PublicProfileCustomization.Current.ResetToDefaults();
            // After a reset the rail returns to the Identity section.
            SelectSection("Identity");
        }

        internal static string Normalize(string s)
        {
            // Null, empty and whitespace-only strings all become empty.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            // Every whitespace character is dropped, including any inside string values; for
            // example, "{ \"a\": 1 }" becomes "{\"a\":1}".
            foreach (char c in s) if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Shorthand for LocalizationManager.Tr, used by the reset prompt.
        /// </summary>
        internal static string Localize(string s) => LocalizationManager.Tr(s);
    }
}
