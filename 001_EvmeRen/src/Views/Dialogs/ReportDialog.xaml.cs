using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Collects a report: why the content was reported (required, one-tap) plus
/// optional free-text detail. Reasons are radio buttons, so exactly one applies.
///
/// The dialog itself only gathers the form — it never submits. Callers read
/// <see cref="ReportRequest"/> after ShowDialog() returns and <see cref="WasSubmitted"/>
/// distinguishes a real submission from a cancel/close.
/// </summary>
public partial class ReportDialog : System.Windows.Window
{
    private readonly ReportRequest _request;

    /// <summary>One selectable reason row for the themed radio list.</summary>
    private sealed class ReasonOption
    {
        public ReportReason Value { get; init; }
        public string Label { get; init; } = string.Empty;
    }

    // Set on the Submit button so the caller can tell a real submission from
    // a cancel/close.
    public bool WasSubmitted { get; private set; }

    /// <summary>
    /// InitializeComponent runs before the null check, so a null request throws after the visual
    /// tree is built.
    /// </summary>
    public ReportDialog(ReportRequest request)
    {
        InitializeComponent();
        _request = request ?? throw new ArgumentNullException(nameof(request));

        SurfaceLabelText.Text = string.IsNullOrWhiteSpace(_request.SurfaceLabel)
            ? Tr("Content")
            : _request.SurfaceLabel;

        // A null or whitespace-only name hides the line instead of showing an empty label.
        var offender = (_request.OffenderDisplayName ?? string.Empty).Trim();
        if (offender.Length > 0)
        {
            OffenderNameText.Text  = string.Format(Tr("Reported user: {0}"), offender);
            OffenderNameText.Visibility = Visibility.Visible;
        }
        else
        {
            OffenderNameText.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(_request.ContentText))
        {
            ReportedContentText.Text     = _request.ContentText;
            ReportedContentBorder.Visibility = Visibility.Visible;
        }
        else
        {
            ReportedContentBorder.Visibility = Visibility.Collapsed;
        }

        ReasonList.ItemsSource = BuildReasonOptions();
    }

    /// <summary>
    /// A new list on each call, with labels translated at call time, so a language switch shows up
    /// the next time the picker or FriendlyLabel is used.
    /// </summary>
    private static List<ReasonOption> BuildReasonOptions() => new()
    {
        new ReasonOption { Value = ReportReason.SexualContent, Label = Tr("Sexual or adult content") },
        new ReasonOption { Value = ReportReason.ChildSafety,   Label = Tr("Child safety concern") },
        new ReasonOption { Value = ReportReason.Harassment,    Label = Tr("Harassment or bullying") },
        new ReasonOption { Value = ReportReason.Violence,      Label = Tr("Violence or graphic content") },
        new ReasonOption { Value = ReportReason.HateSpeech,    Label = Tr("Hate speech") },
        new ReasonOption { Value = ReportReason.Spam,          Label = Tr("Spam or a scam") },
        new ReasonOption { Value = ReportReason.Impersonation, Label = Tr("Pretending to be someone else") },
        new ReasonOption { Value = ReportReason.Other,         Label = Tr("Something else") },
    };

    /// <summary>
    /// Friendly display label for a single reason — for callers that need to
    /// show a stored reason back to the user outside the picker itself.
    /// </summary>
    public static string FriendlyLabel(ReportReason reason)
    {
        // Linear scan of eight entries; any reason absent from the list falls back to the
        // "Something else" label.
        foreach (var option in BuildReasonOptions())
            if (option.Value == reason) return option.Label;

        return Tr("Something else");
    }

    private void Reason_Checked(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the whole ReasonOption, which carries the enum value; the label text is
        // only for display.
        if (sender is RadioButton { Tag: ReasonOption option })
        {
            // The reason is written into the caller's request as soon as it is checked, even if
            // the dialog is later cancelled; callers must check WasSubmitted.
            _request.Reason = option.Value;
            // Submit stays disabled until a reason is picked, since a reason is required and
            // details are optional.
            SubmitButton.IsEnabled = true;
        }
    }

    private void DetailsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The box's MaxLength caps input at 1000, so the counter never exceeds its limit.
        DetailsCounterText.Text = $"{DetailsTextBox.Text.Length} / 1000";
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Submit is only reachable once a reason is set; this check repeats that rule in case the
        // handler is invoked while the button is disabled.
        if (!SubmitButton.IsEnabled) return;

        var details = DetailsTextBox.Text.Trim();
        // Whitespace-only details are stored as null rather than an empty string.
        _request.Details = details.Length == 0 ? null : details;
        WasSubmitted = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);
}
