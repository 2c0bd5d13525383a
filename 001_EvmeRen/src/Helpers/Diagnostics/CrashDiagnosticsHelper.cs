using System;
using System.Text;

namespace EvmeRen.Helpers.Diagnostics;

/// <summary>One-line description of an exception and its inner chain, for log lines.</summary>
public static class CrashDiagnosticsHelper
{
    public static string Describe(Exception? ex)
    {
        if (ex == null) return "<no exception>";
        var sb = new StringBuilder();
        int depth = 0;
        for (Exception? e = ex; e != null && depth < 10; e = e.InnerException, depth++)
        {
            if (depth > 0) sb.Append(" --> ");
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            sb.Append(" (HResult=0x").Append(e.HResult.ToString("X8")).Append(')');
            string? frame = FirstFrame(e);
            if (frame != null) sb.Append(" at ").Append(frame);
        }
        return sb.ToString();
    }

    private static string? FirstFrame(Exception e)
    {
        try
        {
            string? trace = e.StackTrace;
            if (string.IsNullOrEmpty(trace)) return null;
            string first = trace.Split('\n')[0].Trim();
            return first.StartsWith("at ", StringComparison.Ordinal) ? first.Substring(3) : first;
        }
        catch { return null; }
    }
}
