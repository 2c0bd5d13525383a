using System;
using System.Globalization;
using EvmeRen.Helpers.Diagnostics;

namespace EvmeRen.Helpers;

public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error,
}

/// <summary>
/// The app log. Every line at or above <see cref="LogConfig.MinimumLevel"/> joins the session's
/// breadcrumb ring, which crash reports embed; warnings and errors also go to the persistent
/// (encrypted) trace through <see cref="CrashLogger.Breadcrumb"/>; on the developer's machine all
/// of it is appended to the debug log file as well.
/// </summary>
public static class Log
{
    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Information(string message) => Write(LogLevel.Information, message);

    public static void Warning(string message) => Write(LogLevel.Warning, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    private static void Write(LogLevel level, string message)
    {
        try
        {
            if (level < LogConfig.MinimumLevel) return;
            string text = "[" + Tag(level) + "] " + message;
            if (level >= LogLevel.Warning) CrashLogger.Breadcrumb(text);
            else SessionLifecycleLogger.RecordBreadcrumb(text);
            DebugLog.WriteToDebugFiles(LogConfig.DebugFileName,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
        }
        catch { /* logging must never affect the app */ }
    }

    private static string Tag(LogLevel level) => level switch
    {
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        _ => "ERR",
    };
}
