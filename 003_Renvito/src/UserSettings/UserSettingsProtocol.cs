using System.Collections.Generic;
using Google.Protobuf.Reflection;
namespace Renvito.UserSettings
{
    /// <summary>
    /// Zero is Wide, so an unset setting reads as Wide.
    /// </summary>
    public enum GameLibraryListStyle {
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryListStyle_Wide")]
        Wide = 0,
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryListStyle_Narrow")]
        Narrow = 1,
    }
}
namespace Renvito.UserSettings
{
    /// <summary>
    /// Zero is Thumbs, so a library style that was never set shows thumbnails.
    /// </summary>
    public enum GameLibraryStyle {
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryStyle_Thumbs")]
        Thumbs = 0,
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryStyle_List")]
        List = 1,
    }
}
namespace Renvito.UserSettings
{
    /// <summary>
    /// Zero is Small, so an unset thumbnail size reads as Small, not Medium.
    /// </summary>
    public enum GameLibraryThumbSize {
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryThumbSize_Small")]
        Small = 0,
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryThumbSize_Medium")]
        Medium = 1,
        [global::Google.Protobuf.Reflection.OriginalName("GameLibraryThumbSize_Large")]
        Large = 2,
    }
}
namespace Renvito.UserSettings
{
    /// <summary>
    /// Zero is None, so an unset prompt state means no security prompt. _2Fa starts with an
    /// underscore because C# identifiers cannot begin with a digit.
    /// </summary>
    public enum SecurityPromptState {
        [global::Google.Protobuf.Reflection.OriginalName("SecurityPromptState_None")]
        None = 0,
        [global::Google.Protobuf.Reflection.OriginalName("SecurityPromptState_2FA")]
        _2Fa = 1,
        [global::Google.Protobuf.Reflection.OriginalName("SecurityPromptState_EmailVerification")]
        EmailVerification = 2,
        /// <summary>
        /// Capture the user's phone
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("SecurityPromptState_PhoneCollection")]
        PhoneCollection = 3,
    }
}
