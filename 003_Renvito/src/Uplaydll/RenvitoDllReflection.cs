using pbr = global::Google.Protobuf.Reflection;

namespace Renvito.Uplaydll {
  /// <summary>Holder for reflection information generated from RenvitoDll.proto</summary>
  public static partial class RenvitoDllReflection {

    #region Descriptor
    /// <summary>
    /// Set once by the static initializer in another part of this partial class; readers share this
    /// one instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    
    /// <summary>File descriptor for RenvitoDll.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached descriptor without rebuilding it on each access.
      get { return descriptor; }
    }
    #endregion
  }
}
