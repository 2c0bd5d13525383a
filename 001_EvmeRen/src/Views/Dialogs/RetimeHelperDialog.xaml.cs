using System.IO;
using System.Windows;
using EvmeRen.Helpers;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Retimes a run from its recording: the runner scrubs to the first and last frames of the run,
    /// marks them, and saves the time between the two marks. <see cref="Saved"/> stays false when
    /// the dialog is cancelled or the marks are not in order.
    /// </summary>
    public partial class RetimeHelperDialog : Window
    {
        private static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(1000.0 / 60.0);
        private TimeSpan? _start;
        private TimeSpan? _end;
        private bool _playing;
        private bool _seekingFromCode;

        public RetimeHelperDialog(string? recordingPath)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(recordingPath) && File.Exists(recordingPath))
            {
                Player.Source = new Uri(recordingPath, UriKind.Absolute);
                Player.Play();
                Player.Pause();
            }
            else
            {
                NoVideoText.Visibility = Visibility.Visible;
            }
            Closed += (_, _) => { try { Player.Close(); } catch { } };
        }

        public bool Saved { get; private set; }

        public long RetimedMs { get; private set; }

        private void Player_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (Player.NaturalDuration.HasTimeSpan) Seek.Maximum = Player.NaturalDuration.TimeSpan.TotalMilliseconds;
        }

        private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_seekingFromCode) return;
            Player.Position = TimeSpan.FromMilliseconds(e.NewValue);
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_playing) Player.Pause(); else Player.Play();
            _playing = !_playing;
        }

        private void Back_Click(object sender, RoutedEventArgs e) => Step(-Frame);
        private void Forward_Click(object sender, RoutedEventArgs e) => Step(Frame);

        private void Step(TimeSpan delta)
        {
            Player.Pause();
            _playing = false;
            var pos = Player.Position + delta;
            if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;
            Player.Position = pos;
            _seekingFromCode = true;
            Seek.Value = pos.TotalMilliseconds;
            _seekingFromCode = false;
        }

        private void MarkStart_Click(object sender, RoutedEventArgs e) { _start = Player.Position; UpdateResult(); }
        private void MarkEnd_Click(object sender, RoutedEventArgs e) { _end = Player.Position; UpdateResult(); }

        private void UpdateResult()
        {
            bool ok = _start.HasValue && _end.HasValue && _end.Value > _start.Value;
            RetimedMs = ok ? (long)Math.Round((_end!.Value - _start!.Value).TotalMilliseconds) : 0;
            ResultText.Text = ok ? SpeedrunTimeFormat.Format(RetimedMs) : string.Empty;
            SaveButton.IsEnabled = ok;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (RetimedMs <= 0) return;
            Saved = true;
            Close();
        }
    }
}
