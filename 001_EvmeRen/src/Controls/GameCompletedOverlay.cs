using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Controls;

/// <summary>
/// The celebration card shown over the main content when a game is completed, and the queue of
/// reward cards (retro reward, achievement, session mastered, lifetime milestone) that
/// share it. Cards show one at a time; each is dismissed by a click or after a timeout. Cards not
/// yet shown are kept on disk so that a later run can replay them.
/// </summary>
public sealed class GameCompletedOverlay : UserControl
{
    private sealed record Card(string Key, string Title, string Subtitle, string Detail);

    private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(8);
    private static readonly List<Card> Pending = new();
    private static readonly object Gate = new();
    private static Card? _showing;
    private static IntPtr _lastGameHwnd;

    private static string OwedPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvmeRen", "owed-completion-cards.json");

    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly TextBlock _detail;
    private readonly DispatcherTimer _timer;

    public GameCompletedOverlay()
    {
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0));
        Cursor = System.Windows.Input.Cursors.Hand;
        var card = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _title = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _subtitle = new TextBlock { FontSize = 16, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        _detail = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        card.Children.Add(_title);
        card.Children.Add(_subtitle);
        card.Children.Add(_detail);
        Content = OverlayCard.Frame(card);
        _timer = new DispatcherTimer { Interval = ShowTime };
        _timer.Tick += (_, _) => Dismiss();
        MouseLeftButtonUp += (_, _) => Dismiss();
    }

    /// <summary>The game window that was last in the foreground, read when a card is queued.</summary>
    public static IntPtr LastActiveGameHwndPublic
    {
        get
        {
            try
            {
                var hwnd = EvmeRen.Helpers.Win32.GameWindowProbe.TryGetForegroundGameWindowHandle((uint)Environment.ProcessId);
                if (hwnd != IntPtr.Zero) _lastGameHwnd = hwnd;
            }
            catch { }
            return _lastGameHwnd;
        }
    }

    /// <summary>Shows the completion summary of a game that was just stored as completed.</summary>
    public static void ShowSummary(CompletedGame game)
    {
        if (game == null) return;
        var detail = game.HundredPercent ? LocalizationManager.Tr("100% complete") : LocalizationManager.Tr("Completed");
        if (!string.IsNullOrEmpty(game.System)) detail += " · " + game.System;
        Queue(new Card("completed:" + game.Id, LocalizationManager.Tr("GAME COMPLETED"), game.GameTitle, detail));
    }

    // A fallback for a retro reward whose live card may have been missed.
    public static void MaybeQueueRetroAchievementCard(string gameName, IntPtr hwnd)
    {
        Queue(new Card("retro-reward:" + gameName, LocalizationManager.Tr("RETRO REWARD"), gameName,
            LocalizationManager.Tr("Achievement reward earned")));
    }

    // One card for each retro achievement unlocked live.
    public static void MaybeQueueAchievementCard(string gameName, IntPtr hwnd)
    {
        Queue(new Card("achievement:" + gameName + ":" + DateTime.UtcNow.Ticks, LocalizationManager.Tr("ACHIEVEMENT UNLOCKED"), gameName, string.Empty));
    }

    public static void MaybeQueueSessionMasteredCard(string gameName, int earnedGain, int elapsedMinutes, IntPtr hwnd)
    {
        Queue(new Card("mastered:" + gameName, LocalizationManager.Tr("GAME MASTERED"), gameName,
            string.Format(LocalizationManager.Tr("+{0} achievements in {1} min"), earnedGain, elapsedMinutes)));
    }

    public static void MaybeQueueLifetimeMilestoneCard(object category, object thresholdHours, object grantedPoints, IntPtr hwnd)
    {
        Queue(new Card("milestone:" + category + ":" + thresholdHours, LocalizationManager.Tr("LIFETIME MILESTONE"),
            string.Format(LocalizationManager.Tr("{0}: {1} hours"), category, thresholdHours),
            string.Format(LocalizationManager.Tr("+{0} points"), grantedPoints)));
    }

    /// <summary>Replays the cards still owed from a previous run.</summary>
    public static async Task RestoreOwedAsync()
    {
        List<Card>? owed = null;
        try
        {
            if (File.Exists(OwedPath))
                owed = JsonSerializer.Deserialize<List<Card>>(await File.ReadAllTextAsync(OwedPath));
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("GameCompletedOverlay owed read (suppressed): " + ex.Message); }
        if (owed == null) return;
        foreach (var card in owed) Queue(card);
    }

    // A card whose key is already queued or showing is not queued twice.
    private static void Queue(Card card)
    {
        lock (Gate)
        {
            if (_showing?.Key == card.Key || Pending.Any(c => c.Key == card.Key)) return;
            Pending.Add(card);
            SaveOwed();
        }
        RunOnUi(ShowNext);
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private static void ShowNext()
    {
        var overlay = (Application.Current?.MainWindow as MainWindow)?.GameCompletedOverlay;
        if (overlay == null) return;
        Card next;
        lock (Gate)
        {
            if (_showing != null || Pending.Count == 0) return;
            next = Pending[0];
            Pending.RemoveAt(0);
            _showing = next;
            SaveOwed();
        }
        overlay._title.Text = next.Title;
        overlay._subtitle.Text = next.Subtitle;
        overlay._detail.Text = next.Detail;
        overlay._detail.Visibility = string.IsNullOrEmpty(next.Detail) ? Visibility.Collapsed : Visibility.Visible;
        overlay.Visibility = Visibility.Visible;
        overlay._timer.Start();
    }

    private void Dismiss()
    {
        _timer.Stop();
        Visibility = Visibility.Collapsed;
        lock (Gate) _showing = null;
        ShowNext();
    }

    // Called under Gate: the cards not yet shown are what a later run owes.
    private static void SaveOwed()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OwedPath)!);
            File.WriteAllText(OwedPath, JsonSerializer.Serialize(Pending));
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("GameCompletedOverlay owed write (suppressed): " + ex.Message); }
    }
}
