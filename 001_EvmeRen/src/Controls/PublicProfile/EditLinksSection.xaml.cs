/*
 * Lets the user add and remove the profile links and gallery embeds held on
 * PublicProfileCustomization.Current. Each add handler runs from its button or from Enter in the
 * URL box. It passes the text to the model, shows a translated message when the model returns
 * false, and otherwise clears the boxes and rebuilds its list. A rebuild empties the host panel
 * and creates one row per model item, or a hint when the list is empty. Each row's remove button
 * deletes that item from the model and rebuilds the list again. Both lists are rebuilt on load and
 * on a language change, so the translated hint text follows the current language.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// The Links and Gallery half of Edit profile. Links and video embeds are added from their URL
/// boxes, listed as rows with a remove button, and rebuilt when the language changes.
/// </summary>
public partial class EditLinksSection
{
	public EditLinksSection()
	{
		InitializeComponent();

		Loaded += (_, _) =>
		{
			RebuildLinks();
			RebuildEmbeds();
		};

		// Rows and hints are built in code with text translated at build time, so only a rebuild
		// picks up a new language.
		EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
		{
			RebuildLinks();
			RebuildEmbeds();
		});
	}

	// ---------- Links ----------

	private void LinkBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			// Enter reuses the add handler. That handler ignores its arguments and reads the text
			// boxes directly.
			AddLink_Click(sender, e);
		}
	}

	private void AddLink_Click(object sender, RoutedEventArgs e)
	{
		var url = LinkUrlBox.Text;
		// Blank or whitespace-only input is ignored, and any error already shown stays visible.
		if (string.IsNullOrWhiteSpace(url))
		{
			return;
		}
		// The model decides whether the address is acceptable. On a false result the typed text is
		// left in the box so it can be corrected.
		if (!EvmeRen.Models.Profile.PublicProfileCustomization.Current.AddLink(url, null))
		{
			ShowError(LinkErrorText, "That does not look like a web address. It needs to start with http or https.");
			return;
		}
		LinkErrorText.Visibility = Visibility.Collapsed;
		LinkUrlBox.Text = string.Empty;
		RebuildLinks();
	}

	private void RebuildLinks()
	{
		LinkListHost.Children.Clear();
		var links = EvmeRen.Models.Profile.PublicProfileCustomization.Current.Links;
		// The count badge is left empty instead of showing 0.
		LinkCountText.Text = links.Count == 0 ? string.Empty : links.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
		if (links.Count == 0)
		{
			LinkListHost.Children.Add(Hint("Nothing added yet."));
			return;
		}
		foreach (var link in links)
		{
			LinkListHost.Children.Add(BuildRow(
				mark: link.Initial,
				accentHex: link.AccentHex,
				label: link.Label,
				url: link.Url,
				onRemove: () =>
				{
					// The lambda captures this iteration's link object, so the remove button
					// deletes exactly the item its row shows. It then rebuilds the list, which
					// also discards this row.
					EvmeRen.Models.Profile.PublicProfileCustomization.Current.RemoveLink(link);
					RebuildLinks();
				}));
		}
	}

	// ---------- Gallery ----------

	private void EmbedBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			AddEmbed_Click(sender, e);
		}
	}

	private void AddEmbed_Click(object sender, RoutedEventArgs e)
	{
		var url = EmbedUrlBox.Text;
		if (string.IsNullOrWhiteSpace(url))
		{
			return;
		}
		if (!EvmeRen.Models.Profile.PublicProfileCustomization.Current.AddEmbed(url, EmbedTitleBox.Text))
		{
			ShowError(EmbedErrorText, "That does not look like a web address. It needs to start with http or https.");
			return;
		}

		// Unknown means the address was kept as a plain link rather than a video card.
		var embeds = EvmeRen.Models.Profile.PublicProfileCustomization.Current.Embeds;
		// The new embed is taken to be the last entry in Embeds. When its Kind is Unknown, a
		// notice goes into the error text, but the item stays added and the boxes are still
		// cleared.
		var last = embeds[^1];
		if (last.Kind == EvmeRen.Models.Profile.ProfileEmbedKind.Unknown)
		{
			ShowError(EmbedErrorText, "Added as a link. Only YouTube and Twitch can be shown as a video card.");
		}
		else
		{
			EmbedErrorText.Visibility = Visibility.Collapsed;
		}

		EmbedUrlBox.Text = string.Empty;
		EmbedTitleBox.Text = string.Empty;
		RebuildEmbeds();
	}

	private void RebuildEmbeds()
	{
		EmbedListHost.Children.Clear();
		var embeds = EvmeRen.Models.Profile.PublicProfileCustomization.Current.Embeds;
		EmbedCountText.Text = embeds.Count == 0 ? string.Empty : embeds.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
		if (embeds.Count == 0)
		{
			EmbedListHost.Children.Add(Hint("Nothing added yet."));
			return;
		}
		foreach (var embed in embeds)
		{
			EmbedListHost.Children.Add(BuildRow(
				mark: embed.ServiceName,
				accentHex: embed.AccentHex,
				label: embed.Title,
				url: embed.Url,
				onRemove: () =>
				{
					EvmeRen.Models.Profile.PublicProfileCustomization.Current.RemoveEmbed(embed);
					RebuildEmbeds();
				}));
		}
	}

	// ---------- Rows ----------

	private static FrameworkElement BuildRow(string mark, string accentHex, string label, string url,
		Action onRemove)
	{
		// Builds a three-column row: the coloured mark, then the label over the URL filling the
		// middle, then the remove button. Long text is cut with an ellipsis instead of widening
		// the row.
		var markBlock = new TextBlock
		{
			Text = mark,
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 11,
			FontWeight = FontWeights.Bold,
			Foreground = ParseBrush(accentHex),
			VerticalAlignment = VerticalAlignment.Center,
			MinWidth = 34,
		};

		var labelBlock = new TextBlock
		{
			Text = label,
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 13,
			FontWeight = FontWeights.SemiBold,
			Foreground = new SolidColorBrush(Color.FromRgb(237, 237, 237)),
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		var urlBlock = new TextBlock
		{
			Text = url,
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 11.5,
			Foreground = new SolidColorBrush(Color.FromRgb(138, 138, 138)),
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(0, 2, 0, 0),
		};
		var text = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(labelBlock);
		text.Children.Add(urlBlock);

		var remove = new Button
		{
			Content = "✕",
			VerticalAlignment = VerticalAlignment.Center,
		};
		// When there is no application or the style resource is not found, the button keeps the
		// default look.
		if (Application.Current?.TryFindResource("ProfileRemoveButton") is Style removeStyle)
		{
			remove.Style = removeStyle;
		}
		remove.Click += (_, _) => onRemove();

		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(markBlock, 0);
		Grid.SetColumn(text, 1);
		Grid.SetColumn(remove, 2);
		grid.Children.Add(markBlock);
		grid.Children.Add(text);
		grid.Children.Add(remove);

		var row = new Border
		{
			Background = new SolidColorBrush(Color.FromRgb(14, 14, 14)),
			BorderBrush = new SolidColorBrush(Color.FromRgb(32, 32, 32)),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(7),
			Padding = new Thickness(11, 9, 9, 9),
			Margin = new Thickness(0, 0, 0, 7),
			Child = grid,
		};
		return row;
	}

	/// <summary>
	/// Takes the English source text and translates it through Tr each time a hint is built.
	/// </summary>
	private static TextBlock Hint(string english)
		=> new()
		{
			Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(english),
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 12.5,
			Foreground = new SolidColorBrush(Color.FromRgb(166, 166, 166)),
		};

	private void ShowError(TextBlock target, string english)
	{
		target.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(english);
		target.Visibility = Visibility.Visible;
	}

	private static Brush ParseBrush(string hex)
	{
		try
		{
			// ConvertFromString throws on text it cannot read as a colour. Any failure falls back
			// to a plain grey brush, so a bad accent value still gives a visible mark. A
			// successfully parsed brush is frozen, which makes it read-only.
			var color = (Color)ColorConverter.ConvertFromString(hex);
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}
		catch
		{
			return new SolidColorBrush(Color.FromRgb(180, 180, 180));
		}
	}
}
