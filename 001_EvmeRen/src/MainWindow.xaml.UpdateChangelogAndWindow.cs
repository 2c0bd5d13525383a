/*
 * Sends the signed-in user's per-game preferences to the server, but only for games whose settings
 * differ from the defaults.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;

namespace EvmeRen
{
    public partial class MainWindow
    {
        internal async Task PushUserGamePrefsAsync()
        {
            // No-op when the user isn't signed in. We snapshot the games list on the UI
            // thread (it lives in an ObservableCollection that's not safe to enumerate
            // from a background thread), then push the preferences.
            try
            {
                var auth = App.Services?.GetService<ServerAuthBridge>();
                if (auth is null || !auth.IsSignedIn) return;

                System.Collections.Generic.List<Models.GameData> snapshot = new();
                try
                {
                    snapshot = Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(ViewModel.Games));
                }
                catch { return; } // dispatcher gone during tear-down

                // The list is built from the snapshot, so the loop never touches the live
                // collection.
                var toPush = new System.Collections.Generic.List<Models.Server.UserGamePref>();
                foreach (var g in snapshot)
                {
                    if (g is null) continue;
                    // Entries missing Platform or AppId are skipped, since both values are copied
                    // into each preference.
                    if (string.IsNullOrWhiteSpace(g.Platform) || string.IsNullOrWhiteSpace(g.AppId)) continue;

                    // A game is sent only if at least one flag is set or at least one text field
                    // has non-whitespace content; games with all-default settings are left out.
                    var hasNonDefault =
                        g.IsPinned ||
                        g.IsHidden ||
                        g.IsHallOfFame ||
                        !string.IsNullOrWhiteSpace(g.CustomTags) ||
                        !string.IsNullOrWhiteSpace(g.Notes) ||
                        !string.IsNullOrWhiteSpace(g.PersonalReview);
                    if (!hasNonDefault) continue;

                    // IsHallOfFame is sent as IsFavorite, and null text fields become empty
                    // strings.
                    toPush.Add(new Models.Server.UserGamePref
                    {
                        Platform       = g.Platform,
                        AppId          = g.AppId,
                        IsPinned       = g.IsPinned,
                        IsHidden       = g.IsHidden,
                        IsFavorite     = g.IsHallOfFame,
                        CustomTags     = g.CustomTags      ?? string.Empty,
                        Notes          = g.Notes           ?? string.Empty,
                        PersonalReview = g.PersonalReview  ?? string.Empty,
                    });
                }

                // No request is made when no game qualifies.
                if (toPush.Count == 0) return;

                var client = new Services.Server.UserGamePrefsClient(auth);
                // ConfigureAwait(false) lets the continuation run off the UI thread; nothing after
                // it touches UI state, and any failure is swallowed by the outer catch.
                await client.PushAsync(toPush).ConfigureAwait(false);
            }
            catch { }
        }

    }
}
