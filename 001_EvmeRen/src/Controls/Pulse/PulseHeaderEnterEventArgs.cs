using System;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// Raised by <see cref="PulseHeaderBar"/> when the box has keyboard focus and the
/// user presses Enter. The host sets <see cref="Handled"/> when it has dealt with
/// the key, and the bar then marks the key event handled.
/// </summary>
public sealed class PulseHeaderEnterEventArgs : EventArgs
{
    /// <summary>
    /// This starts false. Any handler may set it to true, and the last writer wins when several
    /// handlers are attached.
    /// </summary>
    public bool Handled { get; set; }
}
