using System;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls;

/// <summary>
/// <para><b>The export-complete overlay.</b></para>
///
/// <para>It is collapsed at startup and only expanded when triggered via
/// <see cref="Present"/>.</para>
///
/// <para>Sequence:<br/>
/// 1. Show: panel rises; tick mark springs; headline slides up; rule draws;
///    body slides up; footer slides up.<br/>
/// 2. Hide: the pieces fade out; panel falls back down.</para>
/// </summary>
public partial class ExportCompleteOverlay : UserControl
{
    /// <summary>PopupTrafficController kind for this overlay.</summary>
    internal const string ModalKind = "ExportComplete";
    /// <summary>
    /// The turn id equals the kind, so RequestTurn and ReleaseTurn both refer to the same slot.
    /// </summary>
    private const string TurnId = ModalKind;

    // Pending-modal record id of the in-flight turn (null = this overlay did not
    // claim one). Erased once the turn reaches Finish().
    private static string? _persistId;

    private sealed class PersistPayload
    {
        public string Lead { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }

    private static string BuildPayload(string lead, string path, string detail)
    {
        try
        {
            return JsonSerializer.Serialize(new PersistPayload
            {
                Lead = lead ?? string.Empty,
                Path = path ?? string.Empty,
                Detail = detail ?? string.Empty
            });
        }
        catch
        {
            // An empty payload will fail to deserialise on replay, and the replayer then marks
            // that record seen.
            return string.Empty;
        }
    }

    /// <summary>
    /// Re-presents a pending export-complete modal from its stored record.
    /// Call once at startup. Payload deserialise failure erases just that record.
    /// </summary>
    public static void RegisterModalReplay()
    {
        PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
        {
            PersistPayload? payload;
            // Deserialize throws on empty or malformed JSON, so this is caught and treated the
            // same as a null payload.
            try { payload = JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
            catch { payload = null; }

            if (payload == null)
            {
                PendingModalStore.MarkSeen(entryId);
                return;
            }
            Present(payload.Lead, payload.Path, payload.Detail, entryId);
        });
    }

    /// <summary>The live instance.</summary>
    public static ExportCompleteOverlay? Current { get; private set; }

    public ExportCompleteOverlay()
    {
        InitializeComponent();
        Current = this;
        // Re-asserted on Loaded so that the overlay most recently loaded becomes Current.
        Loaded += (_, _) => Current = this;
        // Re-translate the headline on a live language switch while the overlay is showing.
        LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            if (Visibility != Visibility.Visible) return;
            HeadlineText.Text = LocalizationManager.Tr("Export Complete").ToUpper(CultureInfo.CurrentCulture);
        });
    }

    /// <summary>
    /// Popup-traffic entry point — QUEUE-AWARE. The show request is queued
    /// with PopupTrafficController and the overlay opens when its turn comes.
    /// </summary>
    public static bool Present(string? lead, string? path, string? detail, string? persistId = null)
    {
        if (Current is not ExportCompleteOverlay overlay) return false;
        try
        {
            // Claim a pending-modal record for this turn. When replaying a record
            // on startup the caller passes its existing id.
            string? recordId = persistId;
            if (string.IsNullOrEmpty(recordId))
                recordId = PendingModalStore.Add(ModalKind, BuildPayload(lead ?? "", path ?? "", detail ?? ""));

            PopupTrafficController.RequestTurn(ModalKind, () =>
            {
                // Set only when the turn actually starts, so that Finish marks the record this
                // turn claimed.
                _persistId = recordId;
                try
                {
                    overlay.Open(lead, path, detail);
                }
                catch (Exception open)
                {
                    Helpers.CrashLogger.Breadcrumb("ExportCompleteOverlay.Open (suppressed): " + open.Message);
                    // Release the slot if Open didn't commit.
                    _persistId = null;
                    PopupTrafficController.ReleaseTurn(ModalKind);
                }
            }, () =>
            {
                // This callback reports whether the overlay is currently open.
                return Current is ExportCompleteOverlay current
                    && current.Visibility == Visibility.Visible;
            }, false, null, null, recordId);
            return true;
        }
        catch (Exception ex)
        {
            Helpers.CrashLogger.Breadcrumb("ExportCompleteOverlay.Present (suppressed): " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Populate text, show the overlay, run the show sequence.
    /// </summary>
    public void Open(string? lead, string? path, string? detail)
    {
        HeadlineText.Text = LocalizationManager.Tr("Export Complete").ToUpper(CultureInfo.CurrentCulture);
        LeadText.Text = lead ?? string.Empty;
        PathText.Text = path ?? string.Empty;
        DetailText.Text = detail ?? string.Empty;
        DetailText.Visibility = string.IsNullOrWhiteSpace(detail)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // This clears a hide that was left in progress, so Dismiss works on the reopened overlay.
        _hiding = false;
        Visibility = Visibility.Visible;
        if (Resources["ShowSequence"] is Storyboard anim)
        {
            anim.Begin(this, isControllable: true);
        }
    }

    private bool _hiding;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }

    /// <summary>
    /// User tapped the close (X) or OK — close and release the popup slot.
    /// </summary>
    public void Dismiss()
    {
        // Repeated clicks while the hide animation is running, or clicks while collapsed, are
        // ignored.
        if (_hiding || Visibility != Visibility.Visible) return;
        _hiding = true;

        var hideStoryboard = Resources["HideSequence"] as Storyboard;
        if (hideStoryboard == null)
        {
            Finish();
            return;
        }

        try
        {
            hideStoryboard.Begin(this, isControllable: true);
        }
        catch (Exception ex)
        {
            Helpers.CrashLogger.Breadcrumb("ExportCompleteOverlay.Dismiss (suppressed): " + ex.Message);
            // Finish still runs if the animation fails, so the traffic slot is never left held.
            Finish();
        }
    }

    private void HideSequence_Completed(object? sender, EventArgs e)
    {
        Finish();
    }

    /// <summary>Collapse the overlay and release the popup-traffic slot.</summary>
    private void Finish()
    {
        _hiding = false;
        Visibility = Visibility.Collapsed;
        // Mark the record seen before releasing the traffic slot.
        string? id = _persistId;
        _persistId = null;
        // The id is cleared before marking, so a second Finish would pass null instead of marking
        // the record again.
        PopupTrafficController.MarkSeen(id);
        PopupTrafficController.ReleaseTurn(TurnId);
    }
}
