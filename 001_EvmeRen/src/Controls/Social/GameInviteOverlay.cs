using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.Controls.Social;

/// <summary>
/// A friend's party invite: "{friend} wants to play {game}" with JOIN, which launches the game
/// from the library, and NOT NOW. Shown on the server's game-invite push, over the main window;
/// it waits while an onboarding lock holds popups back.
/// </summary>
public sealed class GameInviteOverlay : UserControl
{
    private static GameInviteOverlay? _current;
    private readonly TextBlock _line = new() { Foreground = Brushes.White, FontSize = 16, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _note = new() { Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly Button _join = new() { MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
    private string _gameName = "", _platform = "", _appId = "";

    private GameInviteOverlay()
    {
        var notNow = new Button { MinWidth = 90, Content = Tr("NOT NOW") };
        notNow.Click += (_, _) => Dismiss();
        _join.Content = Tr("JOIN");
        _join.Click += async (_, _) => await JoinAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(notNow);
        buttons.Children.Add(_join);
        var body = new StackPanel();
        body.Children.Add(_line);
        body.Children.Add(_note);
        body.Children.Add(buttons);
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
        scrim.MouseDown += (_, _) => Dismiss();
        var grid = new Grid();
        grid.Children.Add(scrim);
        grid.Children.Add(new Border
        {
            Child = body,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x24)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 460,
        });
        Content = grid;
    }

    public static void Show(string? fromName, string? fromPublicId, string? gameName, string? platform, string? appId)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return;
        var app = Application.Current;
        if (app is null) return;
        if (app.Dispatcher.CheckAccess()) Open();
        else app.Dispatcher.BeginInvoke(new Action(Open));

        void Open()
        {
            try
            {
                if (App.Services?.GetService<OnboardingLockService>()?.IsLocked == true) { PopupTrafficController.RunWhenClear(Open); return; }
                var inst = _current ??= new GameInviteOverlay();
                inst.OpenFor(string.IsNullOrWhiteSpace(fromName) ? fromPublicId ?? "" : fromName!, gameName!, platform ?? "", appId ?? "");
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("GameInviteOverlay.Show (suppressed): " + ex.Message); }
        }
    }

    private void OpenFor(string fromName, string gameName, string platform, string appId)
    {
        _gameName = gameName;
        _platform = platform;
        _appId = appId;
        _line.Text = string.Format(Tr("{0} wants to play {1} with you."), fromName, gameName);
        var game = FindGame();
        _note.Text = game is null ? Tr("That game isn't in your library.")
                   : game.IsRunning ? string.Format(Tr("{0} is already running."), gameName)
                   : string.Format(Tr("Launch {0} now?"), gameName);
        _join.Visibility = game is null || game.IsRunning ? Visibility.Collapsed : Visibility.Visible;
        _join.IsEnabled = true;
        if (!OverlayHost.Mount(this, 999999250)) return;
        Visibility = Visibility.Visible;
        TaskbarAttention.RequestMainWindow();
    }

    /// <summary>The invite's game in the library: by app id on the invite's platform first, then
    /// by name, preferring the invite's platform.</summary>
    private GameData? FindGame()
    {
        var games = (Application.Current?.MainWindow as MainWindow)?.ViewModel?.Games;
        if (games is null) return null;
        if (!string.IsNullOrWhiteSpace(_appId))
        {
            var byId = games.FirstOrDefault(g => g is not null
                && string.Equals(g.AppId?.Trim(), _appId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(_platform) || string.Equals(g.Platform, _platform, StringComparison.OrdinalIgnoreCase)));
            if (byId != null) return byId;
        }
        return games
            .Where(g => g is not null && string.Equals(g.Name?.Trim(), _gameName.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(g => string.Equals(g.Platform, _platform, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }

    private async Task JoinAsync()
    {
        try
        {
            var main = Application.Current?.MainWindow as MainWindow;
            var game = FindGame();
            if (main is null || game is null) { Dismiss(); return; }
            _join.IsEnabled = false;
            Dismiss();
            if (!game.IsRunning) await GameLaunchOrchestrator.PlayAsync(game, main).ConfigureAwait(true);
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("GameInviteOverlay.Join (suppressed): " + ex.Message); }
    }

    private void Dismiss()
    {
        Visibility = Visibility.Collapsed;
        try { OverlayHost.Unmount(this); } catch { }
    }

    private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);
}
