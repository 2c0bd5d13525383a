/*
 * User social preferences: email notices for requests, default presence, who may send requests,
 * message toasts and profile visibility, which are strings defaulting to "online", "everyone" and
 * "public".
 */
namespace EvmeRen.Models.Social;

public class SocialSettings
{
    public bool EmailOnRequestSent { get; set; } = true;
    public bool EmailOnRequestReceived { get; set; } = true;
    public string DefaultPresence { get; set; } = "online";
    public string AllowRequestsFrom { get; set; } = "everyone";
    public bool MessageToastsEnabled { get; set; } = true;
    /// <summary>Visibility of your profile card stats: public | friends_only.</summary>
    public string ProfileVisibility { get; set; } = "public";
}
