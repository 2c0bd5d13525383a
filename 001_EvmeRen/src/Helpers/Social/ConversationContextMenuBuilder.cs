using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Builds the per-conversation right-click menu attached to friend / guild
/// list items in the Conversations panel, plus the report menu for message
/// search hits.
///
/// Items (in surface order):
/// <list type="bullet">
/// <item><description><c>View profile</c> — opens the profile of the conversation's peer.</description></item>
/// <item><description><c>Report user</c> — disabled when already reported or reporting is unavailable.</description></item>
/// <item><description><c>----</c></description></item>
/// <item><description><c>Pin / Unpin</c> — only the entry matching the current state is shown.</description></item>
/// <item><description><c>Mute (1h / 8h / 1w / forever) / Unmute</c>.</description></item>
/// <item><description>Mark as read / Mark as unread.</description></item>
/// <item><description>Delete conversation (local clear; server thread stays intact for the recipient).</description></item>
/// </list>
///
/// All state-changing entries route through <see cref="IMessagingService.SetConversationStateAsync"/>.
/// </summary>
public static class ConversationContextMenuBuilder
{
    /// <summary>
    /// Returns a fresh <see cref="ContextMenu"/> bound to <paramref name="row"/>.
    /// Caller assigns it to the right-clicked item's <c>ContextMenu</c> property.
    /// </summary>
    public static ContextMenu Build(FriendListItemViewModel row)
    {
        var menu = new ContextMenu();
        // An empty menu rather than null is returned, so callers can assign it without a null
        // check.
        if (row == null || string.IsNullOrEmpty(row.PublicId)) return menu;

        // View profile.
        var viewProfile = Item("👤", LocalizationManager.Tr("View profile"));
        viewProfile.Click += (_, _) =>
            EvmeRen.Helpers.Profile.ProfileOpener.Open(row.PublicId, "Friends");

        // Report the conversation's peer.
        var report = Item("🚩", LocalizationManager.Tr("Report user"));
        report.Click += (_, _) => _ = ReportRowAsync(row);

        // The report state is read once at build time; unlike the search-hit menu it is not
        // refreshed on open.
        bool alreadyReportedSidebar = ReportGate.Instance.HasReported(
            ReportTargetKind.User, row.PublicId);
        if (alreadyReportedSidebar)
        {
            // The header is replaced with the already-reported label while keeping the flag icon.
            report.Header = "🚩   " + ReportGate.AlreadyReportedLabel(ReportTargetKind.User);
            report.IsEnabled = false;
        }
        else if (!ReportGate.Instance.CanReport)
        {
            report.IsEnabled = false;
            report.ToolTip = ReportGate.ReportingDisabledLabel();
        }

        // Pin / Unpin — only the one that matches the current state is shown.
        var pin = Item("📌", LocalizationManager.Tr("Pin"));
        // Both Pin and Unpin are added; the Opened handler hides one, so before the first open
        // both are visible.
        var unpin = Item("📌", LocalizationManager.Tr("Unpin"));

        // Mute — submenu of preset durations + a "Forever" shortcut.
        var mute = Item("🔇", LocalizationManager.Tr("Mute"));
        AddMuteDuration(mute, row, LocalizationManager.Tr("For 1 hour"),  TimeSpan.FromHours(1));
        AddMuteDuration(mute, row, LocalizationManager.Tr("For 8 hours"), TimeSpan.FromHours(8));
        AddMuteDuration(mute, row, LocalizationManager.Tr("For 1 week"),  TimeSpan.FromDays(7));
        AddMuteDuration(mute, row, LocalizationManager.Tr("Forever"),     null);
        var unmute = Item("🔔", LocalizationManager.Tr("Unmute"));

        // Mark read / unread via the forced-unread override.
        var markUnread = Item("🔵",   LocalizationManager.Tr("Mark as unread"));
        var markRead   = Item("✔",     LocalizationManager.Tr("Mark as read"));

        // Delete (local-only clear — the other side keeps their thread).
        var deleteConv = Item("🗑", LocalizationManager.Tr("Delete conversation"));

        pin.Click    += (_, _) => Apply(row, pinned: true);
        unpin.Click  += (_, _) => Apply(row, pinned: false);
        unmute.Click += (_, _) => Apply(row, unmute: true);
        markUnread.Click += (_, _) => Apply(row, forcedUnread: true);
        markRead.Click   += (_, _) => Apply(row, forcedUnread: false);
        deleteConv.Click += (_, _) => ConfirmAndClear(row);

        menu.Items.Add(viewProfile);
        menu.Items.Add(report);
        menu.Items.Add(new Separator());
        menu.Items.Add(pin);
        menu.Items.Add(unpin);
        menu.Items.Add(mute);
        menu.Items.Add(unmute);
        menu.Items.Add(new Separator());
        menu.Items.Add(markUnread);
        menu.Items.Add(markRead);
        menu.Items.Add(new Separator());
        menu.Items.Add(deleteConv);

        // Defensive: re-evaluate Pin/Unpin & Mute/Unmute visibility on every
        // open. The user might have toggled state from another view while
        // this menu was hidden.
        menu.Opened += (_, _) =>
        {
            bool pinned = ConversationStateRegistry.IsPinned(row.PublicId);
            bool muted  = ConversationStateRegistry.IsMuted (row.PublicId);
            bool forced = ConversationStateRegistry.IsForcedUnread(row.PublicId);
            pin.Visibility     = pinned ? Visibility.Collapsed : Visibility.Visible;
            unpin.Visibility   = pinned ? Visibility.Visible   : Visibility.Collapsed;
            mute.Visibility    = muted  ? Visibility.Collapsed : Visibility.Visible;
            unmute.Visibility  = muted  ? Visibility.Visible   : Visibility.Collapsed;
            // Mark as unread vs Mark as read — bound to the forced-unread override.
            markUnread.Visibility = forced ? Visibility.Collapsed : Visibility.Visible;
            markRead.Visibility   = forced ? Visibility.Visible   : Visibility.Collapsed;
        };

        return menu;
    }

    private static void AddMuteDuration(MenuItem parent, FriendListItemViewModel row, string label, TimeSpan? span)
    {
        var item = new MenuItem { Header = label };
        // The expiry is computed when the item is clicked. Forever uses DateTime.MaxValue.
        item.Click += (_, _) => Apply(row,
            mutedUntilUtc: span == null ? DateTime.MaxValue : DateTime.UtcNow + span.Value);
        parent.Items.Add(item);
    }

    /// <summary>
    /// Null arguments mean leave that piece of state unchanged.
    /// </summary>
    private static void Apply(
        FriendListItemViewModel row,
        bool? pinned = null,
        DateTime? mutedUntilUtc = null,
        bool? unmute = null,
        bool? forcedUnread = null)
    {
        // Without the messaging service the click silently does nothing.
        var messaging = App.Services?.GetService<IMessagingService>();
        if (messaging == null) return;

        // Fire-and-forget so the menu closes immediately.
        _ = messaging.SetConversationStateAsync(
            row.PublicId,
            pinned:       pinned,
            mutedUntilUtc: mutedUntilUtc,
            unmute:       unmute,
            forcedUnread: forcedUnread);
    }

    private static void ConfirmAndClear(FriendListItemViewModel row)
    {
        var choice = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("This clears the conversation with {0} from your list only. {0} keeps their copy."), row.DisplayName),
            LocalizationManager.Tr("Delete conversation"),
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Warning);
        // Cancel or closing the dialog leaves the conversation untouched.
        if (choice != System.Windows.MessageBoxResult.OK) return;

        var messaging = App.Services?.GetService<IMessagingService>();
        if (messaging == null) return;
        // clear is local only; the peer keeps their copy.
        _ = messaging.SetConversationStateAsync(row.PublicId, clear: true);
    }

    /// <summary>
    /// Files a user report for the conversation's peer.
    /// </summary>
    private static async Task ReportRowAsync(FriendListItemViewModel row)
    {
        var owner = Application.Current?.MainWindow;
        await ReportFlow.ReportAsync(
            owner,
            new ReportRequest
            {
                Kind = ReportTargetKind.User,
                OffenderPublicId = row.PublicId,
                OffenderDisplayName = row.DisplayName,
                OffenderAvatarUrl = row.AvatarPath,
                SurfaceLabel = LocalizationManager.Tr("Conversation"),
            });
    }

    public static readonly DependencyProperty AttachToSearchHitProperty =
        DependencyProperty.RegisterAttached(
            "AttachToSearchHit", typeof(bool), typeof(ConversationContextMenuBuilder),
            new PropertyMetadata(false, OnAttachToSearchHitChanged));

    public static void SetAttachToSearchHit(DependencyObject element, bool value) => element.SetValue(AttachToSearchHitProperty, value);
    public static bool GetAttachToSearchHit(DependencyObject element) => (bool)element.GetValue(AttachToSearchHitProperty);

    private static void OnAttachToSearchHitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        if (e.NewValue is bool b && b)
        {
            fe.DataContextChanged += OnSearchHitDataContextChanged;
            ApplySearchHitMenu(fe);
        }
        else
        {
            fe.DataContextChanged -= OnSearchHitDataContextChanged;
            fe.ContextMenu = null;
        }
    }

    private static void OnSearchHitDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement fe) ApplySearchHitMenu(fe);
    }

    private static void ApplySearchHitMenu(FrameworkElement fe)
    {
        // A null or empty PublicId gets no menu.
        if (fe.DataContext is MessageSearchHit hit && hit.PublicId?.Length > 0)
            fe.ContextMenu = BuildForSearchHit(hit);
        else
            fe.ContextMenu = null;
    }

    private static ContextMenu BuildForSearchHit(MessageSearchHit hit)
    {
        var menu = new ContextMenu();
        var report = Item("🚩", LocalizationManager.Tr("Report"));
        report.Click += (_, _) => _ = ReportSearchHitAsync(hit);

        menu.Items.Add(report);

        // Header, enabled state and tooltip are set in every branch so a reused menu never keeps
        // values from an earlier state.
        void RefreshState()
        {
            bool already = ReportGate.Instance.HasReported(
                ReportTargetKind.DirectMessage, hit.PublicId, hit.MessageId.ToString());
            if (already)
            {
                report.Header  = "🚩   " + ReportGate.AlreadyReportedLabel(ReportTargetKind.DirectMessage);
                report.IsEnabled = false;
                report.ToolTip = null;
            }
            else if (!ReportGate.Instance.CanReport)
            {
                report.Header  = "🚩   " + LocalizationManager.Tr("Report");
                report.IsEnabled = false;
                report.ToolTip = ReportGate.ReportingDisabledLabel();
            }
            else
            {
                report.Header  = "🚩   " + LocalizationManager.Tr("Report");
                report.IsEnabled = true;
                report.ToolTip = null;
            }
        }

        RefreshState();

        // Re-evaluate gate state every time the menu opens — the report may
        // have been filed elsewhere for this same message id since this
        // menu was built.
        menu.Opened += (_, _) => RefreshState();

        return menu;
    }

    private static async Task ReportSearchHitAsync(MessageSearchHit hit)
    {
        var owner = Application.Current?.MainWindow;
        // The friend lookup is optional; without it the display name falls back to the hit's own
        // name, then to the public id, and the avatar is left null.
        var friend = App.Services?.GetService<IFriendService>()?.TryGet(hit.PublicId);
        string displayName = string.IsNullOrWhiteSpace(hit.DisplayName) ? (friend?.DisplayName ?? hit.PublicId) : hit.DisplayName;
        await ReportFlow.ReportAsync(
            owner,
            new ReportRequest
            {
                Kind = ReportTargetKind.DirectMessage,
                OffenderPublicId = hit.PublicId,
                OffenderDisplayName = displayName,
                OffenderAvatarUrl = friend?.AvatarPath,
                ContentId = hit.MessageId.ToString(),
                ContentText = hit.Snippet,
                SurfaceLabel = LocalizationManager.Tr("Message search result"),
            });
    }

    private static MenuItem Item(string icon, string text) =>
        new() { Header = icon + "   " + text };
}
