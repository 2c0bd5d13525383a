/*
 * Builds the protobuf file descriptor for the ownership-cache schema once, and exposes it through
 * a static property. The static constructor decodes an embedded serialized descriptor. It passes
 * that to FileDescriptor.FromGeneratedCode along with CLR type mappings for OwnedGame and
 * OwnershipCache. This lets the runtime tie each message's reflection metadata to its generated
 * class and parser. Callers only read Descriptor, which depends on the constructor having
 * finished.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Renvito.OwnershipCache {

  /// <summary>Holder for reflection information generated from ownership_cache.proto</summary>
  public static class OwnershipCacheReflection {

    #region Descriptor
    /// <summary>File descriptor for ownership_cache.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The CLR runs the static constructor before this getter first executes, so a normal read
      // never sees null. If initialization threw, every access raises TypeInitializationException
      // instead.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor and never changed afterwards, so all readers
    /// share one descriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this once per application domain and serializes concurrent first access, so no
    /// extra locking is needed. A failure here leaves the whole type unusable for the rest of the
    /// process.
    /// </summary>
    static OwnershipCacheReflection() {
      // The Base64 literal is a serialized FileDescriptorProto split into fragments, which
      // string.Concat rejoins before decoding. Editing any single fragment corrupts the decoded
      // bytes, and parsing then fails when the descriptor is built.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVvd25lcnNoaXBfY2FjaGUucHJvdG8SFXVwbGF5Lm93bmVyc2hpcF9jYWNo",
            "ZSLCBwoJT3duZWRHYW1lEhIKCnByb2R1Y3RfaWQYASACKA0SEAoIdXBsYXlf",
            "aWQYAiABKA0SEwoLZG93bmxvYWRfaWQYCSABKA0SEAoIb3JiaXRfaWQYAyAB",
            "KA0SDgoGY2Rfa2V5GAQgASgJEhAKCHBsYXRmb3JtGAUgASgNEhQKDHByb2R1",
            "Y3RfdHlwZRgGIAEoDRINCgVzdGF0ZRgHIAEoDRIcChRwcm9kdWN0X2Fzc29j",
            "aWF0aW9ucxgIIAMoDRIRCglnYW1lX2NvZGUYCiABKAkSEAoIYnJhbmRfaWQY",
            "CyABKA0SJAoccGVuZGluZ19rZXlzdG9yYWdlX293bmVyc2hpcBgMIAEoCBIX",
            "Cg9sZWdhY3lfc3BhY2VfaWQYDSABKAkSFQoNbGVnYWN5X2FwcF9pZBgOIAEo",
            "CRISCgpnYW1lX3Rva2VuGA8gASgJEhYKDmFjdGl2YXRpb25faWRzGBAgAygN",
            "EkYKDnRhcmdldF9wYXJ0bmVyGBEgASgOMi4udXBsYXkub3duZXJzaGlwX2Nh",
            "Y2hlLk93bmVkR2FtZS5UYXJnZXRQYXJ0bmVyEkgKD2FjdGl2YXRpb25fdHlw",
            "ZRgSIAEoDjIvLnVwbGF5Lm93bmVyc2hpcF9jYWNoZS5Pd25lZEdhbWUuQWN0",
            "aXZhdGlvblR5cGUSGgoSdWJpU2VydmljZXNfYXBwX2lkGBMgASgJIn8KDVRh",
            "cmdldFBhcnRuZXISFgoSVGFyZ2V0UGFydG5lcl9Ob25lEAASGwoXVGFyZ2V0",
            "UGFydG5lcl9FcGljR2FtZXMQARIcChRUYXJnZXRQYXJ0bmVyX05lb3dpehAC",
            "GgIIARIbChdUYXJnZXRQYXJ0bmVyX01pY3Jvc29mdBADIogBCg5BY3RpdmF0",
            "aW9uVHlwZRIbChdBY3RpdmF0aW9uVHlwZV9QdXJjaGFzZRAAEhwKFEFjdGl2",
            "YXRpb25UeXBlX1RyaWFsEAEaAggBEh8KG0FjdGl2YXRpb25UeXBlX1N1YnNj",
            "cmlwdGlvbhACEhoKFkFjdGl2YXRpb25UeXBlX1Vua25vd24QDSKhAQoMUGFj",
            "a2FnZVN0YXRlEhwKGFBhY2thZ2VTdGF0ZV9VbmF2YWlsYWJsZRAAEhwKGFBh",
            "Y2thZ2VTdGF0ZV9QcmVSZWxlYXNlZBABEiAKHFBhY2thZ2VTdGF0ZV9QcmVE",
            "b3dubG9hZGFibGUQAhIZChVQYWNrYWdlU3RhdGVfUmVsZWFzZWQQAxIYChRQ",
            "YWNrYWdlU3RhdGVfRXhwaXJlZBAEIogBCg5Pd25lcnNoaXBDYWNoZRI1Cgtv",
            "d25lZF9nYW1lcxgBIAMoCzIgLnVwbGF5Lm93bmVyc2hpcF9jYWNoZS5Pd25l",
            "ZEdhbWUSEwoLcHJvZHVjdF9pZHMYAiADKA0SKgoidmlzaWJsZV9vcl9pbnN0",
            "YWxsYWJsZV9wcm9kdWN0X2lkcxgDIAMoDQ=="));
      // The dependency array is empty because the schema imports no other .proto files. The CLR
      // property names must line up, in order, with the declared fields of each message. The
      // OwnedGame list runs from ProductId to VallaraServicesAppId, and its three nested enum types
      // follow in schema order. A mismatch here makes descriptor building throw at type
      // initialization.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.OwnershipCache.OwnedGame), global::Renvito.OwnershipCache.OwnedGame.Parser, new[]{ "ProductId", "RenvitoId", "DownloadId", "OrbitId", "CdKey", "Platform", "ProductType", "State", "ProductAssociations", "GameCode", "BrandId", "PendingKeystorageOwnership", "LegacySpaceId", "LegacyAppId", "GameToken", "ActivationIds", "TargetPartner", "ActivationType", "VallaraServicesAppId" }, null, new[]{ typeof(global::Renvito.OwnershipCache.OwnedGame.Types.TargetPartner), typeof(global::Renvito.OwnershipCache.OwnedGame.Types.ActivationType), typeof(global::Renvito.OwnershipCache.OwnedGame.Types.PackageState) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.OwnershipCache.OwnershipCache), global::Renvito.OwnershipCache.OwnershipCache.Parser, new[]{ "OwnedGames", "ProductIds", "VisibleOrInstallableProductIds" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
