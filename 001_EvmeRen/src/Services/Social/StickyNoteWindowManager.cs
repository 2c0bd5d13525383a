/*
 * Keeps one floating window per note Id and persists each note's open state and geometry through
 * StickyNoteService. Opening marks the note open and saves it before the window is shown; closing
 * saves position and size, drops the window from the map and closes it. NotesChanged is raised
 * after each real open or close, and a window's editor request is re-raised from the manager. On
 * start, every note saved as open is reopened on the UI dispatcher. ClampToScreen is a standalone
 * helper that fits a rectangle to the virtual screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Social;

public class StickyNoteWindowManager
{
    private readonly StickyNoteService _service;
    /// <summary>
    /// Keyed by note Id; an entry exists only while its window is open and is removed by CloseNote
    /// or by the window's Closed event.
    /// </summary>
    private readonly Dictionary<string, FloatingStickyNoteWindow> _openWindows = new();
    public event EventHandler? NotesChanged;
    public event EventHandler<StickyNote>? OpenInEditorRequested;

    public StickyNoteWindowManager(StickyNoteService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public async Task OpenNoteAsync(StickyNote note, bool bringToFront = false)
    {
        // An already-open note is only activated, so bringToFront, the save and NotesChanged are
        // all skipped.
        if (_openWindows.TryGetValue(note.Id, out var existing))
        {
            existing.Activate();
            return;
        }

        note.IsOpen = true;
        // Saved before the window exists; UpdateNoteAsync ignores Ids not in the store, so such a
        // note still opens without its open flag being persisted.
        await _service.UpdateNoteAsync(note);

        var window = new FloatingStickyNoteWindow(note, this);
        _openWindows[note.Id] = window;
        window.Closed += (_, _) => _openWindows.Remove(note.Id);
        window.OpenInEditorRequested += (_, n) => OpenInEditorRequested?.Invoke(this, n);
        // Show() must be called first so the window exists; Topmost=true then brings it
        // above borderless full-screen game windows.
        window.Show();

        if (bringToFront)
        {
            try
            {
                // Topmost is raised only briefly and reset to the pin setting once the dispatcher
                // is idle.
                window.Topmost = true;
                window.Activate();
                // Return to the note's pinned setting once the application is idle.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => { try { window.Topmost = note.IsPinned; } catch { } }),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch { }
        }

        NotesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CloseNote(string noteId)
    {
        if (_openWindows.TryGetValue(noteId, out var window))
        {
            // The saved size is the window size minus 28, with floors of 100 and 50; a 328×228
            // window saves 300×200, and a 110×60 window saves 100×50.
            double visualW = System.Math.Max(100, window.Width - 28);
            double visualH = System.Math.Max(50, window.Height - 28);
            // Not awaited, so the window closes at once while the save runs.
            _ = _service.SetNoteOpenState(noteId, false, window.Left, window.Top, visualW, visualH);
            // Removed before Close, so the Closed handler's own Remove finds nothing.
            _openWindows.Remove(noteId);
            window.Close();
            NotesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task RestoreOpenNotesAsync()
    {
        try
        {
            var openNotes = await _service.GetOpenNotesAsync();
            foreach (var note in openNotes)
            {
                // Notes open one at a time on the UI thread; an exception stops the remaining
                // notes and is swallowed below.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await OpenNoteAsync(note);
                });
            }
        }
        catch { }
    }

    public async Task PersistPositionAsync(string noteId, double x, double y, double w, double h)
    {
        // Used while a note stays open, so the open flag is kept true.
        await _service.SetNoteOpenState(noteId, true, x, y, w, h);
    }

    public void HideAll()
    {
        // Hidden windows stay in the map and still count as open.
        foreach (var win in _openWindows.Values)
            win.Visibility = Visibility.Hidden;
    }

    public void ShowAll()
    {
        foreach (var win in _openWindows.Values)
            win.Visibility = Visibility.Visible;
    }

    public void CloseAll()
    {
        // Keys are copied first because CloseNote removes entries while the loop runs.
        var keys = _openWindows.Keys.ToList();
        foreach (var key in keys)
            CloseNote(key);
    }

    public bool IsNoteOpen(string noteId) => _openWindows.ContainsKey(noteId);

    // Keeps a note (x, y, w, h) visible on the virtual screen: fits sizes to it and pulls the origin back on-screen.
    public static (double X, double Y, double W, double H) ClampToScreen(double x, double y, double w, double h)
    {
        // The virtual screen spans all monitors, so its left and top can be negative.
        double vw = SystemParameters.VirtualScreenWidth;
        double vh = SystemParameters.VirtualScreenHeight;
        double vl = SystemParameters.VirtualScreenLeft;
        double vt = SystemParameters.VirtualScreenTop;

        w = Math.Min(w, vw);
        h = Math.Min(h, vh);

        // On a 0,0 1920×1080 screen, x = −50 becomes 20, and x = 1800 with w = 300 overflows to
        // 2100, so x = 1920 − 300 − 20 = 1600.
        if (x < vl) x = vl + 20;
        if (y < vt) y = vt + 20;
        if (x + w > vl + vw) x = vl + vw - w - 20;
        if (y + h > vt + vh) y = vt + vh - h - 20;

        return (x, y, w, h);
    }
}
