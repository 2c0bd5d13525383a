namespace EvmeRen.Helpers.Input;

/// <summary>
/// The render diagnostics of the start: active when the environment variable EVMEREN_UI_DIAGNOSTICS
/// is 1; each capture writes what was shown (the shell window, a window, a process step) to the log
/// with the time since start.
/// </summary>
public static class UiRenderDiagnostics
{
    private static readonly DateTime _start = DateTime.UtcNow;

    public static bool IsActive() => Environment.GetEnvironmentVariable("EVMEREN_UI_DIAGNOSTICS") == "1";

    public static void Capture(string state)
    {
        if (!IsActive()) return;
        EvmeRen.Helpers.Log.Information($"[UiRender] +{(DateTime.UtcNow - _start).TotalMilliseconds:0} ms {state}");
    }

    public static class State
    {
        public static string ShellWindow() => "shell window";

        public static string Window(System.Windows.Window window) => $"window {window.GetType().Name}";

        public static string Process(string step) => $"process {step}";
    }
}
