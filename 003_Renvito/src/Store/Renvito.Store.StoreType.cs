using Google.Protobuf.Reflection;
namespace Renvito.Store
{
    /// <summary>
    /// Each member's number is what goes on the wire, and its OriginalName is the protobuf name, so
    /// renaming a C# member leaves serialized data unchanged but renumbering does not. There is no
    /// zero member, so a default zero value matches no named member here.
    /// </summary>
    public enum StoreType
    {
        /// <summary>
        /// Upsell store type
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("StoreType_Upsell")]
        Upsell = 1,
        /// <summary>
        /// Ingame store type
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalName("StoreType_Ingame")]
        Ingame = 2,
    }
}
