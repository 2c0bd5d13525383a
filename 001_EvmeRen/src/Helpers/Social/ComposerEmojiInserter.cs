using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Controls.Social;
using EvmeRen.ViewModels.Overlay;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Opens the shared <see cref="EmojiPicker"/> anchored on a composer's face
/// button and splices the chosen glyph into that composer's caret position.
///
/// Shared between the in-game overlay composer and the floating conversation
/// window composer so both behave identically. Keeping the insertion logic
/// here — instead of duplicating it in each view's code-behind — guarantees
/// the behaviour stays in lockstep when the picker changes.
/// </summary>
public static class ComposerEmojiInserter
{
    /// <summary>
    /// Opens the picker and injects the selected glyph into the composer that
    /// lives in the same container as the clicked face button.
    /// </summary>
    public static void OpenFromButton(object? sender)
    {
        // Non-FrameworkElement senders cannot anchor the picker and are ignored.
        if (sender is not FrameworkElement anchor) return;
        TextBox? composer = FindComposerBox(anchor);
        Open(anchor, composer);
    }

    /// <summary>
    /// Resolves the best composer TextBox near a face button. Walks up the
    /// visual tree a few levels looking for a sibling TextBox without
    /// hard-coding either composer's exact x:Name. Returns null when no
    /// sensible TextBox is found.
    /// </summary>
    private static TextBox? FindComposerBox(DependencyObject node)
    {
        // Up to 8 levels of ancestor walking is plenty for both composer
        // layouts; going deeper risks grabbing an unrelated TextBox from the
        // surrounding chrome.
        DependencyObject? current = node;
        // The walk starts from the parent, so only TextBoxes beside or above the button are
        // searched, nearest container first.
        for (int i = 0; current != null && i < 8; i++)
        {
            current = VisualTreeHelper.GetParent(current);
            if (current == null) break;
            // The first TextBox found in visual-child order wins; a container holding two
            // TextBoxes returns whichever comes first.
            var hit = FindTextBox(current);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Depth-first descent looking for the first TextBox in the subtree.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject node)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            // A TextBox's own template children are not searched further once it matches.
            if (child is TextBox tb) return tb;
            var nested = FindTextBox(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Opens the picker anchored on <paramref name="anchor"/>. Does nothing
    /// when there is no composer or no picker.
    /// </summary>
    /// <param name="anchor">Element the picker is anchored on.</param>
    /// <param name="composer">The TextBox to splice glyphs into.</param>
    public static void Open(FrameworkElement anchor, TextBox? composer)
    {
        // No picker opens without a composer, so a click on a button with no TextBox nearby does
        // nothing.
        if (composer == null) return;
        var picker = EmojiPicker.Current;
        if (picker == null) return;
        picker.Show(anchor, glyph =>
        {
            if (string.IsNullOrEmpty(glyph)) return;
            string text = composer.Text ?? "";
            // The caret index is read when the glyph is chosen, not when the picker opens, so
            // later edits are respected.
            int caret = composer.CaretIndex;
            // An out-of-range caret is treated as end-of-text rather than throwing from Insert.
            if (caret < 0 || caret > text.Length) caret = text.Length;
            composer.Text = text.Insert(caret, glyph);
            // +glyph.Length lands the caret after the inserted emoji so the
            // next character the user types threads onto it naturally.
            composer.CaretIndex = caret + glyph.Length;
            // Focus returns to the composer because the picker popup took it.
            composer.Focus();
        });
    }
}
