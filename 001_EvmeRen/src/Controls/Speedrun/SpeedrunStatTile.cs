/*
 * Stat tile control holding two string dependency properties, a value and a label, that the host
 * sets or binds; InitializeComponent loads the markup that displays them.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Stat tile for the Statistics tab: a value line and a label, set through
    /// <see cref="ValueText"/> and <see cref="LabelText"/>.
    /// </summary>
    public partial class SpeedrunStatTile : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both properties default to an empty string, so an unset tile shows blank text and the
        /// wrappers' casts never return null unless null is explicitly assigned.
        /// </summary>
        public static readonly DependencyProperty ValueTextProperty =
            DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(SpeedrunStatTile), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(SpeedrunStatTile), new PropertyMetadata(string.Empty));

        /// <summary>
        /// WPF bindings and XAML set dependency properties through SetValue directly, bypassing
        /// these wrappers, so any logic added to them would be skipped.
        /// </summary>
        public string ValueText
        {
            get => (string)GetValue(ValueTextProperty);
            set => SetValue(ValueTextProperty, value);
        }

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        public SpeedrunStatTile()
        {
            InitializeComponent();
        }
    }
}
