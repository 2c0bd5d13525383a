using System;
using System.Collections.Generic;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Drives the per-row "typing…" dots on the friend list
/// (<see cref="FriendListItemViewModel.IsTyping"/>). Rows register themselves through a
/// weak reference — there is no central collection to unwind when a friend is removed or the
/// list refreshes. Inbound typing indicators light a row; a 5 s per-peer timer clears it,
/// because there is no "stopped typing" event and the dots must not hang forever.
/// </summary>
public static class TypingRowTracker
{
    /// <summary>
    /// Each new indicator restarts the countdown, so dots clear 5 s after the last one.
    /// </summary>
    private const int HideAfterSeconds = 5;

    private static readonly object Gate = new();
    private static readonly List<WeakReference<FriendListItemViewModel>> Rows = new();
    private static readonly Dictionary<string, System.Windows.Threading.DispatcherTimer> Timers =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _hooked;

    /// <summary>Track a row; its IsTyping then follows inbound typing indicators for its peer.</summary>
    public static void Register(FriendListItemViewModel row)
    {
        if (row is null || string.IsNullOrEmpty(row.PublicId)) return;
        lock (Gate)
        {
            // Dead rows are pruned on every register so the list doesn't grow across refreshes.
            Sweep();
            Rows.Add(new WeakReference<FriendListItemViewModel>(row));
            // The TypingReceived subscription is made once for the process and never removed.
            if (_hooked) return;
            _hooked = true;
        }
        try
        {
            // Resolved outside the lock; a missing service leaves _hooked true, so it is never
            // tried again.
            var messaging = App.Services?.GetService<IMessagingService>();
            if (messaging is not null) messaging.TypingReceived += OnTyping;
        }
        catch { /* messaging host unavailable — dots simply never light */ }
    }

    private static void OnTyping(string fromPublicId, long conversationId)
    {
        if (string.IsNullOrEmpty(fromPublicId)) return;
        // Timers are DispatcherTimers and IsTyping binds to UI, so all work runs on the UI thread.
        OnUi(() =>
        {
            SetTyping(fromPublicId, true);
            lock (Gate)
            {
                if (Timers.TryGetValue(fromPublicId, out var reused))
                {
                    // Stop then Start resets the interval; Start alone on a running timer does not
                    // restart it.
                    reused.Stop();
                    reused.Start(); // re-arm: each indicator extends the dots
                    return;
                }
                var fresh = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(HideAfterSeconds),
                };
                // Captures the id as first seen, so Remove uses the same key even under
                // case-insensitive lookup.
                string who = fromPublicId;
                fresh.Tick += (_, _) =>
                {
                    fresh.Stop();
                    lock (Gate) { Timers.Remove(who); }
                    SetTyping(who, false);
                };
                // Keyed case-insensitively, matching how SetTyping compares row ids.
                Timers[fromPublicId] = fresh;
                fresh.Start();
            }
        });
    }

    private static void SetTyping(string publicId, bool typing)
    {
        // Rows are collected under the lock but set outside it so property-change handlers don't
        // run while it is held.
        List<FriendListItemViewModel> hit = new();
        lock (Gate)
        {
            Sweep();
            foreach (var weak in Rows)
            {
                if (!weak.TryGetTarget(out var row)) continue;
                if (string.Equals(row.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
                    hit.Add(row);
            }
        }
        foreach (var row in hit)
            row.IsTyping = typing;
    }

    private static void Sweep()
    {
        // Lock held by caller. Dead weak refs are pruned lazily.
        for (int i = Rows.Count - 1; i >= 0; i--)
            if (!Rows[i].TryGetTarget(out _)) Rows.RemoveAt(i);
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke blocks the caller until the UI runs the action; with no application it runs
        // inline.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}
