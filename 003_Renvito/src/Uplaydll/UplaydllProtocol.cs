using System;
using Google.Protobuf.Reflection;
namespace Renvito.Uplaydll
{
    /// <summary>
    /// This has the same numbers and wire names as Renvito.Uplayauxdll.InitResult for 1 to 3. Keep
    /// them aligned if values move between the two.
    /// </summary>
    public enum InitResult {
        /// <summary>
        /// all good, weeee :)
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("InitResult_Success")]
        Success = 1,
        /// <summary>
        /// this should be rare
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("InitResult_Failure")]
        Failure = 2,
        /// <summary>
        /// game client needs a reconnect to activate authorization bypass
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("InitResult_ReconnectRequired")]
        ReconnectRequired = 3,
        /// <summary>
        /// game client needs to be restarted from renvito client
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("InitResult_RestartWithGameLauncherRequired")]
        RestartWithGameLauncherRequired = 4,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Numbers 1 to 6 are wire values, so a new product kind needs a new number and must not reuse
    /// an existing one.
    /// </summary>
    public enum ProductType {
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_Game")]
        Game = 1,
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_Addon")]
        Addon = 2,
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_Package")]
        Package = 3,
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_Consumable")]
        Consumable = 4,
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_ConsumablePack")]
        ConsumablePack = 5,
        [global::Google.Protobuf.Reflection.OriginalName("ProductType_Bundle")]
        Bundle = 6,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Owned and NotOwned are not the only outcomes. Preordered, Suspended and Locked are separate
    /// states that a plain owned-or-not check would miss.
    /// </summary>
    public enum ProductOwnership {
        [global::Google.Protobuf.Reflection.OriginalName("ProductOwnership_Owned")]
        Owned = 1,
        [global::Google.Protobuf.Reflection.OriginalName("ProductOwnership_Preordered")]
        Preordered = 2,
        [global::Google.Protobuf.Reflection.OriginalName("ProductOwnership_Suspended")]
        Suspended = 3,
        [global::Google.Protobuf.Reflection.OriginalName("ProductOwnership_NotOwned")]
        NotOwned = 4,
        [global::Google.Protobuf.Reflection.OriginalName("ProductOwnership_Locked")]
        Locked = 5,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// These are separate numbered values, not flags, so only one state is carried at a time.
    /// </summary>
    public enum ProductState {
        /// <summary>
        /// The product is visible in the library
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("ProductState_Visible")]
        Visible = 1,
        /// <summary>
        /// The product can be downloaded
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("ProductState_Downloadable")]
        Downloadable = 2,
        /// <summary>
        /// The product can be launched
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("ProductState_Playable")]
        Playable = 3,
        /// <summary>
        /// The expiration date has been reached
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("ProductState_Expired")]
        Expired = 4,
    }
}
namespace Renvito.Uplaydll
{
    public enum ProductActivation {
        [global::Google.Protobuf.Reflection.OriginalName("ProductActivation_Purchased")]
        Purchased = 1,
        [global::Google.Protobuf.Reflection.OriginalName("ProductActivation_Trial")]
        Trial = 2,
        [global::Google.Protobuf.Reflection.OriginalName("ProductActivation_Subscription")]
        Subscription = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Unknown is a separate value from Failed, so an unknown outcome is not reported as a failure.
    /// </summary>
    public enum CheckoutResult {
        [global::Google.Protobuf.Reflection.OriginalName("CheckoutResult_Ok")]
        Ok = 1,
        [global::Google.Protobuf.Reflection.OriginalName("CheckoutResult_Failed")]
        Failed = 2,
        [global::Google.Protobuf.Reflection.OriginalName("CheckoutResult_Unknown")]
        Unknown = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// FailedGameNotOwned is a separate code from the general Unavailable and Aborted results.
    /// </summary>
    public enum GameLaunchResult {
        [global::Google.Protobuf.Reflection.OriginalName("GameLaunchResult_Success")]
        Success = 1,
        [global::Google.Protobuf.Reflection.OriginalName("GameLaunchResult_Unavailable")]
        Unavailable = 2,
        [global::Google.Protobuf.Reflection.OriginalName("GameLaunchResult_Aborted")]
        Aborted = 3,
        [global::Google.Protobuf.Reflection.OriginalName("GameLaunchResult_FailedGameNotOwned")]
        FailedGameNotOwned = 4,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// This is the older presence enum. OnlineStatusV2 uses different numbers, so an OnlineStatus
    /// value cannot be cast directly to OnlineStatusV2.
    /// </summary>
    public enum OnlineStatus {
        /// <summary>
        /// online and available
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Presence_Online")]
        PresenceOnline = 1,
        /// <summary>
        /// offline
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Presence_Offline")]
        PresenceOffline = 2,
        /// <summary>
        /// online in a game? maybe.. keep by now
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Presence_InGame")]
        PresenceInGame = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// The values are 1, 2, 4 and 8, each a single distinct bit, unlike the sequential numbering
    /// used elsewhere. Value 3 is not a member, and casting 3 gives an unnamed value.
    /// </summary>
    public enum OnlineStatusV2 {
        /// <summary>
        /// offline
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("OnlineStatus_Offline")]
        OnlineStatusOffline = 1,
        /// <summary>
        /// dnd
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("OnlineStatus_DoNotDisturb")]
        OnlineStatusDoNotDisturb = 2,
        /// <summary>
        /// away
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("OnlineStatus_Away")]
        OnlineStatusAway = 4,
        /// <summary>
        /// online
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("OnlineStatus_Online")]
        OnlineStatusOnline = 8,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// None is 1, not 0, so a zero value does not mean no injection.
    /// </summary>
    public enum OverlayInjectionMethod {
        [global::Google.Protobuf.Reflection.OriginalName("OverlayInjectionMethod_None")]
        None = 1,
        [global::Google.Protobuf.Reflection.OriginalName("OverlayInjectionMethod_Default")]
        Default = 2,
        [global::Google.Protobuf.Reflection.OriginalName("OverlayInjectionMethod_SDK")]
        Sdk = 3,
    }
}
namespace Renvito.Uplaydll
{
    public enum OverlayState {
        [global::Google.Protobuf.Reflection.OriginalName("OverlayState_Error")]
        Error = 1,
        [global::Google.Protobuf.Reflection.OriginalName("OverlayState_Showing")]
        Showing = 2,
        [global::Google.Protobuf.Reflection.OriginalName("OverlayState_Hidden")]
        Hidden = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is None, so a message that leaves the partner field unset reads as no partner.
    /// </summary>
    public enum TargetPartner {
        [global::Google.Protobuf.Reflection.OriginalName("TargetPartner_None")]
        None = 0,
        [global::Google.Protobuf.Reflection.OriginalName("TargetPartner_EpicGames")]
        EpicGames = 1,
        /// <summary>
        /// Obsolete makes uses of this member produce compiler warnings. The number 2 is still
        /// decoded from the wire, so keep it reserved.
        /// </summary>
        [global::System.ObsoleteAttribute()]
        [global::Google.Protobuf.Reflection.OriginalName("TargetPartner_Neowiz")]
        Neowiz = 2,
        [global::Google.Protobuf.Reflection.OriginalName("TargetPartner_Microsoft")]
        Microsoft = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// The member names give pixel sizes, but the wire values are 1 to 3. Do not send the pixel
    /// number as the value; for example, 128 maps to 2.
    /// </summary>
    public enum AvatarSize {
        [global::Google.Protobuf.Reflection.OriginalName("AvatarSize_64")]
        _64 = 1,
        [global::Google.Protobuf.Reflection.OriginalName("AvatarSize_128")]
        _128 = 2,
        [global::Google.Protobuf.Reflection.OriginalName("AvatarSize_256")]
        _256 = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// RequestSent and RequestReceived record the direction of a pending request, and None is 4
    /// rather than 0.
    /// </summary>
    public enum Relationship {
        /// <summary>
        /// User to user friend request frequest sent. Request was not yet accepted by the user
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Relationship_RequestSent")]
        RequestSent = 1,
        /// <summary>
        /// User to user was received. Request was not yet accepted by the user
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Relationship_RequestReceived")]
        RequestReceived = 2,
        /// <summary>
        /// User is a friend
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Relationship_Friend")]
        Friend = 3,
        /// <summary>
        /// User don't have any relationship with the other user
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Relationship_None")]
        None = 4,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Show is zero, so an unset section field reads as Show.
    /// </summary>
    public enum OverlaySection {
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Show")]
        Show = 0,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Home")]
        Home = 1,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Achievements")]
        Achievements = 2,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Actions")]
        Actions = 3,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Chat")]
        Chat = 4,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Friends")]
        Friends = 5,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Party")]
        Party = 6,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Rewards")]
        Rewards = 7,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Shop")]
        Shop = 8,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_ProductActivation")]
        ProductActivation = 9,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_PendingGameInvites")]
        PendingGameInvites = 10,
        /// <summary>
        /// compatibility with U2 overlay
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_Challenges")]
        Challenges = 11,
        [global::Google.Protobuf.Reflection.OriginalName("OverlaySection_GameOptions")]
        GameOptions = 12,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// The order goes from most restricted (Closed = 1) to least restricted (Open = 4).
    /// GameSessionJoinability uses a different order and starts at zero.
    /// </summary>
    public enum MultiplayerSessionJoinability {
        [global::Google.Protobuf.Reflection.OriginalName("MultiplayerSessionJoinability_Closed")]
        Closed = 1,
        [global::Google.Protobuf.Reflection.OriginalName("MultiplayerSessionJoinability_InviteOnly")]
        InviteOnly = 2,
        [global::Google.Protobuf.Reflection.OriginalName("MultiplayerSessionJoinability_FriendsOnly")]
        FriendsOnly = 3,
        [global::Google.Protobuf.Reflection.OriginalName("MultiplayerSessionJoinability_Open")]
        Open = 4,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is None, so an unset field means not streamed.
    /// </summary>
    public enum StreamingType {
        [global::Google.Protobuf.Reflection.OriginalName("StreamingType_None")]
        None = 0,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingType_CloudPlay")]
        CloudPlay = 1,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingType_RemotePlay")]
        RemotePlay = 2,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingType_SharePlay")]
        SharePlay = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is Unspecified, so an unset input type is distinct from every real input kind.
    /// </summary>
    public enum StreamingInputType {
        [global::Google.Protobuf.Reflection.OriginalName("StreamingInputType_Unspecified")]
        Unspecified = 0,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingInputType_Gamepad")]
        Gamepad = 1,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingInputType_KeyboardMouse")]
        KeyboardMouse = 2,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingInputType_Touch")]
        Touch = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is Unspecified. Tv is the C# spelling, while the wire name keeps "TV".
    /// </summary>
    public enum StreamingDeviceType {
        [global::Google.Protobuf.Reflection.OriginalName("StreamingDeviceType_Unspecified")]
        Unspecified = 0,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingDeviceType_Desktop")]
        Desktop = 1,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingDeviceType_Smartphone")]
        Smartphone = 2,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingDeviceType_Tablet")]
        Tablet = 3,
        [global::Google.Protobuf.Reflection.OriginalName("StreamingDeviceType_TV")]
        Tv = 4,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// The wire names are lower camel case with no type prefix. Codes 1 to 3 match
    /// Renvito.Uplayauxdll.OperationResult, and codes 4 to 11 exist only here.
    /// </summary>
    public enum OperationResult {
        [global::Google.Protobuf.Reflection.OriginalName("ok")]
        Ok = 1,
        [global::Google.Protobuf.Reflection.OriginalName("invalidArgument")]
        InvalidArgument = 2,
        [global::Google.Protobuf.Reflection.OriginalName("connectionError")]
        ConnectionError = 3,
        [global::Google.Protobuf.Reflection.OriginalName("notFound")]
        NotFound = 4,
        /// <summary>
        /// The C# member is NotApartyLeader, while its wire name is notAPartyLeader.
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("notAPartyLeader")]
        NotApartyLeader = 5,
        [global::Google.Protobuf.Reflection.OriginalName("partyFull")]
        PartyFull = 6,
        [global::Google.Protobuf.Reflection.OriginalName("fileError")]
        FileError = 7,
        [global::Google.Protobuf.Reflection.OriginalName("unavailable")]
        Unavailable = 8,
        [global::Google.Protobuf.Reflection.OriginalName("declined")]
        Declined = 9,
        [global::Google.Protobuf.Reflection.OriginalName("internalError")]
        InternalError = 10,
        [global::Google.Protobuf.Reflection.OriginalName("unauthorizedAction")]
        UnauthorizedAction = 11,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Invalid is zero, so an unset gamepad type reads as Invalid, not Generic.
    /// </summary>
    public enum GamepadType {
        /// <summary>
        /// Silly for `none` type
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("GamepadType_Invalid")]
        Invalid = 0,
        /// <summary>
        /// Keep for backwards compatibility
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("GamepadType_Generic")]
        Generic = 1,
        [global::Google.Protobuf.Reflection.OriginalName("GamepadType_Nintendo")]
        Nintendo = 2,
        [global::Google.Protobuf.Reflection.OriginalName("GamepadType_PlayStation")]
        PlayStation = 3,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// AccountSharing is the only member, and there is no zero member for an unset reason.
    /// </summary>
    public enum UserShutdownReason {
        [global::Google.Protobuf.Reflection.OriginalName("UserShutdownReason_AccountSharing")]
        AccountSharing = 1,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is JoinableByFriends, so an unset field reads as joinable by friends rather than
    /// Closed. This order is the reverse of MultiplayerSessionJoinability.
    /// </summary>
    public enum GameSessionJoinability {
        [global::Google.Protobuf.Reflection.OriginalName("JoinableByFriends")]
        JoinableByFriends = 0,
        [global::Google.Protobuf.Reflection.OriginalName("InviteOnly")]
        InviteOnly = 1,
        [global::Google.Protobuf.Reflection.OriginalName("Closed")]
        Closed = 2,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Only 1 and 2 are named. A zero or unset value is neither success nor failure.
    /// </summary>
    public enum ResponseCode {
        [global::Google.Protobuf.Reflection.OriginalName("success")]
        Success = 1,
        [global::Google.Protobuf.Reflection.OriginalName("failure")]
        Failure = 2,
    }
}
namespace Renvito.Uplaydll
{
    /// <summary>
    /// Zero is Default, so an unset mode falls back to Default. Password is the mode that names
    /// hidden input.
    /// </summary>
    public enum TextEntryMode {
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Default")]
        Default = 0,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Password")]
        Password = 1,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Text")]
        Text = 2,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Search")]
        Search = 3,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Url")]
        Url = 4,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Number")]
        Number = 5,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Tel")]
        Tel = 6,
        [global::Google.Protobuf.Reflection.OriginalName("TextEntryMode_Email")]
        Email = 7,
    }
}
