using Google.Protobuf.Reflection;
namespace Renvito.RenvitoService
{
    /// <summary>
    /// Zero is Undefined, so a metric whose type was never set reads as Undefined rather than as a
    /// counter kind.
    /// </summary>
    public enum MetricType
    {
        /// <summary>
        /// Undefined stays at zero because protobuf reads an absent enum field as zero.
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("Undefined")]
        Undefined = 0,
        [global::Google.Protobuf.Reflection.OriginalName("UpCounter")]
        UpCounter = 1,
        /// <summary>
        /// UpDownCounter is the only kind whose name allows both directions; UpCounter is named for
        /// increments only.
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("UpDownCounter")]
        UpDownCounter = 2,
    }
}
namespace Renvito.RenvitoService
{
    /// <summary>
    /// Both Unset (0) and Success (1) exist, so an exit code that was never assigned can be told
    /// apart from a real success. Code that checks for success has to compare with Success, not
    /// with zero.
    /// </summary>
    public enum RenvitoServiceExitCode
    {
        [global::Google.Protobuf.Reflection.OriginalName("Unset")]
        Unset = 0,
        [global::Google.Protobuf.Reflection.OriginalName("Success")]
        Success = 1,
        [global::Google.Protobuf.Reflection.OriginalName("InsufficientPrivileges")]
        InsufficientPrivileges = 2,
        [global::Google.Protobuf.Reflection.OriginalName("GenericError")]
        GenericError = 3,
        [global::Google.Protobuf.Reflection.OriginalName("InstallerFailed")]
        InstallerFailed = 4,
        [global::Google.Protobuf.Reflection.OriginalName("UnexpectedError")]
        UnexpectedError = 5,
        /// <summary>
        /// The wire names in this file have no type prefix, unlike the ones in the Uplaydll and
        /// Uplayauxdll files, so they cannot be derived by adding "RenvitoServiceExitCode_".
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("TargetDirNameLengthError")]
        TargetDirNameLengthError = 6,
        [global::Google.Protobuf.Reflection.OriginalName("FailedToStart")]
        FailedToStart = 7,
        [global::Google.Protobuf.Reflection.OriginalName("NoWorkDoneError")]
        NoWorkDoneError = 8,
    }
}
