using System.Drawing;
using System.Windows.Forms;

namespace EvmeRen.Helpers;

/// <summary>
/// Custom dark renderer for WinForms ContextMenuStrip so tray menus match the rest of the app
/// (#1C1C1C panel, #3C3C3C border and separators, black hover, #AAA text turning white when selected)
/// instead of the default Windows light strip.
/// </summary>
public class ContextMenuRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Color.FromArgb(28, 28, 28));
        // 28,28,28 is #1C1C1C. It is also used for the image margin and for the fill behind
        // separators, so the menu reads as one flat panel.
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Color.FromArgb(28, 28, 28));
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var color = e.Item.Selected
            ? Color.FromArgb(0, 0, 0)
            : Color.FromArgb(28, 28, 28);
        using var brush = new SolidBrush(color);
        // The item is filled from its own origin using its size, because item render coordinates
        // are relative to the item.
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var brush = new SolidBrush(Color.FromArgb(28, 28, 28));
        e.Graphics.FillRectangle(brush, e.Item.Bounds);

        // The separator is a single line drawn across the full width at the item's vertical
        // midpoint.
        var y = e.Item.Height / 2;
        using var pen = new Pen(Color.FromArgb(60, 60, 60));
        e.Graphics.DrawLine(pen, 0, y, e.Item.Width, y);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The text colour is set before calling base, because base does the actual drawing.
        e.TextColor = e.Item.Selected ? Color.White : Color.FromArgb(170, 170, 170);
        base.OnRenderItemText(e);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Color.FromArgb(60, 60, 60));
        // The border rectangle is shrunk by one pixel, since DrawRectangle draws its right and
        // bottom edges outside the given size.
        e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
    }
}
