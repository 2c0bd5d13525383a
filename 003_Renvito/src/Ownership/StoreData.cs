/*
 * Holds one record with two optional strings, a repeated list of unsigned numbers and an optional
 * unsigned score, and converts it to and from the protobuf binary wire format. Each field tracks
 * presence its own way: a string is set when its backing field is non-null, the score through bit
 * 0 of _hasBits0, and the list through its element count. InternalWriteTo and CalculateSize both
 * walk the fields in field-number order and emit only set fields, so the two must change together.
 * InternalMergeFrom reverses the write by switching on each tag, and any tag it does not know goes
 * into _unknownFields so that a later write emits it again.
 */
using Google.Protobuf;
using System;
using System.Diagnostics;
using Google.Protobuf.Reflection;
using pbc = global::Google.Protobuf.Collections;

namespace Renvito.Ownership
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class StoreData : IMessage<StoreData>, IEquatable<StoreData>, IDeepCloneable<StoreData>, IBufferMessage
    {
        /// <summary>
        /// Fields read from the wire with tags this class does not handle; null until the first
        /// such field arrives, and written back after the known fields.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for scalars that cannot be null; only bit 0 is used, and it marks
        /// PromotionScore as set.
        /// </summary>
        private int _hasBits0;

        public const int StoreRefFieldNumber = 1;
        private string storeRef_;

        public const int ConfigurationFieldNumber = 2;
        private string configuration_;

        public const int AssociationsFieldNumber = 3;

        public const int PromotionScoreFieldNumber = 4;
        private uint promotionScore_;

        private static readonly string StoreRefDefaultValue = "";
        private static readonly string ConfigurationDefaultValue = "";
        /// <summary>
        /// Tag 24 is field 3 shifted left three bits with varint wire type 0, so the list is
        /// written with one tag per element (unpacked), e.g. [5, 7] becomes the bytes 24 5 24 7.
        /// </summary>
        private static readonly FieldCodec<uint> _repeated_associations_codec
            = FieldCodec.ForUInt32(24);
        private static readonly uint PromotionScoreDefaultValue = 0u;
        /// <summary>
        /// An empty list means no associations, so the list needs no presence bit of its own.
        /// </summary>
        private readonly pbc::RepeatedField<uint> associations_ = [];

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<StoreData> Parser { get; } = new MessageParser<StoreData>(() => new StoreData());
        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => OwnershipReflection.Descriptor.MessageTypes[0];
        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public StoreData()
        {
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public StoreData(StoreData other) : this()
        {
            // Copying the presence bits keeps HasPromotionScore the same in the copy; strings are
            // immutable so their references can be shared, while the list and unknown fields are
            // cloned so later edits to one object do not reach the other.
            _hasBits0 = other._hasBits0;
            storeRef_ = other.storeRef_;
            configuration_ = other.configuration_;
            associations_ = other.associations_.Clone();
            promotionScore_ = other.promotionScore_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public StoreData Clone()
        {
            return new StoreData(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string StoreRef
        {
            // Null in the backing field means unset and reads fall back to the default, so the
            // getter never returns null and HasStoreRef is the only way to tell unset from
            // set-to-default.
            get => storeRef_ ?? StoreRefDefaultValue;
            // Null is rejected with an exception, so ClearStoreRef is the way to unset the field.
            set => storeRef_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasStoreRef => storeRef_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearStoreRef()
        {
            storeRef_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Configuration
        {
            get => configuration_ ?? ConfigurationDefaultValue;
            set => configuration_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasConfiguration => configuration_ != null;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearConfiguration()
        {
            configuration_ = null;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<uint> Associations => associations_;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint PromotionScore
        {
            // Returns the stored value only while bit 0 is set, so after ClearPromotionScore the
            // old promotionScore_ is hidden rather than zeroed.
            get { if ((_hasBits0 & 1) != 0) { return promotionScore_; } else { return PromotionScoreDefaultValue; } }
            set
            {
                // Setting marks presence even for 0, so an explicit 0 is written to the wire while
                // an unset score is not.
                _hasBits0 |= 1;
                promotionScore_ = value;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPromotionScore => (_hasBits0 & 1) != 0;

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPromotionScore()
        {
            // Drops only the presence bit; the old number stays in promotionScore_ but the getter
            // no longer returns it.
            _hasBits0 &= ~1;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as StoreData);
        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(StoreData other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // Compares through the getters, so an unset string and one set to the default value
            // count as equal here.
            if (StoreRef != other.StoreRef)
            {
                return false;
            }

            if (Configuration != other.Configuration)
            {
                return false;
            }

            // RepeatedField equality checks the count and then each element in order.
            if (!associations_.Equals(other.associations_))
            {
                return false;
            }

            if (PromotionScore != other.PromotionScore)
            {
                return false;
            }

            // The static object.Equals handles the case where one or both unknown-field sets are
            // still null.
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts from 1 and XORs in the hash of each set field, so unset fields leave the
            // result unchanged.
            int hash = 1;
            if (HasStoreRef)
            {
                hash ^= StoreRef.GetHashCode();
            }

            if (HasConfiguration)
            {
                hash ^= Configuration.GetHashCode();
            }

            hash ^= associations_.GetHashCode();
            if (HasPromotionScore)
            {
                hash ^= PromotionScore.GetHashCode();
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
            // Renders the message as JSON for diagnostics, which the DebuggerDisplay attribute on
            // the class shows in the debugger.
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
            if (HasStoreRef)
            {
                // Tag 10 is field 1 with wire type 2 (length-delimited), (1 << 3) | 2; tag 18
                // below is field 2 built the same way.
                output.WriteRawTag(10);
                output.WriteString(StoreRef);
            }

            if (HasConfiguration)
            {
                output.WriteRawTag(18);
                output.WriteString(Configuration);
            }

            // Writes nothing for an empty list, so no presence check is needed.
            associations_.WriteTo(ref output, _repeated_associations_codec);
            if (HasPromotionScore)
            {
                // Tag 32 is field 4 with varint wire type 0, (4 << 3) | 0.
                output.WriteRawTag(32);
                output.WriteUInt32(PromotionScore);
            }

            // Unknown fields go last, after all known fields in field-number order.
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
            if (HasStoreRef)
            {
                // Each tag here is below 128 and fits in one varint byte, hence the 1;
                // ComputeStringSize adds the length prefix and the UTF-8 bytes, so a StoreRef of
                // "abc" costs 1 + 1 + 3 = 5 bytes.
                size += 1 + CodedOutputStream.ComputeStringSize(StoreRef);
            }

            if (HasConfiguration)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(Configuration);
            }

            // Counts one tag byte plus the varint size of each element, e.g. [5, 7] gives 2 + 2 =
            // 4 bytes, matching the unpacked form that InternalWriteTo writes.
            size += associations_.CalculateSize(_repeated_associations_codec);
            if (HasPromotionScore)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(PromotionScore);
            }

            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }

            return size;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(StoreData other)
        {
            // A null source merges nothing and leaves this instance unchanged.
            if (other == null)
            {
                return;
            }

            // Only fields set on the source overwrite this instance; fields unset there keep their
            // current values here.
            if (other.HasStoreRef)
            {
                StoreRef = other.StoreRef;
            }

            if (other.HasConfiguration)
            {
                Configuration = other.Configuration;
            }

            // The list is appended to, not replaced, so merging the same source twice repeats its
            // entries.
            associations_.Add(other.associations_);
            if (other.HasPromotionScore)
            {
                PromotionScore = other.PromotionScore;
            }

            // Keeps unknown fields from both sides so that neither is lost on the next write.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Routes to InternalMergeFrom through the library's parse context; values already held
            // stay unless the input sets them.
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
                // Wire type 4 marks the end of an enclosing group, so parsing of this message
                // stops there and the caller continues with the rest.
                if ((tag & 7) == 4)
                {
                  // Abort on any end group tag.
                  return;
                }

                switch (tag) {
                default:
                  // Unrecognised tags are stored rather than dropped, so InternalWriteTo writes
                  // them back out.
                  _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                  break;
                case 10: {
                  // A repeated occurrence of field 1 overwrites the earlier value, so the last one
                  // read wins.
                  StoreRef = input.ReadString();
                  break;
                }
                case 18: {
                  Configuration = input.ReadString();
                  break;
                }
                // Accepts both encodings of field 3: tag 24 is one varint per element, and tag 26,
                // (3 << 3) | 2, is a packed length-delimited run; the codec reads either form and
                // appends to the list.
                case 24:
                case 26: {
                  associations_.AddEntriesFrom(ref input, _repeated_associations_codec);
                  break;
                }
                case 32: {
                  // Goes through the setter, so presence bit 0 is set even when the wire value is
                  // 0.
                  PromotionScore = input.ReadUInt32();
                  break;
                }
              }
            }
        }
      }
}
