/*
 * Holds four optional strings and converts them to and from the protobuf binary wire format. Each
 * string counts as set only while its backing field is non-null; the getters then fall back to a
 * default, and the Clear methods unset a field by storing null. InternalWriteTo and CalculateSize
 * walk the same fields in field-number order and skip unset ones, so the two must change together.
 * InternalMergeFrom maps each incoming tag back to a field and keeps any tag it does not know in
 * _unknownFields, so a later write emits it again. Merging, copying and equality all go field by
 * field under the same presence rule.
 */
using Google.Protobuf;
using System;
using System.Diagnostics;
using Google.Protobuf.Reflection;
using pbc = global::Google.Protobuf.Collections;

namespace Renvito.Ownership
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class VallaraServicesDynamicConfig : IMessage<VallaraServicesDynamicConfig>, IEquatable<VallaraServicesDynamicConfig>, IDeepCloneable<VallaraServicesDynamicConfig>, IBufferMessage
    {
        /// <summary>
        /// Holds wire fields whose tags this class does not handle; null until one is read, and
        /// written after the known fields.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        public const int LunaAppIdFieldNumber = 1;
        /// <summary>
        /// Null means field 1 has never been set; the three string fields below follow the same
        /// null-as-unset rule.
        /// </summary>
        private string lunaAppId_;

        public const int GfnAppIdFieldNumber = 2;
        private string gfnAppId_;

        public const int BlacknutAppIdFieldNumber = 3;
        private string blacknutAppId_;

        public const int VallaraStreamingAppIdFieldNumber = 4;
        private string vallaraStreamingAppId_;

        /// <summary>
        /// Returned by the matching getter while its backing field is null.
        /// </summary>
        private static readonly string LunaAppIdDefaultValue = "";
        private static readonly string GfnAppIdDefaultValue = "";
        private static readonly string BlacknutAppIdDefaultValue = "";
        private static readonly string VallaraStreamingAppIdDefaultValue = "";

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<VallaraServicesDynamicConfig> Parser { get; } = new MessageParser<VallaraServicesDynamicConfig>(() => new VallaraServicesDynamicConfig());
        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => OwnershipReflection.Descriptor.MessageTypes[1];

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VallaraServicesDynamicConfig()
        {
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VallaraServicesDynamicConfig(VallaraServicesDynamicConfig other) : this()
        {
            // Strings are immutable, so sharing their references still gives an independent copy;
            // only the unknown fields need a real clone.
            lunaAppId_ = other.lunaAppId_;
            gfnAppId_ = other.gfnAppId_;
            blacknutAppId_ = other.blacknutAppId_;
            vallaraStreamingAppId_ = other.vallaraStreamingAppId_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VallaraServicesDynamicConfig Clone()
        {
            return new VallaraServicesDynamicConfig(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string LunaAppId
        {
            // Never returns null: an unset field reads as the default, so the matching Has
            // property is the only way to tell unset from set-to-default.
            get => lunaAppId_ ?? LunaAppIdDefaultValue;
            // Null is rejected with an exception; the matching Clear method is the way to unset
            // the field.
            set => lunaAppId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasLunaAppId => lunaAppId_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearLunaAppId()
        {
            // Storing null unsets the field, so InternalWriteTo and CalculateSize both skip it.
            lunaAppId_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GfnAppId
        {
            get => gfnAppId_ ?? GfnAppIdDefaultValue;
            set => gfnAppId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasGfnAppId => gfnAppId_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearGfnAppId()
        {
            gfnAppId_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string BlacknutAppId
        {
            get => blacknutAppId_ ?? BlacknutAppIdDefaultValue;
            set => blacknutAppId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasBlacknutAppId => blacknutAppId_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearBlacknutAppId()
        {
            blacknutAppId_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string VallaraStreamingAppId
        {
            get => vallaraStreamingAppId_ ?? VallaraStreamingAppIdDefaultValue;
            set => vallaraStreamingAppId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasVallaraStreamingAppId => vallaraStreamingAppId_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearVallaraStreamingAppId()
        {
            vallaraStreamingAppId_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as VallaraServicesDynamicConfig);
        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(VallaraServicesDynamicConfig other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // Compares through the getters, so an unset field equals one explicitly set to the
            // default; string inequality here is ordinal.
            if (LunaAppId != other.LunaAppId)
            {
                return false;
            }

            if (GfnAppId != other.GfnAppId)
            {
                return false;
            }

            if (BlacknutAppId != other.BlacknutAppId)
            {
                return false;
            }

            if (VallaraStreamingAppId != other.VallaraStreamingAppId)
            {
                return false;
            }

            // The static object.Equals handles the case where either unknown-field set is still
            // null.
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts from 1 and XORs in each set field's hash; because XOR ignores order, two
            // messages that hold the same strings in swapped fields get the same hash.
            int hash = 1;
            if (HasLunaAppId)
            {
                hash ^= LunaAppId.GetHashCode();
            }

            if (HasGfnAppId)
            {
                hash ^= GfnAppId.GetHashCode();
            }

            if (HasBlacknutAppId)
            {
                hash ^= BlacknutAppId.GetHashCode();
            }

            if (HasVallaraStreamingAppId)
            {
                hash ^= VallaraStreamingAppId.GetHashCode();
            }

            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }

            return hash;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Renders the message as JSON for diagnostics, which the class's DebuggerDisplay
            // attribute shows in the debugger.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            // The library calls InternalWriteTo below with a buffer-backed context.
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (HasLunaAppId)
            {
                // Tag 10 is (1 << 3) | 2, field 1 with the length-delimited wire type; each later
                // field number adds 8, giving 18, 26 and 34.
                output.WriteRawTag(10);
                output.WriteString(LunaAppId);
            }

            if (HasGfnAppId)
            {
                output.WriteRawTag(18);
                output.WriteString(GfnAppId);
            }

            if (HasBlacknutAppId)
            {
                output.WriteRawTag(26);
                output.WriteString(BlacknutAppId);
            }

            if (HasVallaraStreamingAppId)
            {
                output.WriteRawTag(34);
                output.WriteString(VallaraStreamingAppId);
            }

            // Unknown fields are written after all the known ones.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasLunaAppId)
            {
                // Each tag here is below 128 and fits in one byte, hence the 1; ComputeStringSize
                // adds the length prefix and the UTF-8 bytes, so "abc" costs 1 + 1 + 3 = 5 bytes.
                size += 1 + CodedOutputStream.ComputeStringSize(LunaAppId);
            }

            if (HasGfnAppId)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(GfnAppId);
            }

            if (HasBlacknutAppId)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(BlacknutAppId);
            }

            if (HasVallaraStreamingAppId)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(VallaraStreamingAppId);
            }

            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }

            return size;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(VallaraServicesDynamicConfig other)
        {
            // A null source leaves this instance unchanged.
            if (other == null)
            {
                return;
            }

            // Only fields set on the source overwrite this instance; fields unset there keep their
            // current values here.
            if (other.HasLunaAppId)
            {
                LunaAppId = other.LunaAppId;
            }

            if (other.HasGfnAppId)
            {
                GfnAppId = other.GfnAppId;
            }

            if (other.HasBlacknutAppId)
            {
                BlacknutAppId = other.BlacknutAppId;
            }

            if (other.HasVallaraStreamingAppId)
            {
                VallaraStreamingAppId = other.VallaraStreamingAppId;
            }

            // Keeps unknown fields from both sides so that neither is lost on the next write.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Forwards to InternalMergeFrom; values already set stay unless the input carries new
            // ones.
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 closes an enclosing group, so parsing returns here and leaves the
                // rest of the input to the caller.
                if ((tag & 7) == 4)
                {
                  // Abort on any end group tag.
                  return;
                }

                switch (tag) {
                default:
                  // Any tag not matched below, including a known field number sent with a
                  // different wire type, is stored here and written back on the next write.
                  _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                  break;
                case 10: {
                  // A repeated occurrence of a field overwrites the earlier one, so the last value
                  // read wins.
                  LunaAppId = input.ReadString();
                  break;
                }
                case 18: {
                  GfnAppId = input.ReadString();
                  break;
                }
                case 26: {
                  BlacknutAppId = input.ReadString();
                  break;
                }
                case 34: {
                  VallaraStreamingAppId = input.ReadString();
                  break;
                }
              }
            }
        }
      }
}
