/*
 * Builds and shows the band's right-click menus, which differ for the owner and for a visitor. The
 * owner's menu is built fresh on every right-click, so checks and radio choices reflect the
 * current Design, and its actions write straight to Design properties for the band to re-render. A
 * visitor's menus hold only report items, each gated by ReportGate as already reported, disabled
 * or active. Clicking an active report item runs ReportImage or ReportTagline. These build a
 * ReportRequest and pass it, with the hosting window, to ReportFlow. Any page navigation goes
 * through the nearest PublicProfilePage found up the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Profile;
using EvmeRen.Models.Social;
using EvmeRen.Helpers.Profile;
using EvmeRen.Helpers.Social;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Social;
using EvmeRen.Views.Pages;

namespace EvmeRen.Controls.PublicProfile;

public partial class ProfileHeroBand
{
    // ── Right-click menus ──────────────────────────────────────────────

    private void ShowMenu(ContextMenu menu, UIElement target) => ProfileMenus.Show(menu, target);

    /// <summary>
    /// A visitor menu with no items, such as on the viewer's own profile or one with no header
    /// picture or tagline, is not shown and the event is left unhandled. The owner's menu is always
    /// shown.
    /// </summary>
    private void OpenBandMenu(object sender, MouseButtonEventArgs e)
    {
        if (IsViewingOther)
        {
            var menu = BuildVisitorBandMenu();
            if (menu.Items.Count == 0) return;
            ShowMenu(menu, BandRoot);
            e.Handled = true;
        }
        else
        {
            ShowMenu(BuildBandMenu(), BandRoot);
            e.Handled = true;
        }
    }

    private void OpenAvatarMenu(object sender, MouseButtonEventArgs e)
    {
        // The owner gets no avatar menu. The event stays unhandled and continues routing.
        if (!IsViewingOther) return;
        var menu = BuildVisitorAvatarMenu();
        if (menu.Items.Count == 0) return;
        ShowMenu(menu, AvatarBox);
        e.Handled = true;
    }

    private ContextMenu BuildBandMenu()
    {
        // The design instance is captured when the menu is built, so the item actions write to
        // that same object even if Design is replaced while the menu is open.
        var design = Design;
        var menu = ProfileMenus.New();

        menu.Items.Add(ProfileMenus.Item("🖼", "CHANGE HEADER PICTURE", () =>
        {
            // An empty path means the picker was cancelled, and nothing changes.
            string path = ProfileImagePicker.Pick();
            if (string.IsNullOrEmpty(path)) return;
            design.BannerImagePath = path;
            // Not awaited: the header change is already applied locally, and sharing runs on its
            // own.
            ProfileImageSharing.ShareQuietlyAsync("banner", path);
        }));
        // Removal is offered only when a local path or a URL is set.
        if (!string.IsNullOrWhiteSpace(design.BannerImagePath) || !string.IsNullOrWhiteSpace(design.BannerImageUrl))
        {
            menu.Items.Add(ProfileMenus.Item("✖", "REMOVE HEADER PICTURE", () =>
            {
                design.BannerImagePath = string.Empty;
                design.BannerImageUrl = string.Empty;
                // Both local fields are cleared first so the band updates at once, and the server
                // deletion is not awaited.
                _ = ProfileImageUploadService.DeleteAsync("banner");
            }));
        }

        menu.Items.Add(ProfileMenus.Sep());

        var name = ProfileMenus.Sub("↕", "NAME SIZE");
        // These are the same 0.08 steps as the name-size popup buttons.
        name.Items.Add(ProfileMenus.Item("+", "BIGGER", () => design.NameScale += 0.08));
        name.Items.Add(ProfileMenus.Item("–", "SMALLER", () => design.NameScale -= 0.08));
        name.Items.Add(ProfileMenus.Sep());
        name.Items.Add(ProfileMenus.Item("↺", "RESET TO NORMAL", () => design.NameScale = 1.0));
        menu.Items.Add(name);

        var width = ProfileMenus.Sub("↔", "HEADER WIDTH");
        // Steps of 0.10. ApplyBandWidth treats anything at or above 0.999 as full width and keeps
        // the band at least 280 wide.
        width.Items.Add(ProfileMenus.Item("←", "NARROWER", () => design.HeroWidthFraction -= 0.10));
        width.Items.Add(ProfileMenus.Item("→", "WIDER", () => design.HeroWidthFraction += 0.10));
        width.Items.Add(ProfileMenus.Sep());
        // Shown as checked within ±0.02 of one half, so a dragged 0.51 still counts. "Full width"
        // uses the same 0.999 threshold as ApplyBandWidth.
        width.Items.Add(ProfileMenus.Choice("HALF THE PAGE", Math.Abs(design.HeroWidthFraction - 0.50) < 0.02,
            () => design.HeroWidthFraction = 0.50));
        width.Items.Add(ProfileMenus.Choice("FULL WIDTH", design.HeroWidthFraction >= 0.999,
            () => design.HeroWidthFraction = 1.00));
        menu.Items.Add(width);

        menu.Items.Add(ProfileMenus.Sep());
        // Each check item passes its new state to the callback, which stores it on the design.
        menu.Items.Add(ProfileMenus.Check("SHOW RANK BADGE", design.ShowRankBadge, on => design.ShowRankBadge = on));
        menu.Items.Add(ProfileMenus.Check("SHOW LEVEL", design.ShowLevel, on => design.ShowLevel = on));
        menu.Items.Add(ProfileMenus.Check("SHOW PLATFORMS", design.ShowPlatforms, on => design.ShowPlatforms = on));
        menu.Items.Add(ProfileMenus.Check("SHOW ONLINE DOT", design.ShowPresence, on => design.ShowPresence = on));

        var size = ProfileMenus.Sub("◈", "BADGE SIZE");
        size.Items.Add(ProfileMenus.Choice("SMALL", design.BadgeSize == ProfileBadgeSize.Small,
            () => design.BadgeSize = ProfileBadgeSize.Small));
        size.Items.Add(ProfileMenus.Choice("MEDIUM", design.BadgeSize == ProfileBadgeSize.Medium,
            () => design.BadgeSize = ProfileBadgeSize.Medium));
        size.Items.Add(ProfileMenus.Choice("LARGE", design.BadgeSize == ProfileBadgeSize.Large,
            () => design.BadgeSize = ProfileBadgeSize.Large));
        menu.Items.Add(size);

        menu.Items.Add(ProfileMenus.Sep());

        var accent = ProfileMenus.Sub("🎨", "ACCENT COLOR");
        foreach (var (label, color) in ProfileMenus.AccentChoices())
        {
            bool selected = design.AccentColor == color;
            // The deconstructed color is a fresh variable on each iteration, so every item sets
            // its own color rather than the last one.
            accent.Items.Add(ProfileMenus.Choice(label, selected, () => design.AccentColor = color));
        }
        menu.Items.Add(accent);

        menu.Items.Add(ProfileMenus.Sep());
        menu.Items.Add(ProfileMenus.Item("✏", "OPEN THE IDENTITY EDITOR", () =>
        {
            // When the band is not inside a PublicProfilePage the lookup returns null and the item
            // does nothing.
            FindPage()?.JumpToSection("Identity");
        }));

        return menu;
    }

    private PublicProfilePage? FindPage()
    {
        // Walks the visual tree upward from this control and returns the first PublicProfilePage
        // ancestor, or null once the root is passed.
        DependencyObject? current = this;
        while (current != null)
        {
            if (current is PublicProfilePage page) return page;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }


    // ── Visitor reporting ──────────────────────────────────────────────

    private ContextMenu BuildVisitorBandMenu()
    {
        var menu = ProfileMenus.New();
        // Even when IsOwnProfile is false, a player whose id matches the signed-in account gets an
        // empty menu, and OpenBandMenu then shows nothing.
        if (IsSelfProfile()) return menu;

        // These values are read when the menu is built, and the gate checks and the banner report
        // use them.
        string bannerUrl = Design.BannerImageUrl ?? string.Empty;
        string tagline = Design.Tagline ?? string.Empty;
        string? offenderId = Player?.PublicId;

        if (!string.IsNullOrWhiteSpace(bannerUrl))
        {
            menu.Items.Add(BuildVisitorImageItem(ReportTargetKind.ProfileBanner,
                offenderId, bannerUrl,
                () => ReportImage(ReportTargetKind.ProfileBanner, bannerUrl,
                    LocalizationManager.Tr("Their profile header picture"))));
        }

        if (!string.IsNullOrWhiteSpace(tagline))
        {
            // A separator is added only when it would sit between two items.
            if (menu.Items.Count > 0) menu.Items.Add(ProfileMenus.Sep());
            menu.Items.Add(BuildVisitorTextItem("REPORT THIS TAGLINE", offenderId, null, tagline,
                () => ReportTagline()));
        }

        return menu;
    }

    /// <summary>A visitor's report item for an image: an already-reported
    /// item stays in the menu but disabled and relabelled; while reporting
    /// is unavailable it is disabled with an explaining tooltip.</summary>
    private static MenuItem BuildVisitorImageItem(ReportTargetKind kind,
        string? offenderId, string contentUrl, Action onClick)
    {
        // The already-reported check comes first, so a reported photo shows its relabelled entry
        // even while reporting is unavailable.
        bool already = ReportGate.Instance.HasReported(kind, offenderId, null, contentUrl, null);
        if (already)
        {
            // The no-op action keeps the item inert, and its header is overwritten with the
            // "already reported" label.
            var item = ProfileMenus.Item("🚩", "REPORT THIS PHOTO", static () => { });
            item.Header = "🚩  " + ReportGate.AlreadyReportedLabel(kind);
            item.IsEnabled = false;
            return item;
        }
        if (!ReportGate.Instance.CanReport)
        {
            var item = ProfileMenus.Item("🚩", "REPORT THIS PHOTO", static () => { });
            item.IsEnabled = false;
            item.ToolTip = ReportGate.ReportingDisabledLabel();
            return item;
        }
        return ProfileMenus.Item("🚩", "REPORT THIS PHOTO", onClick);
    }

    /// <summary>A visitor's report item for text, with the same
    /// already-reported / disabled handling as <see cref="BuildVisitorImageItem"/>.</summary>
    private static MenuItem BuildVisitorTextItem(string englishLabel,
        string? offenderId, string? contentUrl, string contentText, Action onClick)
    {
        // Text reports are matched on the tagline's text with no content URL, under the
        // ProfileText kind.
        bool already = ReportGate.Instance.HasReported(ReportTargetKind.ProfileText,
            offenderId, null, contentUrl, contentText);
        if (already)
        {
            var item = ProfileMenus.Item("🚩", englishLabel, static () => { });
            item.Header = "🚩  " + ReportGate.AlreadyReportedLabel(ReportTargetKind.ProfileText);
            item.IsEnabled = false;
            return item;
        }
        if (!ReportGate.Instance.CanReport)
        {
            var item = ProfileMenus.Item("🚩", englishLabel, static () => { });
            item.IsEnabled = false;
            item.ToolTip = ReportGate.ReportingDisabledLabel();
            return item;
        }
        return ProfileMenus.Item("🚩", englishLabel, onClick);
    }

    private ContextMenu BuildVisitorAvatarMenu()
    {
        var menu = ProfileMenus.New();
        if (IsSelfProfile()) return menu;

        // The player's avatar path serves as the content URL of the report.
        string avatarUrl = Player?.AvatarPath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(avatarUrl))
        {
            menu.Items.Add(BuildVisitorImageItem(ReportTargetKind.Avatar,
                Player?.PublicId, avatarUrl,
                () => ReportImage(ReportTargetKind.Avatar, avatarUrl,
                    LocalizationManager.Tr("Their profile picture"))));
        }
        return menu;
    }

    /// <summary>True when the shown player is the signed-in account.</summary>
    private bool IsSelfProfile()
    {
        var player = Player;
        var account = Account;
        // A blank account id never matches, so a signed-out or id-less account always counts as
        // not self. Ids compare case-insensitively.
        return player != null && account != null
            && !string.IsNullOrWhiteSpace(account.PublicId)
            && string.Equals(player.PublicId, account.PublicId, StringComparison.OrdinalIgnoreCase);
    }

    private void ReportImage(ReportTargetKind kind, string contentUrl, string surfaceLabel)
    {
        var player = Player;
        // Checked again at click time, since the player may have been cleared after the menu was
        // built.
        if (player == null || string.IsNullOrWhiteSpace(contentUrl)) return;
        // The report flow needs an owner window, and without one the click does nothing.
        var window = Window.GetWindow(this);
        if (window == null) return;
        var request = new ReportRequest
        {
            Kind = kind,
            OffenderPublicId = player.PublicId,
            OffenderDisplayName = player.DisplayName,
            OffenderAvatarUrl = player.AvatarPath,
            ContentUrl = contentUrl,
            SurfaceLabel = surfaceLabel
        };
        _ = ReportFlow.ReportAsync(window, request);
    }

    private void ReportTagline()
    {
        var player = Player;
        // The tagline is read again from Design at click time, not taken from the value captured
        // when the menu was built.
        string tagline = Design.Tagline ?? string.Empty;
        if (player == null || string.IsNullOrWhiteSpace(tagline)) return;
        var window = Window.GetWindow(this);
        if (window == null) return;
        var request = new ReportRequest
        {
            Kind = ReportTargetKind.ProfileText,
            OffenderPublicId = player.PublicId,
            OffenderDisplayName = player.DisplayName,
            OffenderAvatarUrl = player.AvatarPath,
            ContentText = tagline,
            SurfaceLabel = LocalizationManager.Tr("Profile tagline")
        };
        // Not awaited, so the menu click returns at once while the report flow runs.
        _ = ReportFlow.ReportAsync(window, request);
    }
}
