/*
 * Defines three protobuf messages for reading and writing achievements. ReadAchievementsReq
 * carries a user id and a Product submessage, ReadAchievementsRsp carries a user id and an
 * AchievementBlob, and WriteAchievementsRsp carries no declared fields. In each class, WriteTo and
 * MergeFrom(CodedInputStream) hand the message to the Google.Protobuf stream, which calls back
 * into the explicit IBufferMessage.InternalWriteTo and InternalMergeFrom members that do the
 * field-by-field work. CalculateSize must count exactly the bytes InternalWriteTo emits, because
 * the library uses it to size buffers and length prefixes. Fields with tags a class does not
 * recognise are kept in _unknownFields and written back out, so a message passes through
 * unchanged.
 */
using Google.Protobuf;
using System;

namespace Renvito.Renvito {
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ReadAchievementsReq : IMessage<ReadAchievementsReq>, IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory returns a fresh empty request for every parse, so parsed
        /// instances never share state.
        /// </summary>
        private static readonly MessageParser<ReadAchievementsReq> _parser
            = new MessageParser<ReadAchievementsReq>(() => new ReadAchievementsReq());

        private static readonly string UserIdDefaultValue = "";

        /// <summary>
        /// Null until parsing or merging meets a tag this class does not handle. Every method below
        /// treats null as having no unknown fields.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Field numbers fix the wire tags as (field number &lt;&lt; 3) | wire type. Field 1 with
        /// the length-delimited wire type 2 gives tag 10, and field 2 gives 18; these are the
        /// values the write and parse code use.
        /// </summary>
        public const int UserIdFieldNumber = 1;
        /// <summary>
        /// Null means the field is unset. Presence is tracked by this reference, not by the
        /// string's content.
        /// </summary>
        private string userId_;
        public const int ProductFieldNumber = 2;
        /// <summary>
        /// Null means no product was sent. Unlike userId_, the property setter does not reject
        /// null, so assigning null clears the field.
        /// </summary>
        private Renvito.Product product_;


        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<ReadAchievementsReq> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Index into the message types of the file descriptor. It must match this message's
            // position there, or reflection and JSON formatting would describe the wrong type.
            get { return global::Renvito.Renvito.RenvitoReflection.Descriptor.MessageTypes[3]; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsReq() {
        }

        /// <summary>
        /// Copy constructor used by Clone. The string is shared because strings are immutable, but
        /// the Product is cloned so that changes to the copy's submessage never reach the original.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsReq(ReadAchievementsReq other) : this() {
            userId_ = other.userId_;
            product_ = other.product_ != null ? other.product_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsReq Clone() {
            return new ReadAchievementsReq(this);
        }


        /// <summary>
        /// Reads never return null, because an unset field reads as UserIdDefaultValue. Assigning
        /// null throws ArgumentNullException; use ClearUserId to unset the field.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string UserId {
            get { return userId_ ?? UserIdDefaultValue; }
            set {
                userId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "user_id" field is set</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUserId {
            // Lets callers tell an unset id from one explicitly set to the default, which the
            // UserId getter alone cannot show.
            get { return userId_ != null; }
        }
        /// <summary>Clears the value of the "user_id" field</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUserId() {
            userId_ = null;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Renvito.Product Product {
            get { return product_; }
            set {
                product_ = value;
            }
        }


        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as ReadAchievementsReq);
        }

        /// <summary>
        /// After the null and identity shortcuts, compares field by field. UserId is compared
        /// through the property, so an unset id and one set to the default value compare equal
        /// here.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ReadAchievementsReq other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (UserId != other.UserId) return false;
            // object.Equals handles a null Product on either side before it calls Product's own
            // Equals.
            if (!object.Equals(Product, other.Product)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in the hash of each present field, so absent fields contribute
            // nothing.
            int hash = 1;
            if (HasUserId) hash ^= UserId.GetHashCode();
            if (product_ != null) hash ^= Product.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Formats the message as JSON for debugging; the class's DebuggerDisplay attribute
            // shows this string.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Writes fields in field-number order, each as a one-byte tag followed by its payload.
        /// WriteString and WriteMessage both put a varint length prefix before the bytes. Unknown
        /// fields go last.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            if (HasUserId) {
                output.WriteRawTag(10);
                output.WriteString(UserId);
            }
            if (product_ != null) {
                output.WriteRawTag(18);
                output.WriteMessage(Product);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Mirrors InternalWriteTo: each present field costs one tag byte plus its length-prefixed
        /// payload. For a UserId of "abc" that is 1 tag byte + 1 length byte + 3 UTF-8 bytes = 5,
        /// so with no product and no unknown fields the method returns 5.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (HasUserId) {
                size += 1 + CodedOutputStream.ComputeStringSize(UserId);
            }
            if (product_ != null) {
                size += 1 + CodedOutputStream.ComputeMessageSize(Product);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// A set UserId in other overwrites this one. A present Product is merged field by field
        /// into the existing one rather than replacing it. A null other is ignored.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ReadAchievementsReq other) {
            if (other == null) {
                return;
            }
            if (other.HasUserId) {
                UserId = other.UserId;
            }
            if (other.product_ != null) {
                // An empty Product is created first so MergeFrom has a target. The result is
                // therefore a copy, not a shared reference to other's Product.
                if (product_ == null) {
                    Product = new Renvito.Product();
                }
                Product.MergeFrom(other.Product);
            }
            // Appends other's unknown fields to this message's set, creating the set if this one
            // was null.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0, at the end of the input or of the enclosing
        /// length-limited submessage. Tag 10 replaces UserId, so a repeated field 1 keeps its last
        /// value. Tag 18 merges into any Product already present, so repeated field 2 entries
        /// combine.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits of a tag are the wire type. Type 4 marks the end of a group,
                // which ends this message's fields when it is parsed as a group.
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag) {
                    default:
                        // Any other tag is stored raw so it survives re-serialisation. This
                        // includes known field numbers that arrive with an unexpected wire type.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        UserId = input.ReadString();
                        break;
                    }
                    case 18: {
                        if (product_ == null) {
                            Product = new Renvito.Product();
                        }
                        input.ReadMessage(Product);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Response counterpart to ReadAchievementsReq with the same layout: field 1 is the user id and
    /// field 2 is an AchievementBlob instead of a Product. Its serialisation, merge and equality
    /// rules match the request's.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ReadAchievementsRsp : IMessage<ReadAchievementsRsp>, IBufferMessage {
        private static readonly MessageParser<ReadAchievementsRsp> _parser = new MessageParser<ReadAchievementsRsp>(() => new ReadAchievementsRsp());
        private static readonly string UserIdDefaultValue = "";

        private UnknownFieldSet _unknownFields;
        public const int UserIdFieldNumber = 1;
        private string userId_;
        public const int AchievementBlobFieldNumber = 2;
        /// <summary>
        /// Null means no blob. The setter accepts null, so assigning null clears the field.
        /// </summary>
        private Renvito.AchievementBlob achievementBlob_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<ReadAchievementsRsp> Parser {
            get {
                return _parser;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Must match this message's position among the file descriptor's message types.
            get { return global::Renvito.Renvito.RenvitoReflection.Descriptor.MessageTypes[4]; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsRsp() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsRsp(ReadAchievementsRsp other) : this() {
            userId_ = other.userId_;
            // Clones the blob so the copy and the original never share a mutable submessage.
            achievementBlob_ = other.achievementBlob_ != null ? other.achievementBlob_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ReadAchievementsRsp Clone() {
            return new ReadAchievementsRsp(this);
        }


        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string UserId {
            get { return userId_ ?? UserIdDefaultValue; }
            set {
                // Null is rejected with ArgumentNullException; ClearUserId is the way to unset the
                // field.
                userId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "user_id" field is set</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUserId {
            get { return userId_ != null; }
        }
        /// <summary>Clears the value of the "user_id" field</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUserId() {
            userId_ = null;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Renvito.AchievementBlob AchievementBlob {
            get { return achievementBlob_; }
            set {
                achievementBlob_ = value;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as ReadAchievementsRsp);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ReadAchievementsRsp other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (UserId != other.UserId) return false;
            if (!object.Equals(AchievementBlob, other.AchievementBlob)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            // Only present fields change the hash, which is XORed onto a starting value of 1.
            if (HasUserId) hash ^= UserId.GetHashCode();
            if (achievementBlob_ != null) hash ^= AchievementBlob.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            // Same layout as the request: tag 10 then the length-prefixed UTF-8 id, tag 18 then
            // the length-prefixed blob, and unknown fields last.
            if (HasUserId) {
                output.WriteRawTag(10);
                output.WriteString(UserId);
            }
            if (achievementBlob_ != null) {
                output.WriteRawTag(18);
                output.WriteMessage(AchievementBlob);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (HasUserId) {
                size += 1 + CodedOutputStream.ComputeStringSize(UserId);
            }
            // ComputeMessageSize counts the blob's varint length prefix along with its bytes,
            // matching WriteMessage in InternalWriteTo.
            if (achievementBlob_ != null) {
                size += 1 + CodedOutputStream.ComputeMessageSize(AchievementBlob);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ReadAchievementsRsp other) {
            if (other == null) {
                return;
            }
            if (other.HasUserId) {
                UserId = other.UserId;
            }
            // A present blob in other is merged into this one rather than replacing the reference.
            // An empty blob is created first if needed.
            if (other.achievementBlob_ != null) {
                if (achievementBlob_ == null) {
                    AchievementBlob = new Renvito.AchievementBlob();
                }
                AchievementBlob.MergeFrom(other.AchievementBlob);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            // Stops at tag 0, which ReadTag returns at the end of the input or of the current
            // length limit.
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        UserId = input.ReadString();
                        break;
                    }
                    case 18: {
                        // Repeated field 2 entries merge into one blob instead of the last one
                        // winning.
                        if (achievementBlob_ == null) {
                            AchievementBlob = new Renvito.AchievementBlob();
                        }
                        input.ReadMessage(AchievementBlob);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Message with no declared fields. Its wire form is only the unknown fields it carries, so an
    /// empty instance serialises to zero bytes.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class WriteAchievementsRsp : IMessage<WriteAchievementsRsp>, IBufferMessage
    {
        private static readonly MessageParser<WriteAchievementsRsp> _parser
            = new MessageParser<WriteAchievementsRsp>(() => new WriteAchievementsRsp());

        private UnknownFieldSet _unknownFields;

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<WriteAchievementsRsp> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Must match this message's position among the file descriptor's message types.
            get { return global::Renvito.Renvito.RenvitoReflection.Descriptor.MessageTypes[2]; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public WriteAchievementsRsp() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public WriteAchievementsRsp(WriteAchievementsRsp other) : this() {
            // There is nothing to copy except unknown fields.
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public WriteAchievementsRsp Clone() {
            return new WriteAchievementsRsp(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as WriteAchievementsRsp);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(WriteAchievementsRsp other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // With no declared fields, two instances are equal exactly when their unknown field
            // sets are equal; both null counts as equal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Returns zero for a freshly built instance and is non-zero only after parsing or
            // merging has kept unknown fields.
            int size = 0;
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(WriteAchievementsRsp other) {
            if (other == null) {
                return;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            // Every tag that is not an end-group tag falls to the default case, so each field read
            // is kept as an unknown field.
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
