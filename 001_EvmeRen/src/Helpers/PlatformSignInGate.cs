/*
 * Gates each platform's sign-in on a remote feature flag named platform.<key>.signin_enabled.
 * IsAllowed reads the flag. TryStartSignIn either lets the caller go ahead or shows a modal
 * maintenance dialog, whose text ResolveMessage builds from remote config. If a service is missing
 * or a call throws, sign-in stays allowed and the message falls back to its built-in text.
 */
using System;
using System.Windows;

namespace EvmeRen.Helpers;

/// <summary>
/// True while a platform's SIGN IN button is usable. Driven by remote launcher config
/// (<c>platform.&lt;key&gt;.signin_enabled</c>); defaults ON unless the
/// server disables it during maintenance.
/// </summary>
public static class PlatformSignInGate
{
    private const string DefaultSharedMessage =
        "{platform} sign-in is temporarily disabled while we fix an issue on our end. " +
        "Please check the EvmeRen Discord for the latest updates — we'll have it back as soon as possible.";

    public static bool IsAllowed(string platformKey)
    {
        // Fails open: a null feature gate or any exception counts as enabled, so a config outage
        // never blocks sign-in.
        try { return App.FeatureGate?.IsEnabled(EnabledKey(platformKey)) ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// False when the gate is closed — shows the shared maintenance dialog.
    /// Callers should leave their existing status/busy handling alone on false.
    /// </summary>
    public static bool TryStartSignIn(string platformKey, string displayName, Window? owner)
    {
        // Returning true here is the only way the caller gets to continue; every later path
        // returns false.
        if (IsAllowed(platformKey))
            return true;

        try
        {
            // The dialog is centred on the owner when one is given, otherwise on the screen, and
            // ShowDialog blocks until the user closes it.
            var dlg = new EvmeRen.Views.Dialogs.PlatformSignInDisabledDialog(
                displayName + " SIGN-IN UNAVAILABLE",
                ResolveMessage(platformKey, displayName))
            {
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            dlg.ShowDialog();
        }
        catch { /* no UI marshal */ }
        // Returns false even when building or showing the dialog threw.
        return false;
    }

    private static string ResolveMessage(string platformKey, string displayName)
    {
        var overrideKey = OverrideKey(platformKey);
        var overrideMsg = "";
        var shared = DefaultSharedMessage;
        try
        {
            var cfg = App.Services?.GetService<EvmeRen.Services.Server.IRemoteConfigProvider>();
            if (cfg != null)
            {
                if (!string.IsNullOrEmpty(overrideKey))
                    overrideMsg = cfg.GetString(overrideKey, "");
                shared = cfg.GetString("platform.signin.disabled_message", DefaultSharedMessage);
            }
        }
        catch { /* defaults */ }

        // A non-blank per-platform override wins; otherwise the shared remote message is used, or
        // the built-in text if there is none. For example, key "steam" with no override and
        // display name "Steam" gives "Steam sign-in is temporarily disabled while we fix an issue
        // on our end…".
        var raw = !string.IsNullOrWhiteSpace(overrideMsg) ? overrideMsg : shared;
        return (raw ?? DefaultSharedMessage).Replace("{platform}", displayName);
    }

    /// <summary>
    /// The listed keys and the fallback give the same pattern, so any key maps to
    /// platform.&lt;key&gt;.signin_enabled.
    /// </summary>
    private static string EnabledKey(string platformKey) => platformKey switch
    {
        "steam" => "platform.steam.signin_enabled",
        "epic" => "platform.epic.signin_enabled",
        "gog" => "platform.gog.signin_enabled",
        "xbox" => "platform.xbox.signin_enabled",
        "retroachievements" => "platform.retroachievements.signin_enabled",
        "discord" => "platform.discord.signin_enabled",
        _ => "platform." + platformKey + ".signin_enabled"
    };

    /// <summary>
    /// Unlisted keys get an empty key, which skips the override lookup and leaves only the shared
    /// message.
    /// </summary>
    private static string OverrideKey(string platformKey) => platformKey switch
    {
        "steam" => "platform.steam.disabled_message",
        "epic" => "platform.epic.disabled_message",
        "gog" => "platform.gog.disabled_message",
        "xbox" => "platform.xbox.disabled_message",
        "retroachievements" => "platform.retroachievements.disabled_message",
        "discord" => "platform.discord.disabled_message",
        _ => "",
    };
}
