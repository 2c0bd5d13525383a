using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls
{
    /// <summary>
    /// (i-up-021) Segmented console switcher: a row of console chips (All
    /// Systems, Steam, Epic…). Exactly ONE chip is selected at a time;
    /// clicking a chip sets <see cref="SelectedConsole"/>, which the host
    /// binds two-way to apply its console filter. New entries flow in as
    /// additional chips via <see cref="Systems"/>.
    /// </summary>
    public partial class ConsoleSwitcher : UserControl
    {
        public static readonly DependencyProperty SystemsProperty =
            DependencyProperty.Register(nameof(Systems), typeof(IEnumerable),
                typeof(ConsoleSwitcher), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to "All Systems". Two-way by default, so a chip click writes straight back to
        /// the host's bound property.
        /// </summary>
        public static readonly DependencyProperty SelectedConsoleProperty =
            DependencyProperty.Register(nameof(SelectedConsole), typeof(string),
                typeof(ConsoleSwitcher),
                new FrameworkPropertyMetadata("All Systems",
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ConsoleSwitcher()
        {
            InitializeComponent();
        }

        /// <summary>The ordered chip list.</summary>
        public IEnumerable Systems
        {
            get => (IEnumerable)GetValue(SystemsProperty);
            set => SetValue(SystemsProperty, value);
        }

        /// <summary>
        /// The selected chip's console key, or the neutral "All Systems".
        /// Bound two-way by default so the host stays the single source of
        /// truth for the filter.
        /// </summary>
        public string SelectedConsole
        {
            get => (string)GetValue(SelectedConsoleProperty);
            set => SetValue(SelectedConsoleProperty, value);
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the bound item. Only string items change the selection; other item types
            // are ignored. Clicking the already-selected chip changes nothing.
            if (sender is System.Windows.Controls.Button btn &&
                btn.Tag is string consoleKey)
            {
                // Raise back up: the host applies the filter.
                SelectedConsole = consoleKey;
            }
        }
    }
}
