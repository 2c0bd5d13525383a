namespace EvmeRen.Services.Core;

/// <summary>
/// Loads the screen-capture parts on a background thread at start-up, so the first real capture
/// does not pay for it.
/// </summary>
public static class GraphicsCapturePrewarm
{
    private static int _warmed;

    public static void Warm()
    {
        if (Interlocked.Exchange(ref _warmed, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try { _ = Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported(); }
            catch { }
        });
    }
}
