/*
 * Lays out the hero band according to its measured width and keeps the XP meter, presence dot,
 * platform strip and name size in step with Player and Design. A resize of BandHost first
 * recomputes the band's width from Design.HeroWidthFraction and then calls Reflow, and a resize of
 * BandRoot calls Reflow alone. Reflow picks one of five size tiers and stores _nameWidthFactor and
 * _meterFitsWidth. It then re-runs ApplyNameSize and ApplyXpMeter, which read those two fields.
 * The resize grip and the name-size buttons write only to Design, and the band re-renders when
 * Design raises the matching change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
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
    /// <summary>
    /// Frozen so that a single static brush can be shared by every band instance without being
    /// modified.
    /// </summary>
    private static readonly Brush OnlineFill = CreateFrozen(0x00, 0xC8, 0x53);
    private static readonly Brush AwayFill = CreateFrozen(0xC9, 0xA8, 0x4C);

    /// <summary>
    /// Progress through the current level, from 0 to 1. ApplyXpMeter sets it and ApplyXpFillWidth
    /// reads it, so a change in the track's width only needs the fill rescaled, not the XP
    /// recomputed.
    /// </summary>
    private double _xpFraction;

    // ── Player facts: platforms, presence, XP meter ────────────────────

    private void ApplyPlayerFacts()
    {
        ApplyPlatformStrip();
        ApplyPresenceDot();
        ApplyXpMeter();
    }

    private void ApplyPlatformStrip()
    {
        var tokens = ProfilePlatformTokens.ForDisplay(Player?.Platforms);
        var keys = new List<KeyValuePair<string, string>>(tokens.Count);
        foreach (string token in tokens)
        {
            // Each pair keeps the raw token as its key and the human-readable name as its value,
            // and the XAML binds to PlatformKeys.
            keys.Add(new KeyValuePair<string, string>(token, PlatformDisplayNameConverter.ToDisplayName(token)));
        }
        PlatformKeys = keys;
        bool shown = Design.PlatformsVisibility == Visibility.Visible;
        // The strip needs both the design setting and at least one token, so an empty token list
        // collapses it even when the design asks for platforms.
        PlatformStrip.Visibility = shown && keys.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyPresenceDot()
    {
        // A null player or presence becomes empty and matches neither state. Trim and
        // case-insensitive comparison let " Online " count as online.
        string presence = (Player?.Presence ?? string.Empty).Trim();
        bool online = string.Equals(presence, "online", StringComparison.OrdinalIgnoreCase);
        bool away = string.Equals(presence, "away", StringComparison.OrdinalIgnoreCase);
        if (!online && !away)
        {
            // The tooltip is cleared so that a stale "Online" or "Away" does not survive on the
            // collapsed dot.
            PresenceDot.ToolTip = null;
            PresenceDot.Visibility = Visibility.Collapsed;
            return;
        }
        PresenceCore.Fill = online ? OnlineFill : AwayFill;
        PresenceDot.ToolTip = LocalizationManager.Tr(online ? "Online" : "Away");
        // Visibility comes from the design rather than being forced to Visible, so a design that
        // hides presence keeps the dot hidden even for an online player.
        PresenceDot.Visibility = Design.PresenceVisibility;
    }

    private void ApplyXpMeter()
    {
        var player = Player;
        // With no Player (the signed-in owner's view) the meter is hidden entirely and its
        // fraction is reset.
        if (player == null)
        {
            _xpFraction = 0;
            XpFill.Width = 0;
            XpTrack.ToolTip = null;
            XpTrack.Visibility = Visibility.Collapsed;
            return;
        }

        int level = player.Level < 1 ? 1 : player.Level;
        long xpTo55 = CareerXpHelper.XpTo55(player.Prestige);
        // XP earned since the current prestige's base, floored at 0 so a base above the total
        // cannot give negative progress.
        long bandXp = Math.Max(0L, player.Xp - player.PrestigeXpBase);
        long levelStart = CareerXpHelper.XpForLevelInBand(level, xpTo55);
        long levelEnd = CareerXpHelper.XpForLevelInBand(level + 1, xpTo55);
        // For example, levelStart 1000, levelEnd 1500 and bandXp 1200 give 200 / 500 = 0.4. XP
        // past levelEnd clamps to 1, and a non-increasing range gives 0 instead of dividing by
        // zero.
        _xpFraction = levelEnd > levelStart
            ? Math.Clamp((double)(bandXp - levelStart) / (levelEnd - levelStart), 0, 1)
            : 0;
        // "N0" uses the current culture's grouping, giving for example "1,200 / 1,500 XP". This is
        // band XP against the next level's threshold.
        XpTrack.ToolTip = bandXp.ToString("N0") + " / " + levelEnd.ToString("N0") + " XP";
        // Whether the meter shows is decided by Reflow's width tier, not by the player data.
        XpTrack.Visibility = _meterFitsWidth ? Visibility.Visible : Visibility.Collapsed;
        ApplyXpFillWidth();
    }

    private void ApplyXpFillWidth()
    {
        // ActualWidth is 0 before the first layout pass. The fill then stays 0 until the track's
        // SizeChanged calls this method again.
        double trackWidth = XpTrackInner.ActualWidth;
        if (trackWidth <= 0 || Player == null)
        {
            XpFill.Width = 0;
            return;
        }
        // For example, a 140-wide track at fraction 0.4 gets a 56-wide fill.
        double fill = trackWidth * _xpFraction;
        if (fill < 0) fill = 0;
        if (fill > trackWidth) fill = trackWidth;
        XpFill.Width = fill;
    }

    private void InitializeInteractions()
    {
        // Band width is applied before Reflow so the tiers see the new width. The resulting resize
        // of BandRoot then triggers its own Reflow as well.
        BandHost.SizeChanged += (_, _) => { ApplyBandWidth(); Reflow(); };
        BandRoot.SizeChanged += (_, _) => Reflow();
        BandRoot.MouseRightButtonUp += OpenBandMenu;
        AvatarBox.MouseRightButtonUp += OpenAvatarMenu;
    }

    private void ApplyBandWidth()
    {
        double hostWidth = BandHost.ActualWidth;
        // Before layout the host width is 0, and the band keeps whatever width it had.
        if (hostWidth <= 0) return;
        double fraction = Design.HeroWidthFraction;

        // At (or past) full it goes edge to edge; below that it gets its
        // own width, never narrower than 280.
        if (fraction >= 0.999)
        {
            // A NaN Width means automatic sizing in WPF, so Stretch can fill the host. The 0.999
            // threshold tolerates rounding left by repeated 0.10 steps.
            BandRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
            BandRoot.Width = double.NaN;
        }
        else
        {
            BandRoot.HorizontalAlignment = HorizontalAlignment.Left;
            // For example, a host of 1200 at fraction 0.5 gives 600, while a host of 500 at 0.4
            // gives 200, which is raised to 280.
            BandRoot.Width = Math.Max(280, hostWidth * fraction);
        }
    }

    // ── Resize grip ────────────────────────────────────────────────────

    private bool _resizing;
    /// <summary>
    /// The pointer position and band width at the moment of the press. Each move measures its
    /// offset from these rather than adding up small steps, so the drag does not drift.
    /// </summary>
    private double _resizeStartX;
    private double _resizeStartWidth;

    private void Grip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _resizing = true;
        // Measured against BandHost, not the grip, because the grip moves with the band's edge
        // during the drag.
        _resizeStartX = e.GetPosition(BandHost).X;
        _resizeStartWidth = BandRoot.ActualWidth;
        // Capturing the mouse keeps move and up events arriving after a fast drag leaves the thin
        // grip.
        ResizeGrip.CaptureMouse();
        FadeGrip(1.0);
        e.Handled = true;
    }

    private void Grip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_resizing) return;
        double hostWidth = BandHost.ActualWidth;
        if (hostWidth <= 0) return;
        double pointerX = e.GetPosition(BandHost).X;
        // For example, a press at x 600 on a 600-wide band, dragged to x 700 in a 1200-wide host,
        // stores 700 / 1200 ≈ 0.583. ApplyBandWidth then applies it, including the 280 floor.
        double targetWidth = _resizeStartWidth + (pointerX - _resizeStartX);
        Design.HeroWidthFraction = targetWidth / hostWidth;
        e.Handled = true;
    }

    private void Grip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_resizing) return;
        _resizing = false;
        ResizeGrip.ReleaseMouseCapture();
        // After release the grip stays fully opaque if the pointer is still over it, and otherwise
        // fades to its resting 0.35.
        FadeGrip(ResizeGrip.IsMouseOver ? 1.0 : 0.35);
        e.Handled = true;
    }

    private void Grip_MouseEnter(object sender, MouseEventArgs e) => FadeGrip(1.0);

    private void Grip_MouseLeave(object sender, MouseEventArgs e)
    {
        // During a drag the pointer may leave the grip, so the grip stays opaque until the drag
        // ends.
        if (!_resizing) FadeGrip(0.35);
    }

    private void FadeGrip(double to)
    {
        // BeginAnimation replaces any fade still running and starts from the current animated
        // opacity, so quick enter/leave changes blend smoothly.
        var anim = new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(140)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        GripBar.BeginAnimation(OpacityProperty, anim);
    }

    // ── Name: click → size popup ───────────────────────────────────────

    private void NameText_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsViewingOther) return; // can't resize someone else's name
        NameSizePopup.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Each click moves the scale by 0.08. The label updates only when Design raises NameFontSize,
    /// which leads to ApplyNameSize.
    /// </summary>
    private void NameBigger_Click(object sender, RoutedEventArgs e) => Design.NameScale += 0.08;

    private void NameSmaller_Click(object sender, RoutedEventArgs e) => Design.NameScale -= 0.08;

    private void NameSizeReset_Click(object sender, RoutedEventArgs e) => Design.NameScale = 1.0;

    // The hand-set name size, times the width factor. Floored so the
    // name never falls below readable.
    private void ApplyNameSize()
    {
        // For example, NameFontSize 40 at the narrowest factor 0.64 gives 25.6. Any result under 8
        // becomes 8.
        double effective = Design.NameFontSize * _nameWidthFactor;
        NameText.FontSize = effective < 8 ? 8 : effective;
    }

    // ── Reflow: width-first layout ─────────────────────────────────────

    private void Reflow()
    {
        double bandWidth = BandRoot.ActualWidth;
        if (bandWidth <= 0) return;

        double avatarDiameter, badgeScale, iconSize;
        bool meterFits, levelVisible, rankVisible;

        // Tiers start at widths of 860, 700, 560 and 440. A 620-wide band, for instance, gets an
        // 84 avatar, a 0.70 badge and a hidden meter and level tag.
        if (bandWidth >= 860)
        {
            // Comfortable: the full canonical header.
            avatarDiameter = 112; badgeScale = 1.0; iconSize = 20;
            meterFits = true; levelVisible = true; rankVisible = true;
            _nameWidthFactor = 1.0;
        }
        else if (bandWidth >= 700)
        {
            avatarDiameter = 96; badgeScale = .85; iconSize = 18;
            meterFits = true; levelVisible = true; rankVisible = true;
            _nameWidthFactor = .90;
        }
        else if (bandWidth >= 560)
        {
            // Compact: the meter and the level tag step aside; the badge shrinks.
            avatarDiameter = 84; badgeScale = .70; iconSize = 17;
            meterFits = false; levelVisible = false; rankVisible = true;
            _nameWidthFactor = .80;
        }
        else if (bandWidth >= 440)
        {
            // Narrow: the whole rank column steps aside.
            avatarDiameter = 72; badgeScale = .60; iconSize = 16;
            meterFits = false; levelVisible = false; rankVisible = false;
            _nameWidthFactor = .72;
        }
        else
        {
            avatarDiameter = 60; badgeScale = .50; iconSize = 14;
            meterFits = false; levelVisible = false; rankVisible = false;
            _nameWidthFactor = .64;
        }

        // At full width the user's sizing stands untouched; narrower, the
        // name bends to the width so height and name shrink together.
        ApplyNameSize();

        AvatarBox.Width = AvatarBox.Height = avatarDiameter;
        // The dot is 23% of the avatar with a minimum of 14: 112 gives 25.76, while 60 gives 13.8,
        // which is raised to 14.
        double presenceSize = avatarDiameter * 0.23;
        PresenceDot.Width = presenceSize < 14 ? 14 : presenceSize;
        PresenceDot.Height = PresenceDot.Width;

        RankColumn.Visibility = rankVisible ? Visibility.Visible : Visibility.Collapsed;
        RankColumn.MinWidth = bandWidth >= 700 ? 196 : 132;
        // The flag must be set before ApplyXpMeter, which reads it to decide the meter's
        // visibility.
        _meterFitsWidth = meterFits;        XpTrack.Width = bandWidth >= 860 ? 182 : 140;
        ApplyXpMeter();
        LevelTag.Visibility = levelVisible ? Visibility.Visible : Visibility.Collapsed;

        // At full scale the identity transform is used, so no ScaleTransform is created.
        RankBadge.LayoutTransform = badgeScale >= 0.999
            ? Transform.Identity
            : new ScaleTransform(badgeScale, badgeScale);

        double textMargin = bandWidth >= 700 ? 22 : 13;
        TextColumn.Margin = new Thickness(textMargin, 0, textMargin, 0);

        double nameRuleWidth = bandWidth >= 700 ? 78 : 54;
        NameRule.Width = nameRuleWidth;

        // Estimates the room left for the tagline. For example, width 900 gives 900 − 112 − 196 −
        // 44 − 48 = 500, while 1200 gives 800, which is capped at 520. The result never goes below
        // 160.
        double budget = bandWidth - avatarDiameter
                        - (rankVisible ? RankColumn.MinWidth : 0)
                        - textMargin * 2 - 48;
        if (budget < 160) budget = 160;
        TaglineText.MaxWidth = budget > 520 ? 520 : budget;

        // Sets the PlatformIconSize dependency property that the platform icons bind to.
        PlatformIconSize = iconSize;
    }
}
