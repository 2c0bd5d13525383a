using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Turns a raw exception or a server error code into short, plain-English text for a status bar or
/// message box. The underlying exception is still recorded as a CrashLogger breadcrumb, so the user
/// sees a sentence rather than a type name while the details stay in the log.
///
/// Deliberately a fallback, not a replacement for specific handling. Call sites that already
/// recognise an outcome keep their own handling and must not route through here.
/// </summary>
public static class FriendlyError
{
    /// <summary>For a transport or I/O failure the client did not anticipate.</summary>
    public static string For(Exception? ex, string? context = null)
    {
        Log(ex, context);
        return ex switch
        {
            HttpRequestException => LocalizationManager.Tr(
                "We couldn't reach the server. Check your internet connection and try again."),

            TaskCanceledException or TimeoutException => LocalizationManager.Tr(
                "That took too long to respond. Please try again."),

            UnauthorizedAccessException => LocalizationManager.Tr(
                "EvmeRen doesn't have permission to open that. Try running it again, or pick a different folder."),

            FileNotFoundException or DirectoryNotFoundException => LocalizationManager.Tr(
                "That file couldn't be found. It may have been moved or deleted."),

            IOException => LocalizationManager.Tr(
                "EvmeRen couldn't read or write that file. Make sure the drive is connected and has free space."),

            JsonException => LocalizationManager.Tr(
                "We got an unexpected response. Please try again in a moment."),

            // Deliberately catch-all below these: an unknown exception should never reach the
            // screen as a type name.
            ArgumentException or FormatException => Generic,
            _ => Generic,
        };
    }

    /// <summary>For a known error code returned by the server (auth, donate, claim).</summary>
    public static string ForServerCode(string? code, string? context = null)
    {
        if (!string.IsNullOrWhiteSpace(code))
            Log(null, context, "serverCode=" + code);

        return (code ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "insufficient_cr" or "insufficient_credits" or "not_enough_cr"
                => LocalizationManager.Tr("You don't have enough CR for that yet."),

            "item_unavailable" or "not_available" or "out_of_stock"
                => LocalizationManager.Tr("That item isn't available right now."),

            "already_owned" or "already_claimed" or "already_purchased"
                => LocalizationManager.Tr("You already have this one."),

            "daily_cap_reached" or "cap_reached" or "daily_limit"
                => LocalizationManager.Tr("You've reached today's limit. It resets tomorrow."),

            "rate_limited" or "too_many_requests"
                => LocalizationManager.Tr("You're going a bit fast. Please wait a moment and try again."),

            "condition_not_met" or "not_unlocked" or "not_eligible"
                => LocalizationManager.Tr("We're still confirming this one. Check back shortly."),

            "unauthorized" or "invalid_token" or "token_expired" or "not_signed_in"
                => LocalizationManager.Tr("Please sign in again to continue."),

            "banned" or "suspended"
                => LocalizationManager.Tr("This account can't do that right now. Contact support if you think this is a mistake."),

            "maintenance" or "service_unavailable"
                => LocalizationManager.Tr("This feature is briefly unavailable. Please try again soon."),

            "already_reported"
                => LocalizationManager.Tr("You have already reported this."),

            "reporting_disabled"
                => LocalizationManager.Tr("Reporting is turned off for your account."),

            _ => Generic,
        };
    }

    public static string Generic => LocalizationManager.Tr("Something went wrong. Please try again.");

    private static void Log(Exception? ex, string? context, string? extra = null)
    {
        // Breadcrumb rather than a crash entry: this is a fallback message for an error the user
        // has already been told about, not a fatal failure.
        try
        {
            var where = string.IsNullOrWhiteSpace(context) ? "" : "[" + context + "] ";
            var message = ex != null
                ? ex.GetType().Name + ": " + ex.Message + (extra is null ? "" : " | " + extra)
                : extra ?? "";
            if (string.IsNullOrWhiteSpace(message)) return;
            CrashLogger.Breadcrumb("[friendly-error] " + where + message);
        }
        catch
        {
            // Logging a friendly error must never itself surface one.
        }
    }
}
