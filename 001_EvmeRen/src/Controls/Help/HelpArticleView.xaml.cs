/*
 * Shows one help article in a rich text box, with the copy, selection and heading navigation a
 * help window needs. Any change to DataContext or ShowDocumentTitle rebuilds the whole flow
 * document from the HelpArticle, applies the shared right-pane font scale first, and scrolls back
 * to the top. The context menu records where it opened so Select Region can pick the paragraph
 * under that point. Each operation swallows exceptions, so a failure only skips that action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;
namespace EvmeRen.Controls.Help;
public partial class HelpArticleView : UserControl {
    /// <summary>
    /// Pointer position relative to ArticleBox, captured when the context menu opens; Select Region
    /// reads it because at click time the pointer is over the menu.
    /// </summary>
    private Point _lastContextPoint;
    public static readonly DependencyProperty ShowDocumentTitleProperty = DependencyProperty.Register(nameof(ShowDocumentTitle), typeof(bool), typeof(HelpArticleView), new FrameworkPropertyMetadata(true, (d, e) => ((HelpArticleView)d).Rebuild()));
    public bool ShowDocumentTitle {
        get => (bool)GetValue(ShowDocumentTitleProperty);
        set => SetValue(ShowDocumentTitleProperty, value);
    }
    public HelpArticleView() {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Rebuild();
    }
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => Rebuild();
    private void Rebuild() {
        try {
            HelpFlowDocumentBuilder.SetRightScale(HelpFontScale.RightScale);
            // A DataContext that is not a HelpArticle reaches the builder as null.
            ArticleBox.Document = HelpFlowDocumentBuilder.Build(DataContext as HelpArticle, ShowDocumentTitle);
            ArticleBox.ScrollToHome();
        } catch {
        }
    }
    public void ScrollToHeading(string headingText) {
        try {
            if (string.IsNullOrWhiteSpace(headingText) || ArticleBox.Document == null)
                return;
            var needle = headingText.Trim();
            foreach (var blk in ArticleBox.Document.Blocks) {
                if (blk is not Paragraph p)
                    continue;
                // The paragraph's whole trimmed text is compared case-insensitively, so a heading
                // matches only as an entire paragraph, and the first match wins.
                var t = new TextRange(p.ContentStart, p.ContentEnd).Text?.Trim() ?? string.Empty;
                if (!string.Equals(t, needle, StringComparison.OrdinalIgnoreCase))
                    continue;
                p.BringIntoView();
                return;
            }
        } catch {
        }
    }
    public void ApplyRightTextScale(double scale) {
        try {
            // The scale goes into the shared HelpFontScale before rebuilding, because Rebuild
            // reads it from there.
            HelpFontScale.RightScale = scale;
            Rebuild();
        } catch {
        }
    }
    public bool IsPointerOverArticle => ArticleBox != null && ArticleBox.IsMouseOver;
    public void SelectAllText() {
        try {
            ArticleBox.Focus();
            ArticleBox.SelectAll();
        } catch {
        }
    }
    public void CopySelection() {
        try {
            if (!ArticleBox.Selection.IsEmpty)
                ArticleBox.Copy();
        } catch {
        }
    }
    private void ArticleBox_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
        try {
            _lastContextPoint = Mouse.GetPosition(ArticleBox);
            if (CopyMenuItem != null)
                CopyMenuItem.IsEnabled = !ArticleBox.Selection.IsEmpty;
        } catch {
        }
    }
    private void CopyMenu_Click(object sender, RoutedEventArgs e) => CopySelection();
    private void SelectAllMenu_Click(object sender, RoutedEventArgs e) => SelectAllText();
    private void SelectRegionMenu_Click(object sender, RoutedEventArgs e) {
        try {
            var par = ArticleBox.GetPositionFromPoint(_lastContextPoint, true);
            var paragraph = par?.Paragraph;
            if (paragraph != null) {
                ArticleBox.Focus();
                ArticleBox.Selection.Select(paragraph.ContentStart, paragraph.ContentEnd);
                return;
            }
        } catch {
        }
        // Selects everything when no paragraph lies under the recorded point or the lookup throws.
        SelectAllText();
    }
}
