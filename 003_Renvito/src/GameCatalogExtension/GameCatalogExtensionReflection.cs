#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.GameCatalogExtension {

  /// <summary>Holder for reflection information generated from game_catalog_extension.proto</summary>
  public static class GameCatalogExtensionReflection {
    #region Descriptor
    /// <summary>File descriptor for game_catalog_extension.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property forces the static constructor to run, so the first caller pays for
      // decoding and building the descriptor, and later calls return the same cached instance. If
      // the constructor threw, for example because the embedded data could not be parsed, every
      // access here raises TypeInitializationException rather than returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor, after FromGeneratedCode returns. The runtime
    /// runs that constructor once and finishes it before any thread can read this field through
    /// Descriptor, so reads need no locking.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Static constructor that decodes first and builds second; the order matters because
    /// FromGeneratedCode needs the decoded bytes. FromGeneratedCode takes the bytes, the
    /// descriptors of imported schema files (none here), and a root GeneratedClrTypeInfo. That root
    /// lists the top-level enum types, then extensions (null here), then one entry per top-level
    /// message. Each message entry gives, in order, the CLR type, its static Parser, the property
    /// name for each field, the oneof names, nested enum types, extensions and nested messages.
    /// </summary>
    static GameCatalogExtensionReflection() {
      // The schema is a single base64 string split into literal chunks, and string.Concat joins
      // them before decoding, so the split does not affect the bytes. The decoded bytes are a
      // serialized protobuf file descriptor. Changing, reordering or dropping any chunk changes
      // the schema. A wrong length or an invalid character makes Convert.FromBase64String throw
      // FormatException, which then shows up as a type initialization failure when Descriptor is
      // read.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChxnYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLnByb3RvEhx1cGxheS5nYW1lX2Nh",
            "dGFsb2dfZXh0ZW5zaW9uIpUBCgtBdXRoRGV0YWlscxJPCg50b2tlbl9wbGF0",
            "Zm9ybRgBIAEoDjI3LnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24uQXV0",
            "aERldGFpbHMuVG9rZW5QbGF0Zm9ybRINCgV0b2tlbhgCIAEoCSImCg1Ub2tl",
            "blBsYXRmb3JtEgsKB1ViaXNvZnQQABIICgRYU1RTEAEiZwoNSW5pdGlhbGl6",
            "ZVJlcRI/CgxhdXRoX2RldGFpbHMYASABKAsyKS51cGxheS5nYW1lX2NhdGFs",
            "b2dfZXh0ZW5zaW9uLkF1dGhEZXRhaWxzEhUKDWRvX2FjdGl2YXRpb24YAiAB",
            "KAgiQQoQSWRNYXBwaW5nRWxlbWVudBIWCg51YmlfcHJvZHVjdF9pZBgBIAEo",
            "DRIVCg1tc19wcm9kdWN0X2lkGAIgASgJIusBCg1Jbml0aWFsaXplUnNwEkIK",
            "BnJlc3VsdBgBIAEoDjIyLnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24u",
            "SW5pdGlhbGl6ZVJzcC5SZXN1bHQSQgoKaWRfbWFwcGluZxgCIAMoCzIuLnVw",
            "bGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24uSWRNYXBwaW5nRWxlbWVudCJS",
            "CgZSZXN1bHQSCwoHRmFpbHVyZRAAEgsKB1N1Y2Nlc3MQARIYChRBdXRoZW50",
            "aWNhdGlvbkZhaWxlZBACEhQKEE1pc3NpbmdPd25lcnNoaXAQAyJRCg5MaW5r",
            "QWNjb3VudFJlcRI/CgxhdXRoX2RldGFpbHMYASABKAsyKS51cGxheS5nYW1l",
            "X2NhdGFsb2dfZXh0ZW5zaW9uLkF1dGhEZXRhaWxzIiMKDkxpbmtBY2NvdW50",
            "UnNwEhEKCWlzX2xpbmtlZBgBIAEoCCJPCgxDaGVja1VzZXJSZXESPwoMYXV0",
            "aF9kZXRhaWxzGAEgASgLMikudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lv",
            "bi5BdXRoRGV0YWlscyIjCgxDaGVja1VzZXJSc3ASEwoLaXNfbG9nZWRfaW4Y",
            "ASABKAgiOgoNTGF1bmNoR2FtZVJlcRISCgpwcm9kdWN0X2lkGAEgASgNEhUK",
            "DWV4ZWN1dGFibGVfaWQYAiABKA0ipQEKDUxhdW5jaEdhbWVSc3ASQgoGcmVz",
            "dWx0GAEgASgOMjIudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5MYXVu",
            "Y2hHYW1lUnNwLlJlc3VsdBIOCgZyZWFzb24YAiABKAkiQAoGUmVzdWx0EhEK",
            "DUludGVybmFsRXJyb3IQABILCgdTdWNjZXNzEAESFgoSTGF1bmNoTm90UGVy",
            "bWl0dGVkEAIiXwoOR2FtZVJ1bnRpbWVSZXESQgoLbGF1bmNoX2dhbWUYASAB",
            "KAsyKy51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLkxhdW5jaEdhbWVS",
            "ZXFIAEIJCgdyZXF1ZXN0ImAKDkdhbWVSdW50aW1lUnNwEkIKC2xhdW5jaF9n",
            "YW1lGAEgASgLMisudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5MYXVu",
            "Y2hHYW1lUnNwSABCCgoIcmVzcG9uc2UiKgoUR2V0UHJvZHVjdEFjdGlvbnNS",
            "ZXESEgoKcHJvZHVjdF9pZBgBIAEoDSJiCg5Qcm9kdWN0QWN0aW9ucxISCgpw",
            "cm9kdWN0X2lkGAEgASgNEjwKB2FjdGlvbnMYAiADKA4yKy51cGxheS5nYW1l",
            "X2NhdGFsb2dfZXh0ZW5zaW9uLlByb2R1Y3RBY3Rpb24iXQoUR2V0UHJvZHVj",
            "dEFjdGlvbnNSc3ASRQoPcHJvZHVjdF9hY3Rpb25zGAEgASgLMiwudXBsYXku",
            "Z2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5Qcm9kdWN0QWN0aW9ucyIvChlHZXRM",
            "b2NhbFByb2R1Y3REZXRhaWxzUmVxEhIKCnByb2R1Y3RfaWQYASABKA0ivQIK",
            "E0xvY2FsUHJvZHVjdERldGFpbHMSEgoKcHJvZHVjdF9pZBgBIAEoDRIdChVj",
            "dXJyZW50X2J5dGVzX29uX2Rpc2MYAiABKAQSFAoMaW5zdGFsbF9wYXRoGAMg",
            "ASgJElEKC3BhdGNoX3N0YXRlGAQgASgOMjwudXBsYXkuZ2FtZV9jYXRhbG9n",
            "X2V4dGVuc2lvbi5Mb2NhbFByb2R1Y3REZXRhaWxzLlBhdGNoU3RhdGUSIgoa",
            "aW5zdGFsbGVkX2RhdGVfc2luY2VfZXBvY2gYBSABKAQSJAocbGFzdF9wbGF5",
            "ZWRfZGF0ZV9zaW5jZV9lcG9jaBgGIAEoBCJACgpQYXRjaFN0YXRlEg0KCVVu",
            "ZGVmaW5lZBAAEhAKDEZ1bGx5UGF0Y2hlZBABEhEKDVBhdGNoUmVxdWlyZWQQ",
            "AiLyAQoZR2V0TG9jYWxQcm9kdWN0RGV0YWlsc1JzcBJOCgZyZXN1bHQYASAB",
            "KA4yPi51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLkdldExvY2FsUHJv",
            "ZHVjdERldGFpbHNSc3AuUmVzdWx0EkoKD3Byb2R1Y3RfZGV0YWlscxgCIAEo",
            "CzIxLnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24uTG9jYWxQcm9kdWN0",
            "RGV0YWlscyI5CgZSZXN1bHQSDQoJVW5kZWZpbmVkEAASCwoHU3VjY2VzcxAB",
            "EhMKD05vRGF0YUF2YWlsYWJsZRACIpoBChRTdGFydEdhbWVEb3dubG9hZFJl",
            "cRISCgpwcm9kdWN0X2lkGAEgASgNEhkKEWluc3RhbGxhdGlvbl9wYXRoGAIg",
            "ASgJEg4KBmFkZG9ucxgDIAMoDRIPCgdsb2NhbGVzGAQgAygJEhMKC21haW5f",
            "bG9jYWxlGAUgASgJEh0KFWFjY2VwdGVkX2xpY2Vuc2VzX2lkcxgGIAMoDSKu",
            "AgoUU3RhcnRHYW1lRG93bmxvYWRSc3ASSQoGcmVzdWx0GAEgASgOMjkudXBs",
            "YXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5TdGFydEdhbWVEb3dubG9hZFJz",
            "cC5SZXN1bHQSDgoGcmVhc29uGAIgASgJIroBCgZSZXN1bHQSDQoJVW5kZWZp",
            "bmVkEAASCwoHU3VjY2VzcxABEgsKB0Fib3J0ZWQQAhIWChJGYWlsZWRHZW5l",
            "cmljRXJyb3IQChIeChpGYWlsZWREb3dubG9hZE5vdFBlcm1pdHRlZBALEikK",
            "JUZhaWxlZERvd25sb2FkUGVybWlzc2lvbnNOb3RBdmFpbGFibGUQDBIkCiBG",
            "YWlsZWRPd25lcnNoaXBUb2tlbk5vdEF2YWlsYWJsZRANIikKE1VuaW5zdGFs",
            "bFByb2R1Y3RSZXESEgoKcHJvZHVjdF9pZBgBIAEoDSKJAQoTVW5pbnN0YWxs",
            "UHJvZHVjdFJzcBJICgZyZXN1bHQYASABKA4yOC51cGxheS5nYW1lX2NhdGFs",
            "b2dfZXh0ZW5zaW9uLlVuaW5zdGFsbFByb2R1Y3RSc3AuUmVzdWx0IigKBlJl",
            "c3VsdBIRCg1JbnRlcm5hbEVycm9yEAASCwoHU3VjY2VzcxABIiUKD1BhdXNl",
            "UHJvZHVjdFJlcRISCgpwcm9kdWN0X2lkGAEgASgNIoEBCg9QYXVzZVByb2R1",
            "Y3RSc3ASRAoGcmVzdWx0GAEgASgOMjQudXBsYXkuZ2FtZV9jYXRhbG9nX2V4",
            "dGVuc2lvbi5QYXVzZVByb2R1Y3RSc3AuUmVzdWx0IigKBlJlc3VsdBIRCg1J",
            "bnRlcm5hbEVycm9yEAASCwoHU3VjY2VzcxABIr0DChRQcm9kdWN0TWFuYWdl",
            "bWVudFJlcRJRChNnZXRfcHJvZHVjdF9hY3Rpb25zGAEgASgLMjIudXBsYXku",
            "Z2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5HZXRQcm9kdWN0QWN0aW9uc1JlcUgA",
            "ElwKGWdldF9sb2NhbF9wcm9kdWN0X2RldGFpbHMYAiABKAsyNy51cGxheS5n",
            "YW1lX2NhdGFsb2dfZXh0ZW5zaW9uLkdldExvY2FsUHJvZHVjdERldGFpbHNS",
            "ZXFIABJRChNzdGFydF9nYW1lX2Rvd25sb2FkGAMgASgLMjIudXBsYXkuZ2Ft",
            "ZV9jYXRhbG9nX2V4dGVuc2lvbi5TdGFydEdhbWVEb3dubG9hZFJlcUgAEk4K",
            "EXVuaW5zdGFsbF9wcm9kdWN0GAQgASgLMjEudXBsYXkuZ2FtZV9jYXRhbG9n",
            "X2V4dGVuc2lvbi5Vbmluc3RhbGxQcm9kdWN0UmVxSAASRgoNcGF1c2VfcHJv",
            "ZHVjdBgFIAEoCzItLnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24uUGF1",
            "c2VQcm9kdWN0UmVxSABCCQoHcmVxdWVzdCK+AwoUUHJvZHVjdE1hbmFnZW1l",
            "bnRSc3ASUQoTZ2V0X3Byb2R1Y3RfYWN0aW9ucxgBIAEoCzIyLnVwbGF5Lmdh",
            "bWVfY2F0YWxvZ19leHRlbnNpb24uR2V0UHJvZHVjdEFjdGlvbnNSc3BIABJc",
            "ChlnZXRfbG9jYWxfcHJvZHVjdF9kZXRhaWxzGAIgASgLMjcudXBsYXkuZ2Ft",
            "ZV9jYXRhbG9nX2V4dGVuc2lvbi5HZXRMb2NhbFByb2R1Y3REZXRhaWxzUnNw",
            "SAASUQoTc3RhcnRfZ2FtZV9kb3dubG9hZBgDIAEoCzIyLnVwbGF5LmdhbWVf",
            "Y2F0YWxvZ19leHRlbnNpb24uU3RhcnRHYW1lRG93bmxvYWRSc3BIABJOChF1",
            "bmluc3RhbGxfcHJvZHVjdBgEIAEoCzIxLnVwbGF5LmdhbWVfY2F0YWxvZ19l",
            "eHRlbnNpb24uVW5pbnN0YWxsUHJvZHVjdFJzcEgAEkYKDXBhdXNlX3Byb2R1",
            "Y3QYBSABKAsyLS51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlBhdXNl",
            "UHJvZHVjdFJzcEgAQgoKCHJlc3BvbnNlIlYKFVByb2R1Y3RBY3Rpb25zVXBk",
            "YXRlZBI9CgdhY3Rpb25zGAEgASgLMiwudXBsYXkuZ2FtZV9jYXRhbG9nX2V4",
            "dGVuc2lvbi5Qcm9kdWN0QWN0aW9ucyJoChpMb2NhbFByb2R1Y3REZXRhaWxz",
            "VXBkYXRlZBJKCg9wcm9kdWN0X2RldGFpbHMYASABKAsyMS51cGxheS5nYW1l",
            "X2NhdGFsb2dfZXh0ZW5zaW9uLkxvY2FsUHJvZHVjdERldGFpbHMiLAoWUHJv",
            "ZHVjdERvd25sb2FkU3RhcnRlZBISCgpwcm9kdWN0X2lkGAEgASgNIo0BChZQ",
            "cm9kdWN0RG93bmxvYWRVcGRhdGVkEhIKCnByb2R1Y3RfaWQYASABKA0SGAoQ",
            "ZG93bmxvYWRlZF9ieXRlcxgCIAEoBBITCgt0b3RhbF9ieXRlcxgKIAEoBBIW",
            "Cg5yZXF1aXJlZF9ieXRlcxgLIAEoBBIYChBieXRlc19wZXJfc2Vjb25kGAwg",
            "ASgEIswBChhQcm9kdWN0RG93bmxvYWRDb21wbGV0ZWQSEgoKcHJvZHVjdF9p",
            "ZBgBIAEoDRJNCgZyZXN1bHQYAiABKA4yPS51cGxheS5nYW1lX2NhdGFsb2df",
            "ZXh0ZW5zaW9uLlByb2R1Y3REb3dubG9hZENvbXBsZXRlZC5SZXN1bHQiTQoG",
            "UmVzdWx0Eg0KCVVuZGVmaW5lZBAAEg0KCUNvbXBsZXRlZBABEgoKBlBhdXNl",
            "ZBACEg0KCUNhbmNlbGxlZBADEgoKBkZhaWxlZBAEIi0KF1Byb2R1Y3RVbmlu",
            "c3RhbGxTdGFydGVkEhIKCnByb2R1Y3RfaWQYASABKA0iswEKGVByb2R1Y3RV",
            "bmluc3RhbGxDb21wbGV0ZWQSEgoKcHJvZHVjdF9pZBgBIAEoDRJOCgZyZXN1",
            "bHQYAiABKA4yPi51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlByb2R1",
            "Y3RVbmluc3RhbGxDb21wbGV0ZWQuUmVzdWx0IjIKBlJlc3VsdBINCglVbmRl",
            "ZmluZWQQABINCglDb21wbGV0ZWQQARIKCgZGYWlsZWQQAiIiCgxHYW1lTGF1",
            "bmNoZWQSEgoKcHJvZHVjdF9pZBgBIAEoDSIfCglHYW1lRW5kZWQSEgoKcHJv",
            "ZHVjdF9pZBgBIAEoDSIPCg1SZWNvbm5lY3RQdXNoIpADCgNSZXESEgoKcmVx",
            "dWVzdF9pZBgBIAEoDRJBCgppbml0aWFsaXplGAIgASgLMisudXBsYXkuZ2Ft",
            "ZV9jYXRhbG9nX2V4dGVuc2lvbi5Jbml0aWFsaXplUmVxSAASRQoNZ2FtZV9y",
            "dW5fdGltZRgDIAEoCzIsLnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24u",
            "R2FtZVJ1bnRpbWVSZXFIABJQChJwcm9kdWN0X21hbmFnZW1lbnQYBCABKAsy",
            "Mi51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlByb2R1Y3RNYW5hZ2Vt",
            "ZW50UmVxSAASRAoKY2hlY2tfdXNlchj9////ASABKAsyKi51cGxheS5nYW1l",
            "X2NhdGFsb2dfZXh0ZW5zaW9uLkNoZWNrVXNlclJlcUgAEkgKDGxpbmtfYWNj",
            "b3VudBj+////ASABKAsyLC51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9u",
            "LkxpbmtBY2NvdW50UmVxSABCCQoHcmVxdWVzdCKRAwoDUnNwEhIKCnJlcXVl",
            "c3RfaWQYASABKA0SQQoKaW5pdGlhbGl6ZRgCIAEoCzIrLnVwbGF5LmdhbWVf",
            "Y2F0YWxvZ19leHRlbnNpb24uSW5pdGlhbGl6ZVJzcEgAEkUKDWdhbWVfcnVu",
            "X3RpbWUYAyABKAsyLC51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLkdh",
            "bWVSdW50aW1lUnNwSAASUAoScHJvZHVjdF9tYW5hZ2VtZW50GAQgASgLMjIu",
            "dXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5Qcm9kdWN0TWFuYWdlbWVu",
            "dFJzcEgAEkQKCmNoZWNrX3VzZXIY/f///wEgASgLMioudXBsYXkuZ2FtZV9j",
            "YXRhbG9nX2V4dGVuc2lvbi5DaGVja1VzZXJSc3BIABJICgxsaW5rX2FjY291",
            "bnQY/v///wEgASgLMiwudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5M",
            "aW5rQWNjb3VudFJzcEgAQgoKCHJlc3BvbnNlIugGCgRQdXNoEkQKDXJlY29u",
            "bmVjdFB1c2gYASABKAsyKy51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9u",
            "LlJlY29ubmVjdFB1c2hIABJDCg1nYW1lX2xhdW5jaGVkGGYgASgLMioudXBs",
            "YXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5HYW1lTGF1bmNoZWRIABI9Cgpn",
            "YW1lX2VuZGVkGGcgASgLMicudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lv",
            "bi5HYW1lRW5kZWRIABJXChdwcm9kdWN0X2FjdGlvbnNfdXBkYXRlZBjJASAB",
            "KAsyMy51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlByb2R1Y3RBY3Rp",
            "b25zVXBkYXRlZEgAEmIKHWxvY2FsX3Byb2R1Y3RfZGV0YWlsc191cGRhdGVk",
            "GMoBIAEoCzI4LnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24uTG9jYWxQ",
            "cm9kdWN0RGV0YWlsc1VwZGF0ZWRIABJZChhwcm9kdWN0X2Rvd25sb2FkX3N0",
            "YXJ0ZWQY0wEgASgLMjQudXBsYXkuZ2FtZV9jYXRhbG9nX2V4dGVuc2lvbi5Q",
            "cm9kdWN0RG93bmxvYWRTdGFydGVkSAASWQoYcHJvZHVjdF9kb3dubG9hZF91",
            "cGRhdGVkGNQBIAEoCzI0LnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNpb24u",
            "UHJvZHVjdERvd25sb2FkVXBkYXRlZEgAEl0KGnByb2R1Y3RfZG93bmxvYWRf",
            "Y29tcGxldGVkGNUBIAEoCzI2LnVwbGF5LmdhbWVfY2F0YWxvZ19leHRlbnNp",
            "b24uUHJvZHVjdERvd25sb2FkQ29tcGxldGVkSAASWwoZcHJvZHVjdF91bmlu",
            "c3RhbGxfc3RhcnRlZBjdASABKAsyNS51cGxheS5nYW1lX2NhdGFsb2dfZXh0",
            "ZW5zaW9uLlByb2R1Y3RVbmluc3RhbGxTdGFydGVkSAASXwobcHJvZHVjdF91",
            "bmluc3RhbGxfY29tcGxldGVkGN4BIAEoCzI3LnVwbGF5LmdhbWVfY2F0YWxv",
            "Z19leHRlbnNpb24uUHJvZHVjdFVuaW5zdGFsbENvbXBsZXRlZEgAQgYKBHB1",
            "c2giOgoIVXBzdHJlYW0SLgoDcmVxGAEgASgLMiEudXBsYXkuZ2FtZV9jYXRh",
            "bG9nX2V4dGVuc2lvbi5SZXEifQoKRG93bnN0cmVhbRIwCgNyc3AYASABKAsy",
            "IS51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlJzcEgAEjIKBHB1c2gY",
            "AiABKAsyIi51cGxheS5nYW1lX2NhdGFsb2dfZXh0ZW5zaW9uLlB1c2hIAEIJ",
            "CgdtZXNzYWdlKkcKDVByb2R1Y3RBY3Rpb24SDQoJTm9uQWN0aW9uEAASDAoI",
            "RG93bmxvYWQQARIKCgZMYXVuY2gQAhINCglVbmluc3RhbGwQA2IGcHJvdG8z"));
      // The library pairs these entries with the descriptor's messages and fields by position, so
      // the table must follow the schema's declaration order. If that order drifts, fields bind to
      // the wrong properties or the build fails. For example, AuthDetails maps its two fields to
      // TokenPlatform and Token and its nested enum to AuthDetails.Types.TokenPlatform. Downstream
      // lists Rsp and Push under the oneof Message, so at most one of them is set. Req and Rsp
      // both list RequestId followed by the same five cases, under the oneofs Request and
      // Response. ReconnectPush passes null because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.GameCatalogExtension.ProductAction), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.AuthDetails), global::Renvito.GameCatalogExtension.AuthDetails.Parser, new[]{ "TokenPlatform", "Token" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.AuthDetails.Types.TokenPlatform) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.InitializeReq), global::Renvito.GameCatalogExtension.InitializeReq.Parser, new[]{ "AuthDetails", "DoActivation" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.IdMappingElement), global::Renvito.GameCatalogExtension.IdMappingElement.Parser, new[]{ "VallaraProductId", "MsProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.InitializeRsp), global::Renvito.GameCatalogExtension.InitializeRsp.Parser, new[]{ "Result", "IdMapping" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.InitializeRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LinkAccountReq), global::Renvito.GameCatalogExtension.LinkAccountReq.Parser, new[]{ "AuthDetails" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LinkAccountRsp), global::Renvito.GameCatalogExtension.LinkAccountRsp.Parser, new[]{ "IsLinked" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.CheckUserReq), global::Renvito.GameCatalogExtension.CheckUserReq.Parser, new[]{ "AuthDetails" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.CheckUserRsp), global::Renvito.GameCatalogExtension.CheckUserRsp.Parser, new[]{ "IsLogedIn" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LaunchGameReq), global::Renvito.GameCatalogExtension.LaunchGameReq.Parser, new[]{ "ProductId", "ExecutableId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LaunchGameRsp), global::Renvito.GameCatalogExtension.LaunchGameRsp.Parser, new[]{ "Result", "Reason" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.LaunchGameRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GameRuntimeReq), global::Renvito.GameCatalogExtension.GameRuntimeReq.Parser, new[]{ "LaunchGame" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GameRuntimeRsp), global::Renvito.GameCatalogExtension.GameRuntimeRsp.Parser, new[]{ "LaunchGame" }, new[]{ "Response" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GetProductActionsReq), global::Renvito.GameCatalogExtension.GetProductActionsReq.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductActions), global::Renvito.GameCatalogExtension.ProductActions.Parser, new[]{ "ProductId", "Actions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GetProductActionsRsp), global::Renvito.GameCatalogExtension.GetProductActionsRsp.Parser, new[]{ "ProductActions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GetLocalProductDetailsReq), global::Renvito.GameCatalogExtension.GetLocalProductDetailsReq.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LocalProductDetails), global::Renvito.GameCatalogExtension.LocalProductDetails.Parser, new[]{ "ProductId", "CurrentBytesOnDisc", "InstallPath", "PatchState", "InstalledDateSinceEpoch", "LastPlayedDateSinceEpoch" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.LocalProductDetails.Types.PatchState) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GetLocalProductDetailsRsp), global::Renvito.GameCatalogExtension.GetLocalProductDetailsRsp.Parser, new[]{ "Result", "ProductDetails" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.GetLocalProductDetailsRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.StartGameDownloadReq), global::Renvito.GameCatalogExtension.StartGameDownloadReq.Parser, new[]{ "ProductId", "InstallationPath", "Addons", "Locales", "MainLocale", "AcceptedLicensesIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.StartGameDownloadRsp), global::Renvito.GameCatalogExtension.StartGameDownloadRsp.Parser, new[]{ "Result", "Reason" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.StartGameDownloadRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.UninstallProductReq), global::Renvito.GameCatalogExtension.UninstallProductReq.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.UninstallProductRsp), global::Renvito.GameCatalogExtension.UninstallProductRsp.Parser, new[]{ "Result" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.UninstallProductRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.PauseProductReq), global::Renvito.GameCatalogExtension.PauseProductReq.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.PauseProductRsp), global::Renvito.GameCatalogExtension.PauseProductRsp.Parser, new[]{ "Result" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.PauseProductRsp.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductManagementReq), global::Renvito.GameCatalogExtension.ProductManagementReq.Parser, new[]{ "GetProductActions", "GetLocalProductDetails", "StartGameDownload", "UninstallProduct", "PauseProduct" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductManagementRsp), global::Renvito.GameCatalogExtension.ProductManagementRsp.Parser, new[]{ "GetProductActions", "GetLocalProductDetails", "StartGameDownload", "UninstallProduct", "PauseProduct" }, new[]{ "Response" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductActionsUpdated), global::Renvito.GameCatalogExtension.ProductActionsUpdated.Parser, new[]{ "Actions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.LocalProductDetailsUpdated), global::Renvito.GameCatalogExtension.LocalProductDetailsUpdated.Parser, new[]{ "ProductDetails" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductDownloadStarted), global::Renvito.GameCatalogExtension.ProductDownloadStarted.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductDownloadUpdated), global::Renvito.GameCatalogExtension.ProductDownloadUpdated.Parser, new[]{ "ProductId", "DownloadedBytes", "TotalBytes", "RequiredBytes", "BytesPerSecond" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductDownloadCompleted), global::Renvito.GameCatalogExtension.ProductDownloadCompleted.Parser, new[]{ "ProductId", "Result" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.ProductDownloadCompleted.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductUninstallStarted), global::Renvito.GameCatalogExtension.ProductUninstallStarted.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ProductUninstallCompleted), global::Renvito.GameCatalogExtension.ProductUninstallCompleted.Parser, new[]{ "ProductId", "Result" }, null, new[]{ typeof(global::Renvito.GameCatalogExtension.ProductUninstallCompleted.Types.Result) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GameLaunched), global::Renvito.GameCatalogExtension.GameLaunched.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.GameEnded), global::Renvito.GameCatalogExtension.GameEnded.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.ReconnectPush), global::Renvito.GameCatalogExtension.ReconnectPush.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.Req), global::Renvito.GameCatalogExtension.Req.Parser, new[]{ "RequestId", "Initialize", "GameRunTime", "ProductManagement", "CheckUser", "LinkAccount" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.Rsp), global::Renvito.GameCatalogExtension.Rsp.Parser, new[]{ "RequestId", "Initialize", "GameRunTime", "ProductManagement", "CheckUser", "LinkAccount" }, new[]{ "Response" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.Push), global::Renvito.GameCatalogExtension.Push.Parser, new[]{ "ReconnectPush", "GameLaunched", "GameEnded", "ProductActionsUpdated", "LocalProductDetailsUpdated", "ProductDownloadStarted", "ProductDownloadUpdated", "ProductDownloadCompleted", "ProductUninstallStarted", "ProductUninstallCompleted" }, new[]{ "Push" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.Upstream), global::Renvito.GameCatalogExtension.Upstream.Parser, new[]{ "Req" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameCatalogExtension.Downstream), global::Renvito.GameCatalogExtension.Downstream.Parser, new[]{ "Rsp", "Push" }, new[]{ "Message" }, null, null, null)
          }));
    }
    #endregion

  }
}
#endregion Designer generated code
