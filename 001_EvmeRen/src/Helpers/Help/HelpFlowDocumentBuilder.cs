using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Controls.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;
using EvmeRen.Services.Help;
using Documents = System.Windows.Documents;
using Shapes = System.Windows.Shapes;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// Builds the right-pane <see cref="FlowDocument"/> from a <see cref="HelpArticle"/> block tree.
///
/// <para>Near-black dark-first surfaces with a mint green accent (a green rule signals a major
/// heading, a small green dot a bullet), bold white headings, high-contrast body copy, and a gold
/// "PRO TIP" callout. Plain greys otherwise. Localization is via <see cref="LocalizationManager"/>
/// with English fallbacks. All brushes here are frozen for cross-window sharing.</para>
/// </summary>
public static class HelpFlowDocumentBuilder
{
    // ----- palette (SPEC-aligned, inlined as hex) -----
    private const string StepCircleFill = "#2100C853"; // translucent mint disc behind the step numeral ("#21" = 33/255 alpha)
    /// <summary>
    /// The numeral colour is brighter than Accent so it stays legible over the translucent disc.
    /// </summary>
    private const string StepNumberFg = "#00E676"; // bright green step numeral — reads over the mint disc

    // NOTE callout — card muted slate/green, body softened green-white, label section green.
    private const string NoteBg = "#0B1410";        // deep muted slate/green card
    private const string NoteBorder = "#1F2A1F";    // low-contrast border
    private const string NoteBody = "#CDE9D8";      // soft green-white body copy
    private const string InfoGeometry = "F0 M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 Z M11,6 H13 V8.5 H11 Z M11,10.5 H13 V17.5 H11 Z";
    private const string BodyFg = "#DADADA";      // high-contrast body / row fill (#DADADA–#E5E5E5)
    private const string White = "#FFFFFF";        // titles + bold emphasis
    private const string Accent = "#00C853";       // mint green — rules, bullets, links, accent runs
    private const string HeadingL3 = "#3FE07E";    // section heading (SPEC)
    private const string Muted = "#B8B8B8";        // de-emphasised lines
    private const string FaintRule = "#1C1C1C";    // section card border (SPEC)
    private const string ProTipsLabel = "#7A7A7A"; // low-key footer label (SPEC)
    private const string ProTipBg = "#141008";     // dark gold-tinted callout surface (SPEC)
    /// <summary>
    /// The first byte is alpha 0x66, 102 of 255, which is roughly a 40% opaque gold border.
    /// </summary>
    private const string ProTipBorder = "#66D4AF37"; // translucent gold border (SPEC)
    private const string ProTipLabel = "#E6C25A";  // bright gold label
    private const string ProTipBody = "#E4D8B6";   // warm tip body (SPEC sample)
    private const string CtxRowBg = "#0E0E0E";     // SPEC NonGameContextMenuTable row
    private const string CtxRowBorder = "#1C1C1C";
    private const string CtxEffect = "#B8B8B8";    // Effect column
    private const string CtxSep = "#5A5A5A";       // dash between menu item and effect
    private const string KeyCapBg = "#1B1B1B";     // KeyCap styling (SPEC)
    private const string KeyCapBorder = "#3A3A3A";
    private const string KeyCapFg = "#EDEDED";

    // Outline lightbulb glyph (24px design, scaled).
    private const string LightbulbGeometry = "M12,2 A7,7 0 0 0 8,14.5 V16 H16 V14.5 A7,7 0 0 0 12,2 Z M9,17.5 H15 V19 H9 Z M10,20 H14 V21 A1,1 0 0 1 13,22 H11 A1,1 0 0 1 10,21 Z";

    /// <summary>Renders an explicit 1..N numbered list as green numerals on a mint disc with the
    /// step body indented beside it: one Paragraph per step (matching the bullet style), a leading
    /// numeral disc and a hanging indent, with a faint rule between consecutive steps.</summary>
    private static void AppendNumberedSteps(FlowDocument doc, HelpBlock block)
    {
        if (block.Items is null) return;
        var n = block.Items.Count;
        for (int i = 0; i < n; i++)
        {
            var runs = block.Items[i];
            // The disc diameter and the hanging indent both go through Sz, so the numeral column
            // tracks font scale. For example, at scale 1.0 the disc is 23 wide and the hang is 23
            // + 11 = 34.
            double indentW = Sz(23); // dark disc + border
            double stepHang = indentW + Sz(11);
            var p = new Paragraph
            {
                FontSize = Sz(15),
                Foreground = Brush(BodyFg),
                LineHeight = 25,
                Margin = new Thickness(stepHang, 8, 0, 8),
                TextIndent = -stepHang,
            };

            // A small fixed-size leading disc holds the step numeral, drawn as geometry so the
            // marker always reads as a visible number.
            var numberGrid = new Grid { Width = indentW, Height = indentW, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // The fill's alpha byte is 0x21, or 33 of 255, so the disc is translucent over the
            // page background.
            numberGrid.Children.Add(new Ellipse { Width = indentW, Height = indentW, Fill = Brush(StepCircleFill), Stroke = Brush(Accent), StrokeThickness = 1.4 });
            numberGrid.Children.Add(StepNumberGlyph((i + 1).ToString(CultureInfo.InvariantCulture), Sz(12.5), StepNumberFg));
            // Wrap the disc Grid so the step body column starts right after the marker.
            var discWrap = new Grid { Width = stepHang, Height = indentW };
            discWrap.Children.Add(numberGrid);
            p.Inlines.Add(new InlineUIContainer(discWrap) { BaselineAlignment = BaselineAlignment.Center });

            AddRuns(p.Inlines, runs);

            doc.Blocks.Add(p);

            // Separators go only between steps, so n steps give n - 1 rules and no trailing rule
            // after the last.
            if (i < n - 1)
            {
                // The rule starts at stepHang so it underlines the body column, not the numeral
                // disc.
                doc.Blocks.Add(new BlockUIContainer(new Border { Height = 1, Background = Brush(FaintRule) }) { Margin = new Thickness(stepHang, 0, 0, 0) });
            }
        }
    }

    /// <summary>The step numeral rendered as a bold Path geometry from formatted text, shifted to
    /// its own bounds and centred in its cell.</summary>
    private static Shapes.Path StepNumberGlyph(string text, double fontSize, string fillHex)
    {
        var typeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, Brush(fillHex), 1.0);
        // The glyph is built as outline geometry from FormattedText, not a TextBlock, so it keeps
        // the exact glyph shape and sizes to its ink box.
        Geometry geom = ft.BuildGeometry(new Point(0, 0));
        var b = geom.Bounds;
        // Moves the glyph so its ink box starts at 0,0. The font's ascent and side bearings would
        // otherwise push the digit off-centre in the disc. An empty geometry has no usable bounds,
        // so it is left untranslated.
        if (!b.IsEmpty) geom.Transform = new TranslateTransform(-b.X, -b.Y);
        var path = new Shapes.Path
        {
            Data = geom,
            Fill = Brush(fillHex),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return path;
    }

    // ----- note callout (muted slate/green card, green info glyph + green "NOTE" label, soft body) -----

    private static Section BuildNote(HelpBlock block)
    {
        var card = new Section
        {
            Background = Brush(NoteBg),
            BorderBrush = Brush(NoteBorder),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 6),
        };

        var header = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 5),
        };
        // The info glyph is drawn in Accent green while the label uses HeadingL3. Both sit on one
        // baseline-centred header line.
        header.Inlines.Add(new InlineUIContainer(Glyph(InfoGeometry, 15, 15, Accent)) { BaselineAlignment = BaselineAlignment.Center });
        header.Inlines.Add(new Run("  "));
        header.Inlines.Add(new Run(L("Help_Note_Label", "NOTE"))
        {
            FontWeight = FontWeights.Bold,
            Foreground = Brush(HeadingL3),
            FontSize = Sz(11),
        });
        card.Blocks.Add(header);

        var body = new Paragraph
        {
            Foreground = Brush(NoteBody),
            FontSize = Sz(13.5),
            LineHeight = 21,
            Margin = new Thickness(0),
        };
        AddRuns(body.Inlines, block.Runs);
        card.Blocks.Add(body);

        return card;
    }

    // ----- public entry -----

    /// <summary>
    /// Backing scale for the document + bespoke renderers. Defaults to 1.0 (no change) and is set
    /// via <see cref="SetRightScale"/> so the right pane can be sized per language. Applied on top
    /// of <see cref="FontScaleService"/>.
    /// </summary>
    private static double _rightScale = 1.0;
    /// <summary>
    /// The scale is static, so it affects every document built afterwards in the process. Documents
    /// already built keep their sizes. Set it before calling Build.
    /// </summary>
    public static void SetRightScale(double scale) => _rightScale = scale;
    private static double Sz(double baseSize)
    {
        // The global font scale is applied first, then the right-pane multiplier. For example, a
        // base of 15 at font scale 1.2 and right scale 0.9 gives 15 × 1.2 × 0.9 = 16.2.
        double baseScaled = Services.Core.FontScaleService.Scaled(baseSize);
        return baseScaled * _rightScale;
    }

    /// <summary>
    /// Builds a fully-constructed <see cref="FlowDocument"/> from <paramref name="article"/> and
    /// FULLY constructs it (brushes, geometry, containers) before returning.
    /// </summary>
    /// <param name="article">The article to render.</param>
    /// <param name="includeTitle">
    /// True (default) to render the article/category title as a FlowDocument Paragraph at the top
    /// of the document. False when the caller hosts a separate article header above the viewer
    /// and wants the title omitted here to avoid a duplicate.
    /// </param>
    public static FlowDocument Build(HelpArticle article, bool includeTitle = true)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = Sz(15),
            Foreground = Brush(BodyFg),
            PagePadding = new Thickness(34, 22, 34, 34),
            TextAlignment = TextAlignment.Left,
            IsHyphenationEnabled = false,
        };

        // A null article still yields a styled, empty document, so callers never receive null.
        if (article is null) return doc;

        // The title is passed through raw as TitleKey text and is not sent through L. A null key
        // renders an empty title line.
        if (includeTitle) AppendTitle(doc, article.TitleKey);

        foreach (var block in article.Body)
        {
            AppendBlock(doc, block);
        }

        // The footer and its divider appear only when there is at least one tip. An article with
        // no tips ends with no trailing rule.
        if (article.ProTips.Count > 0)
        {
            AppendProTipsFooter(doc, article.ProTips);
        }

        return doc;
    }

    // ----- title & rule -----

    private static void AppendTitle(FlowDocument doc, string? title)
    {
        doc.Blocks.Add(new Paragraph(new Run(title ?? string.Empty))
        {
            FontSize = Sz(26),
            FontWeight = FontWeights.Bold,
            Foreground = Brush(White),
            LineHeight = 33,
            Margin = new Thickness(0, 0, 0, 2),
        });

        // short accent rule lifts it off the body onto its own line, symmetric spacing
        doc.Blocks.Add(Rule(66, 3, new Thickness(0, 12, 0, 6)));
    }

    // ----- block dispatch -----

    private static void AppendBlock(FlowDocument doc, HelpBlock block)
    {
        if (block is null) return;

        switch (block.Kind)
        {
            case HelpBlockKind.Heading:
                AppendHeading(doc, block);
                break;

            case HelpBlockKind.Paragraph:
                doc.Blocks.Add(BuildParagraph(block));
                break;

            case HelpBlockKind.BulletList:
                AppendBullets(doc, block);
                break;

            case HelpBlockKind.IconGlossaryRow:
                doc.Blocks.Add(BuildGlossaryRow(block));
                break;

            case HelpBlockKind.ContextMenuRow:
                doc.Blocks.Add(BuildContextMenuRow(block));
                break;

            case HelpBlockKind.ProTip:
                doc.Blocks.Add(BuildProTip(block));
                break;

            case HelpBlockKind.ImageSlot:
                doc.Blocks.Add(BuildImageSlot(block));
                break;

            case HelpBlockKind.KeyHint:
                doc.Blocks.Add(BuildKeyHint(block));
                break;

            case HelpBlockKind.NumberedSteps:
                AppendNumberedSteps(doc, block);
                break;

            case HelpBlockKind.Note:
                doc.Blocks.Add(BuildNote(block));
                break;

            // Unknown block kinds degrade to a plain paragraph built from their runs, not dropped.
            default:
                doc.Blocks.Add(BuildParagraph(block));
                break;
        }
    }

    // ----- headings -----

    private static void AppendHeading(FlowDocument doc, HelpBlock block)
    {
        string text = block.Text ?? string.Empty;

        // Levels are matched exactly. 1 and 3 get their own styles, and 2, 0 and any other value
        // all fall to the sub-heading style.
        if (block.Level == 1)
        {
            // major section: bold white heading with a mint rule under it
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontSize = Sz(21),
                FontWeight = FontWeights.Bold,
                Foreground = Brush(White),
                LineHeight = 28,
                Margin = new Thickness(0, 28, 0, 2),
            });
            // The major rule is a fixed 50 px and is not scaled, unlike the heading font above it.
            doc.Blocks.Add(Rule(50, 2.5, new Thickness(0, 6, 0, 4)));
        }
        else if (block.Level == 3)
        {
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontSize = Sz(12.5),
                FontWeight = FontWeights.Bold,
                Foreground = Brush(HeadingL3),
                Margin = new Thickness(0, 16, 0, 2),
            });
        }
        else
        {
            // level 2 (and unknown): section sub-heading, no rule, with a generous top gap so a
            // subsection never sits flush against the prior section.
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontSize = Sz(16.5),
                FontWeight = FontWeights.Bold,
                Foreground = Brush(HeadingL3),
                LineHeight = 23,
                Margin = new Thickness(0, 20, 0, 5),
            });
        }
    }

    // ----- body paragraphs -----

    private static Paragraph BuildParagraph(HelpBlock block)
    {
        var p = new Paragraph
        {
            FontSize = Sz(15),
            Foreground = Brush(BodyFg),
            LineHeight = 26,
            Margin = new Thickness(0, 3, 0, 10), // generous blank-line gap (~10px / ~blank-line) between paragraphs (SPEC §6)
        };
        AddRuns(p.Inlines, block.Runs);
        return p;
    }

    // ----- bullets -----

    private static void AppendBullets(FlowDocument doc, HelpBlock block)
    {
        if (block.Items is null) return;

        foreach (var runs in block.Items)
        {
            var p = new Paragraph
            {
                FontSize = Sz(15),
                Foreground = Brush(BodyFg),
                LineHeight = 25,
                Margin = new Thickness(22, 4, 0, 4),
                TextIndent = -14,
            };

            // A green dot bullet in a fixed-width leading cell so every bullet hangs off a shared
            // left rail (items wrap as a block, not a straight line).
            var dotGrid = new Grid { Width = 14 };
            dotGrid.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = Brush(Accent), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
            p.Inlines.Add(new InlineUIContainer(dotGrid) { BaselineAlignment = BaselineAlignment.Center });
            AddRuns(p.Inlines, runs);

            doc.Blocks.Add(p);
        }
    }

    // ----- icon glossary rows -----

    private static Paragraph BuildGlossaryRow(HelpBlock block)
    {
        var p = new Paragraph
        {
            FontSize = Sz(13),
            Margin = new Thickness(30, 5, 0, 5),
            TextIndent = -30,
        };

        // vector monochrome glyph; gap before the label -> 30px indent
        var icon = HelpIconResolver.Resolve(block.IconKey);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Top;
        p.Inlines.Add(new InlineUIContainer(new Grid
        {
            Width = 30,
            Height = 24,
            Children = { icon },
        }) { BaselineAlignment = BaselineAlignment.TextBottom });

        p.Inlines.Add(new Run(block.Label ?? string.Empty)
        {
            FontWeight = FontWeights.Bold,
            Foreground = Brush(White),
            FontSize = Sz(13),
        });

        if (!string.IsNullOrEmpty(block.Meaning))
        {
            p.Inlines.Add(new LineBreak());
            p.Inlines.Add(new Run(block.Meaning)
            {
                Foreground = Brush(Muted),
                FontSize = Sz(13),
            });
        }

        return p;
    }

    // ----- NonGameContextMenuTable rows (SPEC: #0E0E0E + #1C1C1C border, bold white item,
    // muted effect column, bold green fee note; no icons) -----

    private static Section BuildContextMenuRow(HelpBlock block)
    {
        var card = new Section
        {
            Background = Brush(CtxRowBg),
            BorderBrush = Brush("#1C1C1C"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var p = new Paragraph
        {
            FontSize = Sz(13),
            Margin = new Thickness(0),
        };
        p.Inlines.Add(new Run(block.MenuItem ?? string.Empty)
        {
            FontWeight = FontWeights.Bold,
            Foreground = Brush(White),
        });
        // The dash separator is added only when there is an effect, so an item with no effect
        // shows no trailing dash.
        if (!string.IsNullOrEmpty(block.Effect))
        {
            p.Inlines.Add(new Run("   -   ") { Foreground = Brush(CtxSep) });
            p.Inlines.Add(new Run(block.Effect)
            {
                Foreground = Brush(Muted),
                FontSize = Sz(12.5),
            });
        }
        if (!string.IsNullOrEmpty(block.FeeNote))
        {
            p.Inlines.Add(new Run("   "));
            p.Inlines.Add(new Run(block.FeeNote)
            {
                FontWeight = FontWeights.Bold,
                Foreground = Brush(Accent),
                FontSize = Sz(11.5),
            });
        }

        card.Blocks.Add(p);
        return card;
    }

    // ----- pro tip (SPEC callout: #141008 + 40% gold border, gold bulb + bold gold "PRO TIP", warm body) -----

    private static Section BuildProTip(HelpBlock block)
    {
        var card = new Section
        {
            Background = Brush(ProTipBg),
            BorderBrush = Brush(ProTipBorder),
            BorderThickness = new Thickness(1),
            // same interior padding as the NOTE callout
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 6),
        };

        var header = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 5),
        };
        // Two spaces follow the bulb as a fixed gap before the label.
        header.Inlines.Add(new InlineUIContainer(Glyph(LightbulbGeometry, 14, 15, ProTipLabel)) { BaselineAlignment = BaselineAlignment.Center });
        header.Inlines.Add(new Run("  "));
        header.Inlines.Add(new Run(L("Help_ProTip_Single", "PRO TIP"))
        {
            FontWeight = FontWeights.Bold,
            Foreground = Brush(ProTipLabel),
            FontSize = Sz(11),
        });
        card.Blocks.Add(header);

        var body = new Paragraph
        {
            Foreground = Brush(ProTipBody),
            FontSize = Sz(13.5),
            LineHeight = 21, // ~1.5 for a calm multi-line readout (SPEC §2)
            Margin = new Thickness(0),
        };
        AddRuns(body.Inlines, block.Runs);
        card.Blocks.Add(body);

        return card;
    }

    // ----- image slot (SPEC HelpImageSlot) -----

    private static BlockUIContainer BuildImageSlot(HelpBlock block)
    {
        // HelpImageSlot is given the whole block and reads whatever image fields it needs from it.
        var slot = new HelpImageSlot { Block = block };
        var container = new BlockUIContainer(slot)
        {
            Margin = new Thickness(0, 2, 0, 4),
        };
        return container;
    }

    // ----- KeyCap hint (SPEC: bordered monospace chips + unprefixed description) -----

    private static Paragraph BuildKeyHint(HelpBlock block)
    {
        var p = new Paragraph
        {
            FontSize = Sz(13),
            Margin = new Thickness(0, 5, 0, 5),
        };

        // A null key list still renders the description alone.
        if (block.Keys is not null)
        {
            foreach (var key in block.Keys)
            {
                p.Inlines.Add(new InlineUIContainer(new Border
                {
                    Background = Brush(KeyCapBg),
                    BorderBrush = Brush(KeyCapBorder),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 8, 3),
                    Child = new TextBlock
                    {
                        Text = key ?? string.Empty,
                        Foreground = Brush(KeyCapFg),
                        FontSize = Sz(12),
                        FontWeight = FontWeights.SemiBold,
                        FontFamily = new FontFamily("Consolas"),
                    },
                }) { BaselineAlignment = BaselineAlignment.Center });
                // Every key chip, including the last, is followed by two spaces. This separates
                // the final chip from the description.
                p.Inlines.Add(new Run("  "));
            }
        }

        if (!string.IsNullOrEmpty(block.Description))
        {
            p.Inlines.Add(new Run(block.Description)
            {
                Foreground = Brush(Muted),
                FontSize = Sz(13),
            });
        }

        return p;
    }

    // ----- pro-tips footer -----

    private static void AppendProTipsFooter(FlowDocument doc, IReadOnlyList<HelpBlock> tips)
    {
        // hairline divider with breathing room above
        doc.Blocks.Add(new BlockUIContainer(new Border
        {
            Height = 1,
            Background = Brush("#1C1C1C"),
        })
        {
            Margin = new Thickness(0, 16, 0, 12),
        });

        doc.Blocks.Add(new Paragraph(new Run(L("Help_ProTip_Plural", "PRO TIPS")))
        {
            Foreground = Brush(ProTipsLabel),
            FontSize = Sz(11),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2),
        });

        foreach (var blk in tips)
        {
            // Null entries in the tip list are skipped rather than rendered as empty cards.
            if (blk is null) continue;
            // Footer tips that are ProTip or Paragraph kinds, or any block carrying runs, are all
            // drawn as gold PRO TIP cards. Only run-less blocks of other kinds go through the
            // normal dispatcher. A footer heading with no runs therefore still renders as a
            // heading.
            if (blk.Kind == HelpBlockKind.ProTip || blk.Kind == HelpBlockKind.Paragraph
                || (blk.Runs is not null && blk.Runs.Count > 0))
            {
                doc.Blocks.Add(BuildProTip(blk));
            }
            else
            {
                AppendBlock(doc, blk);
            }
        }
    }

    // ----- shared inline run builder -----

    private static void AddRuns(InlineCollection inlines, IReadOnlyList<HelpRun>? runs)
    {
        // A null run list leaves the paragraph empty rather than failing, and null runs inside the
        // list are skipped.
        if (runs is null) return;

        foreach (var run in runs)
        {
            if (run is null) continue;

            // Cross-link: a run tagged with a LinkArticleId becomes an internal Hyperlink that
            // routes through the shared HelpWindowController instead of opening a new window.
            if (!string.IsNullOrEmpty(run.LinkArticleId) && !string.IsNullOrWhiteSpace(run.Text))
            {
                var hyperlink = new Hyperlink(new Run(run.Text ?? string.Empty))
                {
                    Foreground = Brush(Accent),
                    TextDecorations = TextDecorations.Underline,
                };
                if (run.Bold) hyperlink.FontWeight = FontWeights.Bold;
                if (run.Italic) hyperlink.FontStyle = FontStyles.Italic;
                // The id is copied into a local so the click handler captures this run's target,
                // not the loop variable.
                string target = run.LinkArticleId;
                hyperlink.Click += (s, e) =>
                {
                    // Same shared window; only the article source changes.
                    try { HelpWindowController.Instance.NavigateToArticle(target); }
                    catch { /* best-effort */ }
                };
                inlines.Add(hyperlink);
                continue;
            }

            var r = new Run(run.Text ?? string.Empty);
            if (run.Bold) r.FontWeight = FontWeights.Bold;
            if (run.Italic) r.FontStyle = FontStyles.Italic;
            inlines.Add(r);
        }
    }

    // ----- primitives -----

    /// <summary>A small filled rectangle used as the major-heading accent rule.</summary>
    private static BlockUIContainer Rule(double width, double height, Thickness margin)
    {
        // Fixed-size accent pill: the corner radius is half the height.
        var bar = new Border
        {
            Width = width,
            Height = height,
            Background = Brush(Accent),
            CornerRadius = new CornerRadius(height / 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var container = new BlockUIContainer(bar)
        {
            Margin = margin,
        };
        return container;
    }

    /// <summary>A crisp outline Path glyph (never an emoji or raster) at a chosen size + fill.</summary>
    private static Shapes.Path Glyph(string data, double width, double height, string fillHex)
    {
        var path = new Shapes.Path
        {
            Data = Geometry.Parse(data),
            Fill = Brush(fillHex),
            Stretch = Stretch.Uniform,
            Width = width,
            Height = height,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return path;
    }

    /// <summary>Builds and freezes a <see cref="SolidColorBrush"/> from a #RRGGBB / #AARRGGBB string.</summary>
    private static SolidColorBrush Brush(string hex)
    {
        // The cast assumes a valid #RRGGBB or #AARRGGBB string. An invalid constant throws here at
        // render time.
        var color = (Color)ColorConverter.ConvertFromString(hex);
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable and usable across threads and windows. Every call builds a
        // new brush; none are cached.
        brush.Freeze();
        return brush;
    }

    /// <summary>Localized string lookup with a baked-in English fallback used when the key is
    /// missing or unresolved.</summary>
    private static string L(string key, string fallback)
    {
        try
        {
            string value = LocalizationManager.Instance[key];
            // LocalizationManager can hand back the key itself, or an empty string, when a lookup
            // fails. Both cases count as missing and fall back to the English text.
            return string.IsNullOrEmpty(value) || string.Equals(value, key, System.StringComparison.Ordinal)
                ? fallback
                : value;
        }
        catch
        {
            return fallback;
        }
    }
}
