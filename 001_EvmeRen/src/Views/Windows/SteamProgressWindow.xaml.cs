using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Controls;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Progress window shown while adding Steam games.
    /// </summary>
    public partial class SteamProgressWindow : Window
    {
        // When set, the window closes instead of minimising
        public static bool AllowClose = false;

        /// <summary>
        /// Only ever set to false in this class, at construction.
        /// </summary>
        public bool ShouldStop { get; private set; }
        public bool HasBeenManuallyDragged => _hasBeenManuallyDragged;
        private bool _hasBeenManuallyDragged = false;

        public SteamProgressWindow()
        {
            InitializeComponent();
            // Starts false so a reused instance never reports a stop before any work has run.
            ShouldStop = false;

            // Fade-in animation — start invisible, animate to full opacity
            Opacity = 0;
            // The animation waits for Loaded, so the window is first drawn at opacity 0 and then
            // fades in over 300 ms.
            Loaded += (_, _) =>
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                BeginAnimation(OpacityProperty, fadeIn);
            };
        }

        // ---- Public update methods ----

        public void SetProgressText(string text)
        {
            ProgressText.Text = text;
            UpdateMainWindowMinimizedLink();
        }

        public void SetDetailText(string text)
        {
            ProgressDetailText.Text = text;
            UpdateMainWindowMinimizedLink();
        }

        public void SetCountText(string text)
        {
            ProgressCountText.Text = text;
            UpdateMainWindowMinimizedLink();
        }

        /// <summary>
        /// A maximum of zero or less becomes 1, so an empty run still gives the bar a valid range.
        /// With (0, 0) the bar shows as empty.
        /// </summary>
        public void SetProgress(int current, int maximum)
        {
            ProgressBar.Maximum = maximum > 0 ? maximum : 1;
            ProgressBar.Value = current;
        }

        /// <summary>Sets the header cover art image.</summary>
        public void SetCoverArt(System.Windows.Media.Imaging.BitmapImage image)
        {
            ProgressCoverArt.Source = image;
        }

        /// <summary>Shows or hides the equalizer indicator next to the progress count.</summary>
        public void SetEqualizerVisible(bool visible)
        {
            EqualizerIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateMainWindowMinimizedLink()
        {
        }

        // ---- Window event handlers ----

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Minimise rather than close
            WindowState = WindowState.Minimized;
        }

        public void ShowWindow()
        {
            Show();
            Activate();
        }

        /// <summary>
        /// Unless AllowClose is set, closing by Alt+F4 or the system menu is cancelled and the
        /// window is minimised, so a running import keeps its progress window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (AllowClose)
                return;

            e.Cancel = true;
            WindowState = WindowState.Minimized;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Uses the main window's Left, Top, Width and Height. With a main window at (100, 100)
        /// sized 1000x600, this 460x200 window goes to (370, 300).
        /// </summary>
        public void CenterOnMainWindow()
        {
            if (Application.Current.MainWindow != null)
            {
                var mainWindow = Application.Current.MainWindow;
                double left = mainWindow.Left + (mainWindow.Width / 2.0) - (Width / 2.0);
                double top  = mainWindow.Top  + (mainWindow.Height / 2.0) - (Height / 2.0);
                Left = left;
                Top  = top;
            }
        }

        /// <summary>
        /// Marks the window as user-placed before DragMove, so callers can tell from
        /// HasBeenManuallyDragged to stop re-centring it.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                _hasBeenManuallyDragged = true;
                DragMove();
            }
        }
    }
}
