using Google.Protobuf.Reflection;
namespace Renvito.Uplayauxdll
{
    /// <summary>
    /// Numbering starts at 1 with no zero member, so a zero that was read or defaulted maps to no
    /// named error type.
    /// </summary>
    public enum ErrorType {
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_ActivationLimitExceeded")]
        ActivationLimitExceeded = 1,
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_ActivationFailed")]
        ActivationFailed = 2,
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_NoOnlineConnection")]
        NoOnlineConnection = 3,
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_NoOwnership")]
        NoOwnership = 4,
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_Timeout")]
        Timeout = 5,
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_InternalServerError")]
        InternalServerError = 6,
        /// <summary>
        /// The name suggests the error is identified only by a separate detail code rather than by
        /// this category. That separate code is not part of this enum.
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("ErrorType_ErrorDetailCodeOnly")]
        ErrorDetailCodeOnly = 7,
    }
}
namespace Renvito.Uplayauxdll
{
    /// <summary>
    /// This is a separate type from Renvito.Uplaydll.InitResult, which has the same first three
    /// numbers and also adds RestartWithGameLauncherRequired = 4. A value of 4 coming from that
    /// side has no named member here.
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
    }
}
namespace Renvito.Uplayauxdll
{
    /// <summary>
    /// This is a separate type from Renvito.Uplaydll.OperationResult. It keeps only codes 1 to 3
    /// and the same lower camel case wire names, so values 4 to 11 from the larger enum have no
    /// named member here.
    /// </summary>
    public enum OperationResult {
        [global::Google.Protobuf.Reflection.OriginalName("ok")]
        Ok = 1,
        [global::Google.Protobuf.Reflection.OriginalName("invalidArgument")]
        InvalidArgument = 2,
        [global::Google.Protobuf.Reflection.OriginalName("connectionError")]
        ConnectionError = 3,
    }
}
