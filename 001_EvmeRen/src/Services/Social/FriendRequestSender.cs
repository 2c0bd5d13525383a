using EvmeRen.Models.Social;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Social;

/// <summary>
/// Sends one friend request from an add button: checks the request cooldowns, sends through the
/// friend service, records the send, and turns the server's answer into a
/// <see cref="FriendRequestOutcome"/> with a short status line.
/// </summary>
public static class FriendRequestSender
{
    public static async Task<FriendRequestOutcome> SendAsync(string publicId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(publicId))
            return new FriendRequestOutcome { Message = FriendlyError.Generic };
        var friends = App.Services?.GetService<IFriendService>();
        if (friends is null)
            return new FriendRequestOutcome { Message = LocalizationManager.Tr("Friends aren't available right now.") };

        var throttle = App.Services?.GetService<FriendRequestThrottle>();
        if (throttle != null && !throttle.CanSendTo(publicId))
            return new FriendRequestOutcome { Message = LocalizationManager.Tr("Please wait a moment before sending another request.") };

        SocialActionResult result;
        try { result = await friends.SendRequestAsync(publicId.Trim(), ct).ConfigureAwait(true); }
        catch { result = new SocialActionResult { Ok = false, Error = "network" }; }

        if (result.Ok)
        {
            throttle?.RecordSent(publicId);
            return new FriendRequestOutcome { Sent = true, Message = LocalizationManager.Tr("Friend request sent.") };
        }
        return Classify(result.Error);
    }

    /// <summary>
    /// An error naming an existing friendship or request counts as already there; a block on
    /// either side as blocked; anything else carries the friendly message for its code.
    /// </summary>
    internal static FriendRequestOutcome Classify(string? error)
    {
        var code = (error ?? "").Trim().ToLowerInvariant();
        if (code.Contains("already") || code.Contains("pending") || code.Contains("exists"))
            return new FriendRequestOutcome { AlreadyThere = true };
        if (code.Contains("blocked"))
            return new FriendRequestOutcome { Blocked = true, Message = LocalizationManager.Tr("You can't send this player a friend request.") };
        if (code == "network")
            return new FriendRequestOutcome { Message = LocalizationManager.Tr("Network error — please try again.") };
        return new FriendRequestOutcome { Message = FriendlyError.ForServerCode(error, "FriendRequest") };
    }
}
