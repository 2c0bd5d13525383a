/*
 * Defines two protocol buffer message classes for the Renvito statistics data. One records a
 * failed ticket renewal and the other records an action on a group, and both plug into the
 * Google.Protobuf runtime through IMessage and IBufferMessage. Every field has explicit presence:
 * uint and bool fields track it with a bit in _hasBits0, and string fields track it by whether the
 * backing string is null. Only present fields are hashed, sized, written or merged. Writing runs
 * WriteTo, then WriteRawMessage, then InternalWriteTo; parsing runs Parser or
 * MergeFrom(CodedInputStream), then ReadRawMessage, then InternalMergeFrom, so the Has checks in
 * InternalWriteTo and the sums in CalculateSize must stay in step.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;

#pragma warning disable CS1591, CS0612, CS3021
namespace Renvito.Statistics
{
    #region Messages
    /// <summary>
    /// Holds the outcome of one failed ticket renewal as three optional fields: two uints and a
    /// bool. Their presence lives in bits 1, 2 and 4 of _hasBits0 rather than in the values
    /// themselves.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class TicketRenewalFailureObjectData : IMessage<TicketRenewalFailureObjectData>, IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory gives MessageParser a fresh empty instance for each parse,
        /// so parsed results never start from another message's state.
        /// </summary>
        private static readonly MessageParser<TicketRenewalFailureObjectData> _parser = new MessageParser<TicketRenewalFailureObjectData>(() => new TicketRenewalFailureObjectData());
        /// <summary>
        /// Holds fields read from the wire whose tags this class does not handle, so they are
        /// written back out unchanged. It stays null until the first such field arrives, and every
        /// user checks for null.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits: 1 is FailRenewalCount, 2 is ResultHttpCode and 4 is IsRememberMeTicket. A
        /// set bit means the field was assigned or parsed, whatever its value, so an explicit 0 or
        /// false still counts as present.
        /// </summary>
        private int _hasBits0;

        /// <summary>
        /// Entry point for parsing bytes or streams into new instances, for example
        /// Parser.ParseFrom(bytes).
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<TicketRenewalFailureObjectData> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Looks this message up by its position in the statistics file descriptor's message
            // list. The index must match that descriptor's declaration order, or reflection and
            // JSON formatting will describe the wrong message.
            get { return StatisticsReflection.Descriptor.MessageTypes[41]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            // Explicit interface member, so code going through IMessage reaches the same static
            // descriptor.
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TicketRenewalFailureObjectData()
        {
        }

        /// <summary>
        /// Copy constructor used by Clone.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TicketRenewalFailureObjectData(TicketRenewalFailureObjectData other) : this()
        {
            // Presence bits and raw backing values are copied together. A field cleared in the
            // source therefore keeps its old raw value in the copy but stays absent there too.
            _hasBits0 = other._hasBits0;
            failRenewalCount_ = other.failRenewalCount_;
            resultHttpCode_ = other.resultHttpCode_;
            isRememberMeTicket_ = other.isRememberMeTicket_;
            // The copy gets its own unknown-field set through UnknownFieldSet.Clone instead of
            // holding the source's reference.
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TicketRenewalFailureObjectData Clone()
        {
            // Delegates to the copy constructor, so Clone and new
            // TicketRenewalFailureObjectData(other) always give the same result.
            return new TicketRenewalFailureObjectData(this);
        }

        /// <summary>
        /// Field number on the wire; InternalWriteTo and InternalMergeFrom encode it inside their
        /// tag constants, so changing it here alone would not change the encoding.
        /// </summary>
        public const int FailRenewalCountFieldNumber = 1;
        /// <summary>
        /// Value the getter returns while bit 1 is clear.
        /// </summary>
        private static readonly uint FailRenewalCountDefaultValue = 0;
        private uint failRenewalCount_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint FailRenewalCount
        {
            get
            {
                // Returns the default rather than the backing field when the field is absent. This
                // matters because ClearFailRenewalCount only drops the bit and leaves the old
                // number in failRenewalCount_.
                if ((_hasBits0 & 1) != 0) { return failRenewalCount_; }
                else { return FailRenewalCountDefaultValue; }
            }
            set
            {
                // The setter marks presence before storing, so even assigning 0 makes
                // HasFailRenewalCount true and causes the field to be serialized.
                _hasBits0 |= 1;
                failRenewalCount_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasFailRenewalCount
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearFailRenewalCount()
        {
            // Clears bit 1 only. The stale value stays in the backing field, but the getter hides
            // it and writing, sizing, hashing and merging skip it.
            _hasBits0 &= ~1;
        }

        public const int ResultHttpCodeFieldNumber = 2;
        private static readonly uint ResultHttpCodeDefaultValue = 0;
        private uint resultHttpCode_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint ResultHttpCode
        {
            get
            {
                // Same presence scheme as FailRenewalCount, using bit 2.
                if ((_hasBits0 & 2) != 0) { return resultHttpCode_; }
                else { return ResultHttpCodeDefaultValue; }
            }
            set
            {
                // Assigning any value, including 0, makes ResultHttpCode present.
                _hasBits0 |= 2;
                resultHttpCode_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasResultHttpCode
        {
            get { return (_hasBits0 & 2) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearResultHttpCode()
        {
            // Drops bit 2; resultHttpCode_ keeps its old value but is no longer visible.
            _hasBits0 &= ~2;
        }

        public const int IsRememberMeTicketFieldNumber = 3;
        private static readonly bool IsRememberMeTicketDefaultValue = false;
        private bool isRememberMeTicket_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsRememberMeTicket
        {
            get
            {
                // Same presence scheme, using bit 4; while absent, the getter reports false.
                if ((_hasBits0 & 4) != 0) { return isRememberMeTicket_; }
                else { return IsRememberMeTicketDefaultValue; }
            }
            set
            {
                _hasBits0 |= 4;
                isRememberMeTicket_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasIsRememberMeTicket
        {
            get { return (_hasBits0 & 4) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearIsRememberMeTicket()
        {
            // Drops bit 4; after this, HasIsRememberMeTicket is false and the field is not
            // written.
            _hasBits0 &= ~4;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // A null argument or an object of another type becomes null through as, and the typed
            // overload answers that with false.
            return Equals(other as TicketRenewalFailureObjectData);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(TicketRenewalFailureObjectData other)
        {
            if (ReferenceEquals(other, null)) { return false; }
            if (ReferenceEquals(other, this)) { return true; }
            // Compares the values the getters return, so an absent field is compared as its
            // default.
            if (FailRenewalCount != other.FailRenewalCount) return false;
            if (ResultHttpCode != other.ResultHttpCode) return false;
            if (IsRememberMeTicket != other.IsRememberMeTicket) return false;
            // Unknown fields take part in equality; the static object.Equals handles the case
            // where one or both sets are null.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in the hash of each present field; absent fields add nothing.
            // For example, with only FailRenewalCount = 3 set, the uint hash is 3, so the result
            // is 1 ^ 3 = 2.
            int hash = 1;
            if (HasFailRenewalCount) hash ^= FailRenewalCount.GetHashCode();
            if (HasResultHttpCode) hash ^= ResultHttpCode.GetHashCode();
            if (HasIsRememberMeTicket) hash ^= IsRememberMeTicket.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Renders the message as JSON for diagnostics. The DebuggerDisplay attribute on the
            // class shows the same text.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            // Hands off to the library, which calls InternalWriteTo with a WriteContext over this
            // stream.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // Fields are written in field-number order and only when present. Tag 8 is field 1
            // shifted left three bits with wire type 0 (varint), as the protobuf wire format
            // defines.
            if (HasFailRenewalCount)
            {
                output.WriteRawTag(8);
                output.WriteUInt32(FailRenewalCount);
            }
            if (HasResultHttpCode)
            {
                // Tag 16 is (2 << 3) | 0, a varint field.
                output.WriteRawTag(16);
                output.WriteUInt32(ResultHttpCode);
            }
            if (HasIsRememberMeTicket)
            {
                // Tag 24 is (3 << 3) | 0; the bool goes out as a one-byte varint.
                output.WriteRawTag(24);
                output.WriteBool(IsRememberMeTicket);
            }
            if (_unknownFields != null)
            {
                // Preserved unknown fields are appended after the known ones.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must agree byte for byte with InternalWriteTo. Each tag here costs one byte, because
            // field numbers up to 15 with their wire type fit in a single varint byte.
            int size = 0;
            if (HasFailRenewalCount)
            {
                // For example, FailRenewalCount = 300 needs 9 bits, so it takes two varint bytes
                // and gives 1 + 2 = 3. A present value of 0 still costs 1 + 1.
                size += 1 + CodedOutputStream.ComputeUInt32Size(FailRenewalCount);
            }
            if (HasResultHttpCode)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(ResultHttpCode);
            }
            if (HasIsRememberMeTicket)
            {
                // One tag byte plus one byte for the bool value.
                size += 1 + 1;
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(TicketRenewalFailureObjectData other)
        {
            // Merging null does nothing rather than throwing.
            if (other == null)
            {
                return;
            }
            // Only fields present in other overwrite this one; absent fields leave the existing
            // values and bits alone. Merging goes through the setters, so each merged field
            // becomes present here.
            if (other.HasFailRenewalCount)
            {
                FailRenewalCount = other.FailRenewalCount;
            }
            if (other.HasResultHttpCode)
            {
                ResultHttpCode = other.ResultHttpCode;
            }
            if (other.HasIsRememberMeTicket)
            {
                IsRememberMeTicket = other.IsRememberMeTicket;
            }
            // Combines both unknown-field sets and stores the result back in this instance's
            // reference.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // The library drives parsing through InternalMergeFrom. Values already set are merged
            // into, not reset first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the current length limit, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group; returning here gives control back to
                // whoever is parsing the enclosing group.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        // Any tag not matched below is kept in _unknownFields instead of being
                        // dropped. This includes a known field number arriving with an unexpected
                        // wire type, such as 9 for field 1.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        {
                            // If field 1 appears more than once, each read overwrites the previous
                            // one, so the last occurrence wins.
                            FailRenewalCount = input.ReadUInt32();
                            break;
                        }
                    case 16:
                        {
                            ResultHttpCode = input.ReadUInt32();
                            break;
                        }
                    case 24:
                        {
                            // ReadBool decodes the varint, and the setter makes the flag present
                            // even when it reads false.
                            IsRememberMeTicket = input.ReadBool();
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Records one action on a group: strings for the action, group, invitee, names and input
    /// source, plus two optional uints. String presence is tracked by null and the two uints use
    /// bits in _hasBits0.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class GroupActionObjectData : IMessage<GroupActionObjectData>, IBufferMessage
    {
        private static readonly MessageParser<GroupActionObjectData> _parser = new MessageParser<GroupActionObjectData>(() => new GroupActionObjectData());
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Only bit 1 (ProductId) and bit 2 (BrandId) are used; the string fields need no bit,
        /// because a null backing string means absent.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<GroupActionObjectData> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Position 42 in the same descriptor message list; it must match that list's order,
            // like index 41 for the class above.
            get { return StatisticsReflection.Descriptor.MessageTypes[42]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GroupActionObjectData()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GroupActionObjectData(GroupActionObjectData other) : this()
        {
            // Strings are copied by reference, which is enough because .NET strings are immutable.
            // Their presence travels with the reference itself, whether null or not.
            _hasBits0 = other._hasBits0;
            action_ = other.action_;
            groupId_ = other.groupId_;
            inviteeId_ = other.inviteeId_;
            groupName_ = other.groupName_;
            groupPreviousName_ = other.groupPreviousName_;
            productId_ = other.productId_;
            brandId_ = other.brandId_;
            inputSource_ = other.inputSource_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public GroupActionObjectData Clone()
        {
            return new GroupActionObjectData(this);
        }

        public const int ActionFieldNumber = 1;
        /// <summary>
        /// Returned while action_ is null. An explicitly assigned empty string still counts as
        /// present.
        /// </summary>
        private static readonly string ActionDefaultValue = "";
        private string action_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Action
        {
            get { return action_ ?? ActionDefaultValue; }
            // ProtoPreconditions.CheckNotNull rejects null with ArgumentNullException; ClearAction
            // is the way to make the field absent.
            set { action_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasAction
        {
            // Presence means the backing field is non-null, so Action = "" makes HasAction true
            // and writes a zero-length string.
            get { return action_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearAction()
        {
            // Unlike the Clear methods of the numeric fields, this discards the value itself, not
            // just a flag.
            action_ = null;
        }

        public const int GroupIdFieldNumber = 2;
        private static readonly string GroupIdDefaultValue = "";
        private string groupId_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GroupId
        {
            get { return groupId_ ?? GroupIdDefaultValue; }
            // Same null rule as Action: a null assignment throws, and ClearGroupId unsets the
            // field.
            set { groupId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasGroupId
        {
            get { return groupId_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearGroupId()
        {
            groupId_ = null;
        }

        public const int InviteeIdFieldNumber = 3;
        private static readonly string InviteeIdDefaultValue = "";
        private string inviteeId_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string InviteeId
        {
            get { return inviteeId_ ?? InviteeIdDefaultValue; }
            // Null is rejected here too, so absence can only come from a fresh instance or
            // ClearInviteeId.
            set { inviteeId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasInviteeId
        {
            get { return inviteeId_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearInviteeId()
        {
            inviteeId_ = null;
        }

        public const int GroupNameFieldNumber = 4;
        private static readonly string GroupNameDefaultValue = "";
        private string groupName_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GroupName
        {
            get { return groupName_ ?? GroupNameDefaultValue; }
            set { groupName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasGroupName
        {
            get { return groupName_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearGroupName()
        {
            groupName_ = null;
        }

        public const int GroupPreviousNameFieldNumber = 5;
        private static readonly string GroupPreviousNameDefaultValue = "";
        private string groupPreviousName_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GroupPreviousName
        {
            get { return groupPreviousName_ ?? GroupPreviousNameDefaultValue; }
            // Same rule as the other strings: null throws, while an empty string is stored and
            // treated as present.
            set { groupPreviousName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasGroupPreviousName
        {
            get { return groupPreviousName_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearGroupPreviousName()
        {
            groupPreviousName_ = null;
        }

        public const int ProductIdFieldNumber = 6;
        private static readonly uint ProductIdDefaultValue = 0;
        private uint productId_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint ProductId
        {
            get
            {
                // ProductId uses bit 1 of this class's own _hasBits0, which has nothing to do with
                // bit 1 in TicketRenewalFailureObjectData.
                if ((_hasBits0 & 1) != 0) { return productId_; }
                else { return ProductIdDefaultValue; }
            }
            set
            {
                // Setting marks the field present even for 0, so it will then be written, hashed
                // and merged.
                _hasBits0 |= 1;
                productId_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasProductId
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearProductId()
        {
            // Drops only bit 1; productId_ keeps its old value behind the default returned by the
            // getter.
            _hasBits0 &= ~1;
        }

        public const int BrandIdFieldNumber = 7;
        private static readonly uint BrandIdDefaultValue = 0;
        private uint brandId_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint BrandId
        {
            get
            {
                // Same presence scheme as ProductId, using bit 2.
                if ((_hasBits0 & 2) != 0) { return brandId_; }
                else { return BrandIdDefaultValue; }
            }
            set
            {
                _hasBits0 |= 2;
                brandId_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasBrandId
        {
            get { return (_hasBits0 & 2) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearBrandId()
        {
            _hasBits0 &= ~2;
        }

        public const int InputSourceFieldNumber = 8;
        private static readonly string InputSourceDefaultValue = "";
        private string inputSource_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string InputSource
        {
            get { return inputSource_ ?? InputSourceDefaultValue; }
            // Last string field; like the others, null throws and ClearInputSource makes it
            // absent.
            set { inputSource_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasInputSource
        {
            get { return inputSource_ != null; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearInputSource()
        {
            inputSource_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as GroupActionObjectData);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(GroupActionObjectData other)
        {
            if (ReferenceEquals(other, null)) { return false; }
            if (ReferenceEquals(other, this)) { return true; }
            // String != in C# is an ordinal value comparison, and an absent string compares as an
            // empty one.
            if (Action != other.Action) return false;
            if (GroupId != other.GroupId) return false;
            if (InviteeId != other.InviteeId) return false;
            if (GroupName != other.GroupName) return false;
            if (GroupPreviousName != other.GroupPreviousName) return false;
            if (ProductId != other.ProductId) return false;
            if (BrandId != other.BrandId) return false;
            if (InputSource != other.InputSource) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // Only present fields are mixed in, XORed into a running value that starts at 1.
            if (HasAction) hash ^= Action.GetHashCode();
            if (HasGroupId) hash ^= GroupId.GetHashCode();
            if (HasInviteeId) hash ^= InviteeId.GetHashCode();
            if (HasGroupName) hash ^= GroupName.GetHashCode();
            if (HasGroupPreviousName) hash ^= GroupPreviousName.GetHashCode();
            if (HasProductId) hash ^= ProductId.GetHashCode();
            if (HasBrandId) hash ^= BrandId.GetHashCode();
            if (HasInputSource) hash ^= InputSource.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (HasAction)
            {
                // Tag 10 is (1 << 3) | 2. Wire type 2 means length-delimited, so WriteString emits
                // a varint byte count followed by the UTF-8 bytes.
                output.WriteRawTag(10);
                output.WriteString(Action);
            }
            if (HasGroupId)
            {
                output.WriteRawTag(18);
                output.WriteString(GroupId);
            }
            if (HasInviteeId)
            {
                output.WriteRawTag(26);
                output.WriteString(InviteeId);
            }
            if (HasGroupName)
            {
                output.WriteRawTag(34);
                output.WriteString(GroupName);
            }
            if (HasGroupPreviousName)
            {
                output.WriteRawTag(42);
                output.WriteString(GroupPreviousName);
            }
            if (HasProductId)
            {
                // Tag 48 is (6 << 3) | 0, so ProductId is written as a varint.
                output.WriteRawTag(48);
                output.WriteUInt32(ProductId);
            }
            if (HasBrandId)
            {
                output.WriteRawTag(56);
                output.WriteUInt32(BrandId);
            }
            if (HasInputSource)
            {
                // Tag 66 is (8 << 3) | 2, the length-delimited encoding for the last string field.
                output.WriteRawTag(66);
                output.WriteString(InputSource);
            }
            if (_unknownFields != null)
            {
                // Unknown fields are written last, after all known fields.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Mirrors InternalWriteTo field by field. All eight field numbers are at most 15, so
            // every tag adds exactly one byte.
            int size = 0;
            if (HasAction)
            {
                // ComputeStringSize counts the length prefix plus the UTF-8 bytes; for example,
                // Action = "abc" adds 1 + (1 + 3) = 5.
                size += 1 + CodedOutputStream.ComputeStringSize(Action);
            }
            if (HasGroupId)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(GroupId);
            }
            if (HasInviteeId)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(InviteeId);
            }
            if (HasGroupName)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(GroupName);
            }
            if (HasGroupPreviousName)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(GroupPreviousName);
            }
            if (HasProductId)
            {
                // A uint varint takes one to five bytes; for example, ProductId = 127 adds 1 + 1
                // and 128 adds 1 + 2.
                size += 1 + CodedOutputStream.ComputeUInt32Size(ProductId);
            }
            if (HasBrandId)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(BrandId);
            }
            if (HasInputSource)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(InputSource);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(GroupActionObjectData other)
        {
            // A null source leaves this instance unchanged.
            if (other == null)
            {
                return;
            }
            // Strings are copied only when other holds a non-null value, so an absent string in
            // other never erases one here.
            if (other.HasAction)
            {
                Action = other.Action;
            }
            if (other.HasGroupId)
            {
                GroupId = other.GroupId;
            }
            if (other.HasInviteeId)
            {
                InviteeId = other.InviteeId;
            }
            if (other.HasGroupName)
            {
                GroupName = other.GroupName;
            }
            if (other.HasGroupPreviousName)
            {
                GroupPreviousName = other.GroupPreviousName;
            }
            if (other.HasProductId)
            {
                ProductId = other.ProductId;
            }
            if (other.HasBrandId)
            {
                BrandId = other.BrandId;
            }
            if (other.HasInputSource)
            {
                InputSource = other.InputSource;
            }
            // Unknown fields from both sides are combined, with the result kept in this instance.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Parsing merges into the current values through InternalMergeFrom.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // The loop runs until ReadTag reports the end of the input or the current limit by
            // returning 0.
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group tag stops this message so the enclosing group's parser can
                // continue.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        // Unrecognised tags, or known numbers carrying the wrong wire type, are
                        // preserved rather than rejected.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            // Tag 10 is field 1 as a length-delimited string. ReadString decodes
                            // the length-prefixed UTF-8 bytes, and the setter makes the field
                            // present.
                            Action = input.ReadString();
                            break;
                        }
                    case 18:
                        {
                            GroupId = input.ReadString();
                            break;
                        }
                    case 26:
                        {
                            InviteeId = input.ReadString();
                            break;
                        }
                    case 34:
                        {
                            GroupName = input.ReadString();
                            break;
                        }
                    case 42:
                        {
                            GroupPreviousName = input.ReadString();
                            break;
                        }
                    case 48:
                        {
                            // Tag 48 is field 6 as a varint, read as a uint into ProductId, which
                            // sets bit 1.
                            ProductId = input.ReadUInt32();
                            break;
                        }
                    case 56:
                        {
                            // Tag 56 is (7 << 3) | 0; reading BrandId sets bit 2.
                            BrandId = input.ReadUInt32();
                            break;
                        }
                    case 66:
                        {
                            // Tag 66 is field 8. A repeated occurrence overwrites the earlier one,
                            // leaving the last value read.
                            InputSource = input.ReadString();
                            break;
                        }
                }
            }
        }
    }
    #endregion
}
