namespace EvmeRen.Helpers;

/// <summary>Diagnostic notices: a headline and its detail, logged at debug level.</summary>
public static class DebugHelper
{
    public static void Notice(string message, string detail)
        => Log.Debug(string.IsNullOrEmpty(detail) ? message : message + " | " + detail);
}
