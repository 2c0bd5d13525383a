using Google.Protobuf.Reflection;
namespace Renvito.WegameService
{
    /// <summary>
    /// Unknown is zero, so a missing status reads as Unknown rather than Ok. EmptyResult is a
    /// separate code, so an empty result is not reported as Ok.
    /// </summary>
    public enum Status {
        [global::Google.Protobuf.Reflection.OriginalName("Status_Unknown")]
        Unknown = 0,
        [global::Google.Protobuf.Reflection.OriginalName("Status_Ok")]
        Ok = 1,
        [global::Google.Protobuf.Reflection.OriginalName("Status_EmptyResult")]
        EmptyResult = 2,
        [global::Google.Protobuf.Reflection.OriginalName("Status_InternalError")]
        InternalError = 3,
        [global::Google.Protobuf.Reflection.OriginalName("Status_Denied")]
        Denied = 4,
        [global::Google.Protobuf.Reflection.OriginalName("Status_TimedOut")]
        TimedOut = 5,
        [global::Google.Protobuf.Reflection.OriginalName("Status_ParameterError")]
        ParameterError = 6,
    }
}
