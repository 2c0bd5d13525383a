/*
 * Keeps the Edit profile layout controls in step with the shared
 * PublicProfileCustomization.Current model. On load, the rows in OrderList are rearranged to match
 * the model's PanelOrder, and SyncFromModel is hooked to the model's LayoutChanged event; it is
 * unhooked again on unload. The reorder and visibility buttons find their row by walking up the
 * visual tree and read the panel kind from the row's string Tag. They then call the model, whose
 * LayoutChanged event reorders the rows. The pill groups write the now checked choice straight
 * into the model's properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// The layout half of Edit profile: panel order and visibility, plus the corner, density,
/// banner and privacy choices. Rows follow the model's panel order whenever the layout changes.
/// </summary>
public partial class EditLayoutSection
{
	/// <summary>
	/// True while SyncFromModel is attached to LayoutChanged. Loaded and Unloaded can each fire
	/// more than once, and this flag keeps the handler from being added twice or removed when it
	/// was never added.
	/// </summary>
	private bool _layoutHooked;

	public EditLayoutSection()
	{
		InitializeComponent();

		Loaded += (_, _) =>
		{
			// Sync runs on every load, even when the handler is already hooked, so the rows catch
			// up with layout changes made while the control was unloaded and unsubscribed.
			SyncFromModel();
			if (_layoutHooked)
			{
				return;
			}
			EvmeRen.Models.Profile.PublicProfileCustomization.Current.LayoutChanged += SyncFromModel;
			_layoutHooked = true;
		};
		Unloaded += (_, _) =>
		{
			if (!_layoutHooked)
			{
				return;
			}
			EvmeRen.Models.Profile.PublicProfileCustomization.Current.LayoutChanged -= SyncFromModel;
			_layoutHooked = false;
		};
	}

	// ---------- Panel order ----------

	private void SyncFromModel()
	{
		// Order rows first, so the reorder buttons mean what they say.
		var wanted = 0;
		// Each panel in the model order moves its matching row to slot "wanted". A panel with no
		// row is skipped without using a slot, and rows whose Tag matches no panel drift to the
		// end. Example: model order B, A, C with rows A, B, C: B moves from index 1 to 0, giving
		// B, A, C, and A and C are already in place.
		foreach (var panel in Models.Profile.PublicProfileCustomization.Current.PanelOrder)
		{
			var tag = panel.ToString();
			UIElement? row = null;
			foreach (UIElement child in OrderList.Children)
			{
				if (child is FrameworkElement fe && fe.Tag is string t
					&& string.Equals(t, tag, StringComparison.Ordinal))
				{
					row = child;
					break;
				}
			}
			if (row is not null)
			{
				var index = OrderList.Children.IndexOf(row);
				if (index != wanted)
				{
					OrderList.Children.RemoveAt(index);
					OrderList.Children.Insert(wanted, row);
				}
				wanted++;
			}
		}
		// Numbers are rewritten after every sync, because moving rows leaves their old labels in
		// place.
		RenumberRows();
	}

	private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(sender, -1);
	private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(sender, +1);

	private void Move(object sender, int delta)
	{
		// The click is ignored when the button is not inside a row of OrderList or the row's Tag
		// does not parse as a panel kind.
		if (FindRow(sender as DependencyObject) is not { } row || !TryPanelOf(row, out var panel))
		{
			return;
		}
		// MovePanel raises LayoutChanged, which re-orders the rows here.
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.MovePanel(panel, delta);
	}

	private void PanelVisible_Click(object sender, RoutedEventArgs e)
	{
		if (FindRow(sender as DependencyObject) is not { } row || !TryPanelOf(row, out var panel))
		{
			return;
		}
		// A null IsChecked, or a sender that is not a ToggleButton, is treated as hidden.
		var visible = sender is ToggleButton { IsChecked: true };
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.SetPanelVisible(panel, visible);
	}

	// ---------- Pill options ----------

	// Each group acts like a set of radio buttons: the clicked button stays checked, the others
	// are cleared, and the choice is written to the model.

	private void Corner_Click(object sender, RoutedEventArgs e)
	{
		// The model value is read back from whichever button is now checked. If the sender were
		// not in the group, all three would be cleared and the value would fall through to Cut.
		PickOne(sender, CornerCut, CornerRounded, CornerSquare);
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.CornerStyle =
			  CornerRounded.IsChecked is true ? EvmeRen.Models.Profile.ProfileCornerStyle.Rounded
			: CornerSquare.IsChecked is true  ? EvmeRen.Models.Profile.ProfileCornerStyle.Square
			:                                   EvmeRen.Models.Profile.ProfileCornerStyle.Cut;
	}

	private void Density_Click(object sender, RoutedEventArgs e)
	{
		PickOne(sender, DensityCompact, DensityComfortable);
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.Density =
			  DensityCompact.IsChecked is true ? EvmeRen.Models.Profile.ProfileDensity.Compact
			:                                    EvmeRen.Models.Profile.ProfileDensity.Comfortable;
	}

	private void Banner_Click(object sender, RoutedEventArgs e)
	{
		PickOne(sender, BannerNone, BannerAccent, BannerGame);
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.BannerStyle =
			  BannerAccent.IsChecked is true ? EvmeRen.Models.Profile.ProfileBannerStyle.AccentWash
			: BannerGame.IsChecked   is true ? EvmeRen.Models.Profile.ProfileBannerStyle.GameArt
			:                                  EvmeRen.Models.Profile.ProfileBannerStyle.None;
	}

	private void Privacy_Click(object sender, RoutedEventArgs e)
	{
		PickOne(sender, PrivacyEveryone, PrivacyFriends, PrivacyHidden);
		EvmeRen.Models.Profile.PublicProfileCustomization.Current.Privacy =
			  PrivacyFriends.IsChecked is true ? EvmeRen.Models.Profile.ProfilePrivacy.FriendsOnly
			: PrivacyHidden.IsChecked  is true ? EvmeRen.Models.Profile.ProfilePrivacy.Hidden
			:                                    EvmeRen.Models.Profile.ProfilePrivacy.Everyone;
	}

	private static void PickOne(object sender, params ToggleButton[] group)
	{
		var picked = sender as ToggleButton;
		// Every button is assigned, the clicked one included. A click that toggled the picked
		// button off therefore puts it back to checked, so the group never ends up empty.
		foreach (var b in group) b.IsChecked = ReferenceEquals(b, picked);
	}

	// ---------- Helpers ----------

	private UIElement? FindRow(DependencyObject? start)
	{
		// Climbs the visual parents from the clicked element until it reaches a direct child of
		// OrderList, and returns null if the root is reached first.
		for (var o = start; o is not null; o = VisualTreeHelper.GetParent(o))
		{
			if (o is UIElement ue && OrderList.Children.Contains(ue))
			{
				return ue;
			}
		}
		return null;
	}

	private static bool TryPanelOf(UIElement row, out EvmeRen.Models.Profile.ProfilePanelKind panel)
	{
		panel = default;
		if (row is not FrameworkElement fe || fe.Tag is not string tag)
		{
			return false;
		}
		// The tag must match an enum name with the same casing.
		return Enum.TryParse(tag, ignoreCase: false, out panel);
	}

	private void RenumberRows()
	{
		for (var i = 0; i < OrderList.Children.Count; i++)
		{
			// Only rows shaped as a Border holding a Grid whose first child is a TextBlock get a
			// label. Skipped rows still count toward the 1-based position.
			if (OrderList.Children[i] is not Border b || b.Child is not Grid g || g.Children.Count == 0
				|| g.Children[0] is not TextBlock number)
			{
				continue;
			}
			number.Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
		}
	}
}
