/*
 * Gives message bubbles a context menu built in code through an attached bool property, and makes
 * a double-click open the tapback reaction bar. While the property is true, the element's menu is
 * rebuilt from its MessageBubbleViewModel each time the data context changes or the menu is about
 * to open. Clearing the property detaches the handlers and removes the menu.
 * MessageContextMenuBuilder creates every item up front and only decides visibility, enablement
 * and the report label when the menu opens, from the bubble's state at that moment. Report gathers
 * local attachment bytes as evidence and passes a request to ReportFlow without awaiting it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Builds the message context menu (Reply, React, Copy, Save photo, Edit,
/// Unsend, Delete for me, Message info, Report) against the command surface
/// the bubble already exposes; a double-click opens the tapback bar.
/// </summary>
public static class MessageContextMenuBehavior
{
    /// <summary>
    /// Setting Attach to true is the only entry point; OnAttachChanged does all the wiring.
    /// </summary>
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach",
            typeof(bool),
            typeof(MessageContextMenuBehavior),
            new PropertyMetadata(false, OnAttachChanged));

    public static void SetAttach(DependencyObject element, bool value)
        => element.SetValue(AttachProperty, value);

    public static bool GetAttach(DependencyObject element)
        => (bool)element.GetValue(AttachProperty);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // The callback runs only when the value actually changes, so the three handlers are never
        // added twice; false removes the same three.
        if (e.NewValue is bool on && on)
        {
            fe.DataContextChanged += OnDataContextChanged;
            fe.MouseLeftButtonDown += OnBubbleMouseLeftButtonDown;
            fe.ContextMenuOpening += OnContextMenuOpening;
            Apply(fe);
        }
        else
        {
            fe.DataContextChanged -= OnDataContextChanged;
            fe.MouseLeftButtonDown -= OnBubbleMouseLeftButtonDown;
            fe.ContextMenuOpening -= OnContextMenuOpening;
            fe.ContextMenu = null;
        }
    }

    private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Rebuilding on every opening gives a fresh menu built from the current bubble and its
        // Owner.
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void OnBubbleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second click of a double-click (ClickCount 2 or more) acts; single clicks pass
        // through untouched.
        if (e.ClickCount < 2) return;
        if (sender is not FrameworkElement fe
            || fe.DataContext is not MessageBubbleViewModel b) return;
        if (!b.CanReactNow) return;
        // Marking the event handled keeps the double-click from reaching parent handlers once the
        // bar is about to show.
        e.Handled = true;
        EvmeRen.Controls.Social.TapbackBar.Current?.Show(b, fe);
    }

    private static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void Apply(FrameworkElement fe)
    {
        // An element bound to anything else, or to null, ends up with no menu.
        if (fe.DataContext is not MessageBubbleViewModel b)
        {
            fe.ContextMenu = null;
            return;
        }

        // Each call installs a new ContextMenu, and the previous menu's click handlers are dropped
        // with it.
        fe.ContextMenu = MessageContextMenuBuilder.Build(b, b.Owner);
    }
}

/// <summary>Shared ContextMenu factory for bubbles and transcript-level wiring.</summary>
public static class MessageContextMenuBuilder
{
    private const string IconReply = "↩";
    private const string IconCopy = "📋";
    private const string IconReact = "🙂";
    private const string IconEdit = "✏";
    private const string IconUnsend = "↶";
    private const string IconDelete = "🗑";
    private const string IconSave = "💾";
    private const string IconInfo = "ℹ";

    private const string IconReport = "🚩";

    /// <summary>
    /// Items are built in a fixed order and wired at once, but their visibility is left to the
    /// Opened handler so it matches the bubble's state when the menu appears. A null bubble yields
    /// an empty menu.
    /// </summary>
    public static ContextMenu Build(MessageBubbleViewModel bubble, ConversationViewModel? convo)
    {
        var menu = new ContextMenu();
        if (bubble == null) return menu;

        var reply = Item(IconReply, Tr("Reply"));
        // With a null conversation, Reply does nothing.
        reply.Click += (_, _) => convo?.BeginReplyTo(bubble);
        menu.Items.Add(reply);

        var react = Item(IconReact, Tr("React"));
        react.Click += (_, _) =>
        {
            // PlacementTarget is the element the menu opened on, so the bar anchors to the bubble;
            // it is null when that target isn't a FrameworkElement.
            var anchor = menu.PlacementTarget as FrameworkElement;
            EvmeRen.Controls.Social.TapbackBar.Current?.Show(bubble, anchor);
        };
        menu.Items.Add(react);

        var copy = Item(IconCopy, Tr("Copy"));
        copy.Click += (_, _) => Execute(bubble.CopyCommand);
        menu.Items.Add(copy);

        var savePhoto = Item(IconSave, Tr("Save photo"));
        savePhoto.Click += (_, _) => Execute(bubble.OpenImageCommand);
        menu.Items.Add(savePhoto);

        var sep1 = Separator();
        menu.Items.Add(sep1);

        var edit = Item(IconEdit, Tr("Edit"));
        edit.Click += (_, _) => Execute(bubble.BeginEditCommand);
        menu.Items.Add(edit);

        var unsend = Item(IconUnsend, Tr("Unsend"));
        unsend.Click += (_, _) => Execute(bubble.UnsendCommand);
        menu.Items.Add(unsend);

        var deleteMine = Item(IconDelete, Tr("Delete for me"));
        deleteMine.Click += (_, _) => Execute(bubble.DeleteForMeCommand);
        menu.Items.Add(deleteMine);

        menu.Items.Add(Separator());

        var info = Item(IconInfo, Tr("Message info"));
        info.Click += (_, _) => Execute(bubble.MessageInfoCommand);
        menu.Items.Add(info);

        var sep2 = Separator();
        menu.Items.Add(sep2);
        var report = Item(IconReport, Tr("Report"));
        report.Click += (_, _) => Report(bubble, convo, menu);
        menu.Items.Add(report);

        menu.Opened += (_, _) =>
        {
            // RaiseActionAvailability runs before any of the flags below are read.
            bubble.RaiseActionAvailability();
            reply.Visibility = Vis(bubble.CanReplyNow);
            react.Visibility = Vis(bubble.CanReactNow);
            copy.Visibility = Vis(bubble.CanCopyNow);
            savePhoto.Visibility = Vis(bubble.IsImage && !bubble.IsUnsent);
            edit.Visibility = Vis(bubble.CanEditNow);
            unsend.Visibility = Vis(bubble.CanUnsendNow);
            // Delete for me is the only entry that is always visible.
            deleteMine.Visibility = Visibility.Visible;
            info.Visibility = Vis(!bubble.IsUnsent);
            // Reporting requires someone else's message that isn't unsent and has an Id above
            // zero; the second separator follows the same rule.
            var canReport = !bubble.IsMine && !bubble.IsUnsent && bubble.Id > 0;
            report.Visibility = Vis(canReport);
            sep2.Visibility = Vis(canReport);
            if (canReport)
            {
                // The prior-report lookup uses the same offender and the message Id as a string,
                // as Report sends. A message already reported therefore shows a disabled "already
                // reported" entry instead of an active one.
                var offender = convo ?? bubble.Owner;
                var reported = ReportGate.Instance.HasReported(
                    EvmeRen.Models.Social.ReportTargetKind.DirectMessage,
                    offender?.PublicId,
                    bubble.Id.ToString(),
                    null, null);
                if (reported)
                {
                    report.Header = $"{IconReport}  {ReportGate.AlreadyReportedLabel(EvmeRen.Models.Social.ReportTargetKind.DirectMessage)}";
                    report.IsEnabled = false;
                    report.ToolTip = null;
                }
                else if (!ReportGate.Instance.CanReport)
                {
                    // Still discoverable but tells you why — never a silent no-op.
                    report.Header = $"{IconReport}  {Tr("Report")}";
                    report.IsEnabled = false;
                    report.ToolTip = ReportGate.ReportingDisabledLabel();
                }
                else
                {
                    report.Header = $"{IconReport}  {Tr("Report")}";
                    report.IsEnabled = true;
                    report.ToolTip = null;
                }
            }
            // The first separator appears only when Edit or Unsend is visible.
            sep1.Visibility = Vis(bubble.CanEditNow || bubble.CanUnsendNow);
        };

        return menu;
    }

    private static void Report(
        MessageBubbleViewModel bubble,
        ConversationViewModel? convo,
        ContextMenu menu)
    {
        // Without a conversation, or a window to own the report flow, the click does nothing.
        var offender = convo ?? bubble.Owner;
        if (offender == null) return;
        // Window.GetWindow finds the window hosting the bubble, and the main window is the
        // fallback.
        var owner = Window.GetWindow(menu.PlacementTarget) ?? Application.Current?.MainWindow;
        if (owner == null) return;

        // Snapshot the local attachment as evidence; a missing file just
        // travels as no evidence.
        byte[]? evidence = bubble.IsImage ? TryReadEvidenceImage(bubble.ImageLocalPath) : null;
        // Voice notes snapshot their local audio file the same way; either read yields null on a
        // missing path or any I/O error.
        byte[]? audioEvidence = bubble.IsVoice ? TryReadEvidenceAudio(bubble.VoiceLocalPath) : null;

        var req = new EvmeRen.Models.Social.ReportRequest
        {
            Kind = EvmeRen.Models.Social.ReportTargetKind.DirectMessage,
            OffenderPublicId = offender.PublicId,
            OffenderDisplayName = offender.DisplayName,
            OffenderAvatarUrl = offender.AvatarPath,
            ContentId = bubble.Id.ToString(),
            // Text messages send their body; images and voice notes carry their own bytes.
            ContentText = !bubble.IsImage && !bubble.IsVoice ? bubble.Content : null,
            EvidenceImage = evidence,
            EvidenceAudio = audioEvidence,
            SurfaceLabel = Tr("Direct message")
        };
        // The report task is not awaited, so the click handler returns at once and the outcome is
        // left to ReportFlow.
        _ = Helpers.Social.ReportFlow.ReportAsync(owner, req);
    }

    private static byte[]? TryReadEvidenceImage(string? localPath)
    {
        try
        {
            if (string.IsNullOrEmpty(localPath) || !System.IO.File.Exists(localPath)) return null;
            return System.IO.File.ReadAllBytes(localPath);
        }
        catch { return null; }
    }

    private static byte[]? TryReadEvidenceAudio(string? localPath)
    {
        try
        {
            if (string.IsNullOrEmpty(localPath) || !System.IO.File.Exists(localPath)) return null;
            return System.IO.File.ReadAllBytes(localPath);
        }
        catch { return null; }
    }

    private static MenuItem Item(string icon, string label)
    {
        var mi = new MenuItem();
        mi.Header = $"{icon}  {label}";
        return mi;
    }

    private static Separator Separator()
    {
        var sep = new Separator();
        // The CtxSep style is applied only if the application defines it; otherwise the default
        // separator look stays.
        if (Application.Current?.TryFindResource("CtxSep") is Style s) sep.Style = s;
        return sep;
    }

    private static Visibility Vis(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    private static void Execute(System.Windows.Input.ICommand? command)
    {
        // A null command, or one that reports it can't execute, is silently skipped.
        if (command?.CanExecute(null) == true) command.Execute(null);
    }

    /// <summary>
    /// Labels go through LocalizationManager, keyed by their English text.
    /// </summary>
    private static string Tr(string key) => Helpers.Localization.LocalizationManager.Tr(key);
}
