using System.Windows;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Asks for a new category's name and its split names (one a line, blank lines dropped).
    /// <see cref="Created"/> stays false when the dialog is cancelled.
    /// </summary>
    public partial class NewSplitsDialog : Window
    {
        public NewSplitsDialog()
        {
            InitializeComponent();
        }

        public bool Created { get; private set; }

        public string CategoryName { get; private set; } = string.Empty;

        public IReadOnlyList<string> SplitNames { get; private set; } = Array.Empty<string>();

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            CategoryName = NameBox.Text?.Trim() ?? string.Empty;
            SplitNames = (SplitsBox.Text ?? string.Empty)
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
            Created = true;
            Close();
        }
    }
}
