/*
 * Sets up the report entry in the leaderboard context menus each time one opens. Champion and
 * runner rows both pass their public id, avatar path and display name to one shared routine. That
 * routine asks the report gate whether this target was already reported or reporting is allowed,
 * and sets the first item's label, enabled state and tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Controls.Speedrun;

public partial class SpeedrunLeaderboardsTab : UserControl
{
	public SpeedrunLeaderboardsTab()
	{
		InitializeComponent();
	}

	private void ChampionReportMenu_Opened(object sender, RoutedEventArgs e)
	{
		if (sender is not ContextMenu menu) return;
		// Menus opened on anything other than a champion row are left unchanged.
		if (menu.DataContext is not SpeedrunChampion row) return;
		ApplyReportItemState(menu, ReportTargetKind.LeaderboardRow,
			row.PublicId, row.AvatarPath, row.DisplayName);
	}

	private void RunnerReportMenu_Opened(object sender, RoutedEventArgs e)
	{
		if (sender is not ContextMenu menu) return;
		if (menu.DataContext is not LeaderboardRow row) return;
		ApplyReportItemState(menu, ReportTargetKind.LeaderboardRow,
			row.PublicId, row.AvatarPath, row.DisplayName);
	}

	private static void ApplyReportItemState(
		ContextMenu menu,
		ReportTargetKind kind,
		string? offenderPublicId,
		string? contentUrl,
		string? contentText)
	{
		// Only the first item is treated as the report entry; an empty menu is skipped.
		if (menu.Items.Count == 0 || menu.Items[0] is not MenuItem report) return;

		bool already = ReportGate.Instance.HasReported(
			kind, offenderPublicId, contentUrl: contentUrl, contentText: contentText);

		// An earlier report takes precedence over the reporting-disabled check.
		if (already)
		{
			report.Header = ReportGate.AlreadyReportedLabel(kind);
			report.IsEnabled = false;
			report.ToolTip = null;
			return;
		}

		// When reporting is disabled the entry is shown greyed out, with a tooltip giving the
		// reason.
		if (!ReportGate.Instance.CanReport)
		{
			report.Header = LocalizationManager.Tr("Report user");
			report.IsEnabled = false;
			report.ToolTip = ReportGate.ReportingDisabledLabel();
			return;
		}

		report.Header = LocalizationManager.Tr("Report user");
		report.IsEnabled = true;
		report.ToolTip = null;
	}
}
