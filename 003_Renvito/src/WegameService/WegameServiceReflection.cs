#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
namespace Renvito.WegameService
{

    /// <summary>Holder for reflection information generated from wegame_service.proto</summary>
    public static class WegameServiceReflection
    {
        #region Descriptor
        /// <summary>File descriptor for wegame_service.proto</summary>
        public static pbr::FileDescriptor Descriptor
        {
            // Returns the field set by the static constructor. The runtime finishes that
            // constructor before this getter runs, so the value is non-null unless construction
            // threw. If it did, every access to the class raises TypeInitializationException
            // instead of returning null.
            get { return descriptor; }
        }
        /// <summary>
        /// Only the static constructor assigns this field. After type initialization it holds one
        /// shared descriptor instance for the life of the application domain, and every caller of
        /// Descriptor sees that same object.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        /// <summary>
        /// The runtime runs this at most once per type and blocks other threads until it completes,
        /// so concurrent first reads of Descriptor cannot build two descriptors. All the work
        /// happens here: Base64 decoding, parsing and binding to CLR types. A failure in any of
        /// those steps therefore appears on first use of the class, not at build time, and stays
        /// cached as a TypeInitializationException.
        /// </summary>
        static WegameServiceReflection()
        {
            // The serialized descriptor is split into many string literals and joined by
            // string.Concat before decoding. The split points carry no meaning, because only the
            // joined text matters. That joined text must be valid Base64; otherwise
            // FormatException is thrown here and wrapped by the type initializer. Editing any
            // fragment by hand changes the decoded schema bytes, which then no longer agree with
            // the type list that follows.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "ChR3ZWdhbWVfc2VydmljZS5wcm90bxIUdXBsYXkud2VnYW1lX3NlcnZpY2Ui",
                  "RwoNUGxheWVyUHJvZmlsZRIPCgdyYWlsX2lkGAEgASgJEhEKCW5pY2tfbmFt",
                  "ZRgCIAEoCRISCgphdmF0YXJfdXJsGAMgASgJInQKDUZyaWVuZFByb2ZpbGUS",
                  "DwoHcmFpbF9pZBgBIAEoCRIRCgluaWNrX25hbWUYAiABKAkSEgoKYXZhdGFy",
                  "X3VybBgDIAEoCRIYChBmcmllbmRfdGltZXN0YW1wGAQgASgNEhEKCWNvbW1v",
                  "bl9pZBgFIAEoCSIlChBHZXRVc2VyUmFpbElkUmVxEhEKCWNvbW1vbl9pZBgB",
                  "IAEoCSIjChBHZXRVc2VyUmFpbElkUnNwEg8KB3JhaWxfaWQYASABKAkiKAoT",
                  "R2V0UGxheWVyUHJvZmlsZVJlcRIRCgljb21tb25faWQYASABKAkiUgoTR2V0",
                  "UGxheWVyUHJvZmlsZVJzcBI7Cg5wbGF5ZXJfcHJvZmlsZRgBIAEoCzIjLnVw",
                  "bGF5LndlZ2FtZV9zZXJ2aWNlLlBsYXllclByb2ZpbGUiKgoUR2V0UGxheWVy",
                  "UHJvZmlsZXNSZXESEgoKY29tbW9uX2lkcxgBIAMoCSLlAQoUR2V0UGxheWVy",
                  "UHJvZmlsZXNSc3ASVgoPcGxheWVyX3Byb2ZpbGVzGAEgAygLMj0udXBsYXku",
                  "d2VnYW1lX3NlcnZpY2UuR2V0UGxheWVyUHJvZmlsZXNSc3AuUGxheWVyUHJv",
                  "ZmlsZUVudHJ5GnUKElBsYXllclByb2ZpbGVFbnRyeRIRCgljb21tb25faWQY",
                  "ASABKAkSDwoHc3VjY2VzcxgCIAEoCBI7Cg5wbGF5ZXJfcHJvZmlsZRgDIAEo",
                  "CzIjLnVwbGF5LndlZ2FtZV9zZXJ2aWNlLlBsYXllclByb2ZpbGUiTQoUR2V0",
                  "RnJpZW5kUHJvZmlsZXNSZXESEQoJY29tbW9uX2lkGAEgASgJEg0KBWNvdW50",
                  "GAIgASgNEhMKC3N0YXJ0X2luZGV4GAMgASgNIlQKFEdldEZyaWVuZFByb2Zp",
                  "bGVzUnNwEjwKD2ZyaWVuZF9wcm9maWxlcxgBIAMoCzIjLnVwbGF5LndlZ2Ft",
                  "ZV9zZXJ2aWNlLkZyaWVuZFByb2ZpbGUiZQoUR2V0SW5nYW1lSXRlbUluZm9S",
                  "ZXESGQoRd2VnYW1lX3Byb2R1Y3RfaWQYASABKAQSEQoJY29tbW9uX2lkGAIg",
                  "ASgJEh8KF2luZ2FtZV9pdGVtX3BhY2thZ2VfaWRzGAMgAygNIvUCCg5Jbmdh",
                  "bWVJdGVtSW5mbxIeChZpbmdhbWVfaXRlbV9wYWNrYWdlX2lkGAEgASgNEhsK",
                  "E3BhY2tfb3JpZ2luYWxfcHJpY2UYAiABKAISGwoTcGFja19kaXNjb3VudF9w",
                  "cmljZRgDIAEoAhIVCg1jdXJyZW5jeV90eXBlGAQgASgJEhoKEnBhY2tfY29u",
                  "ZmlndXJhdGlvbhgFIAEoCRJGCgxwcm9kdWN0X3R5cGUYBiABKA4yMC51cGxh",
                  "eS53ZWdhbWVfc2VydmljZS5JbmdhbWVJdGVtSW5mby5Qcm9kdWN0VHlwZSKN",
                  "AQoLUHJvZHVjdFR5cGUSFwoTUHJvZHVjdFR5cGVfVW5rbm93bhAAEhYKElBy",
                  "b2R1Y3RUeXBlX05vcm1hbBABEhYKElByb2R1Y3RUeXBlX0J1bmRsZRACEhkK",
                  "FVByb2R1Y3RUeXBlX0dlbmVyYXRvchADEhoKFlByb2R1Y3RUeXBlX0luR2Ft",
                  "ZUNvaW4QBCJSChRHZXRJbmdhbWVJdGVtSW5mb1JzcBI6CgxpbmdhbWVfaXRl",
                  "bXMYASADKAsyJC51cGxheS53ZWdhbWVfc2VydmljZS5JbmdhbWVJdGVtSW5m",
                  "byKoAQobR2V0SW5nYW1lSXRlbUNoZWNrb3V0VXJsUmVxEg8KB3JhaWxfaWQY",
                  "ASABKAkSFgoOc2Vzc2lvbl90aWNrZXQYAiABKAkSGQoRd2VnYW1lX3Byb2R1",
                  "Y3RfaWQYAyABKAQSHgoWaW5nYW1lX2l0ZW1fcGFja2FnZV9pZBgEIAEoDRIU",
                  "Cgx1cmxfcmVkaXJlY3QYBSABKAkSDwoHem9uZV9pZBgGIAEoCSI6ChtHZXRJ",
                  "bmdhbWVJdGVtQ2hlY2tvdXRVcmxSc3ASGwoTd2VnYW1lX2NoZWNrb3V0X3Vy",
                  "bBgBIAEoCSLvAwoDUmVxEhIKCnJlcXVlc3RfaWQYASABKA0SRAoUZ2V0X3Vz",
                  "ZXJfcmFpbF9pZF9yZXEYAiABKAsyJi51cGxheS53ZWdhbWVfc2VydmljZS5H",
                  "ZXRVc2VyUmFpbElkUmVxEkkKFmdldF9wbGF5ZXJfcHJvZmlsZV9yZXEYAyAB",
                  "KAsyKS51cGxheS53ZWdhbWVfc2VydmljZS5HZXRQbGF5ZXJQcm9maWxlUmVx",
                  "EksKF2dldF9mcmllbmRfcHJvZmlsZXNfcmVxGAQgASgLMioudXBsYXkud2Vn",
                  "YW1lX3NlcnZpY2UuR2V0RnJpZW5kUHJvZmlsZXNSZXESTAoYZ2V0X2luZ2Ft",
                  "ZV9pdGVtX2luZm9fcmVxGAUgASgLMioudXBsYXkud2VnYW1lX3NlcnZpY2Uu",
                  "R2V0SW5nYW1lSXRlbUluZm9SZXESWwogZ2V0X2luZ2FtZV9pdGVtX2NoZWNr",
                  "b3V0X3VybF9yZXEYBiABKAsyMS51cGxheS53ZWdhbWVfc2VydmljZS5HZXRJ",
                  "bmdhbWVJdGVtQ2hlY2tvdXRVcmxSZXESSwoXZ2V0X3BsYXllcl9wcm9maWxl",
                  "c19yZXEYByABKAsyKi51cGxheS53ZWdhbWVfc2VydmljZS5HZXRQbGF5ZXJQ",
                  "cm9maWxlc1JlcSKdBAoDUnNwEhIKCnJlcXVlc3RfaWQYASABKA0SLAoGc3Rh",
                  "dHVzGAIgASgOMhwudXBsYXkud2VnYW1lX3NlcnZpY2UuU3RhdHVzEkQKFGdl",
                  "dF91c2VyX3JhaWxfaWRfcnNwGAMgASgLMiYudXBsYXkud2VnYW1lX3NlcnZp",
                  "Y2UuR2V0VXNlclJhaWxJZFJzcBJJChZnZXRfcGxheWVyX3Byb2ZpbGVfcnNw",
                  "GAQgASgLMikudXBsYXkud2VnYW1lX3NlcnZpY2UuR2V0UGxheWVyUHJvZmls",
                  "ZVJzcBJLChdnZXRfZnJpZW5kX3Byb2ZpbGVzX3JzcBgFIAEoCzIqLnVwbGF5",
                  "LndlZ2FtZV9zZXJ2aWNlLkdldEZyaWVuZFByb2ZpbGVzUnNwEkwKGGdldF9p",
                  "bmdhbWVfaXRlbV9pbmZvX3JzcBgGIAEoCzIqLnVwbGF5LndlZ2FtZV9zZXJ2",
                  "aWNlLkdldEluZ2FtZUl0ZW1JbmZvUnNwElsKIGdldF9pbmdhbWVfaXRlbV9j",
                  "aGVja291dF91cmxfcnNwGAcgASgLMjEudXBsYXkud2VnYW1lX3NlcnZpY2Uu",
                  "R2V0SW5nYW1lSXRlbUNoZWNrb3V0VXJsUnNwEksKF2dldF9wbGF5ZXJfcHJv",
                  "ZmlsZXNfcnNwGAggASgLMioudXBsYXkud2VnYW1lX3NlcnZpY2UuR2V0UGxh",
                  "eWVyUHJvZmlsZXNSc3AiNgoIVXBzdHJlYW0SKgoHcmVxdWVzdBgBIAEoCzIZ",
                  "LnVwbGF5LndlZ2FtZV9zZXJ2aWNlLlJlcSI5CgpEb3duc3RyZWFtEisKCHJl",
                  "c3BvbnNlGAEgASgLMhkudXBsYXkud2VnYW1lX3NlcnZpY2UuUnNwKqABCgZT",
                  "dGF0dXMSEgoOU3RhdHVzX1Vua25vd24QABINCglTdGF0dXNfT2sQARIWChJT",
                  "dGF0dXNfRW1wdHlSZXN1bHQQAhIYChRTdGF0dXNfSW50ZXJuYWxFcnJvchAD",
                  "EhEKDVN0YXR1c19EZW5pZWQQBBITCg9TdGF0dXNfVGltZWRPdXQQBRIZChVT",
                  "dGF0dXNfUGFyYW1ldGVyRXJyb3IQBmIGcHJvdG8z"));
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { },
                new pbr::GeneratedClrTypeInfo(new[] { typeof(global::Renvito.WegameService.Status), }, null, new pbr::GeneratedClrTypeInfo[] {
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.PlayerProfile), global::Renvito.WegameService.PlayerProfile.Parser, new[] { "RailId", "NickName", "AvatarUrl" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.FriendProfile), global::Renvito.WegameService.FriendProfile.Parser, new[] { "RailId", "NickName", "AvatarUrl", "FriendTimestamp", "CommonId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetUserRailIdReq), global::Renvito.WegameService.GetUserRailIdReq.Parser, new[] { "CommonId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetUserRailIdRsp), global::Renvito.WegameService.GetUserRailIdRsp.Parser, new[] { "RailId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetPlayerProfileReq), global::Renvito.WegameService.GetPlayerProfileReq.Parser, new[] { "CommonId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetPlayerProfileRsp), global::Renvito.WegameService.GetPlayerProfileRsp.Parser, new[] { "PlayerProfile" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetPlayerProfilesReq), global::Renvito.WegameService.GetPlayerProfilesReq.Parser, new[] { "CommonIds" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetPlayerProfilesRsp), global::Renvito.WegameService.GetPlayerProfilesRsp.Parser, new[] { "PlayerProfiles" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetPlayerProfilesRsp.Types.PlayerProfileEntry), global::Renvito.WegameService.GetPlayerProfilesRsp.Types.PlayerProfileEntry.Parser, new[] { "CommonId", "Success", "PlayerProfile" }, null, null, null, null) }),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetFriendProfilesReq), global::Renvito.WegameService.GetFriendProfilesReq.Parser, new[] { "CommonId", "Count", "StartIndex" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetFriendProfilesRsp), global::Renvito.WegameService.GetFriendProfilesRsp.Parser, new[] { "FriendProfiles" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetIngameItemInfoReq), global::Renvito.WegameService.GetIngameItemInfoReq.Parser, new[] { "WegameProductId", "CommonId", "IngameItemPackageIds" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.IngameItemInfo), global::Renvito.WegameService.IngameItemInfo.Parser, new[] { "IngameItemPackageId", "PackOriginalPrice", "PackDiscountPrice", "CurrencyType", "PackConfiguration", "ProductType" }, null, new[] { typeof(global::Renvito.WegameService.IngameItemInfo.Types.ProductType) }, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetIngameItemInfoRsp), global::Renvito.WegameService.GetIngameItemInfoRsp.Parser, new[] { "IngameItems" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetIngameItemCheckoutUrlReq), global::Renvito.WegameService.GetIngameItemCheckoutUrlReq.Parser, new[] { "RailId", "SessionTicket", "WegameProductId", "IngameItemPackageId", "UrlRedirect", "ZoneId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.GetIngameItemCheckoutUrlRsp), global::Renvito.WegameService.GetIngameItemCheckoutUrlRsp.Parser, new[] { "WegameCheckoutUrl" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.Req), global::Renvito.WegameService.Req.Parser, new[] { "RequestId", "GetUserRailIdReq", "GetPlayerProfileReq", "GetFriendProfilesReq", "GetIngameItemInfoReq", "GetIngameItemCheckoutUrlReq", "GetPlayerProfilesReq" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.Rsp), global::Renvito.WegameService.Rsp.Parser, new[] { "RequestId", "Status", "GetUserRailIdRsp", "GetPlayerProfileRsp", "GetFriendProfilesRsp", "GetIngameItemInfoRsp", "GetIngameItemCheckoutUrlRsp", "GetPlayerProfilesRsp" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.Upstream), global::Renvito.WegameService.Upstream.Parser, new[] { "Request" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.WegameService.Downstream), global::Renvito.WegameService.Downstream.Parser, new[] { "Response" }, null, null, null, null)
                }));
        }
        #endregion
    }
}

#endregion Designer generated code
