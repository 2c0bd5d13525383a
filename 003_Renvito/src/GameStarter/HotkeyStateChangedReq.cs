/*
 * Protocol Buffers message carrying an int hotkey type and a pressed flag. Whether each field was
 * assigned is kept in _hasBits0, so getters return defaults for unset fields, and only assigned
 * fields are hashed, sized, written and merged. The library routes Parser and
 * MergeFrom(CodedInputStream) into InternalMergeFrom, and WriteTo into InternalWriteTo.
 * CalculateSize has to match the bytes InternalWriteTo writes. Unrecognized tags are retained in
 * _unknownFields and written back after the known fields.
 */
using Google.Protobuf;
using System.Diagnostics;

namespace Renvito.GameStarter
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class HotkeyStateChangedReq : IMessage<HotkeyStateChangedReq>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Bit 1 marks hotkeyType as assigned and bit 2 marks isPressed.
        /// </summary>
        private int _hasBits0;

        /// <summary>Field number for the "hotkeyType" field.</summary>
        public const int HotkeyTypeFieldNumber = 1;
        private int hotkeyType_;
        
        /// <summary>Field number for the "isPressed" field.</summary>
        public const int IsPressedFieldNumber = 2;
        private bool isPressed_;

        [DebuggerNonUserCode]
        public static MessageParser<HotkeyStateChangedReq> Parser => _parser;

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => GameStarterReflection.Descriptor.MessageTypes[8];

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        public HotkeyStateChangedReq() {
        }

        [DebuggerNonUserCode]
        public HotkeyStateChangedReq(HotkeyStateChangedReq other) : this() {
          _hasBits0 = other._hasBits0;
          hotkeyType_ = other.hotkeyType_;
          isPressed_ = other.isPressed_;
          _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public HotkeyStateChangedReq Clone() => new HotkeyStateChangedReq(this);

        [DebuggerNonUserCode]
        public int HotkeyType {
          // When bit 1 is clear this returns 0, whatever hotkeyType_ holds.
          get { return (_hasBits0 & 1) != 0 ? hotkeyType_ : HotkeyTypeDefaultValue; }
          set {
            _hasBits0 |= 1;
            hotkeyType_ = value;
          }
        }

        /// <summary>Gets whether the "hotkeyType" field is set</summary>
        [DebuggerNonUserCode]
        public bool HasHotkeyType => (_hasBits0 & 1) != 0;

        /// <summary>Clears the value of the "hotkeyType" field</summary>
        [DebuggerNonUserCode]
        public void ClearHotkeyType() {
          _hasBits0 &= ~1;
        }

        [DebuggerNonUserCode]
        public bool IsPressed {
          // An unset IsPressed reads false, the same as an explicit false. Only HasIsPressed tells
          // the two apart.
          get { return (_hasBits0 & 2) != 0 ? isPressed_ : IsPressedDefaultValue; }
          set {
            _hasBits0 |= 2;
            isPressed_ = value;
          }
        }

        /// <summary>Gets whether the "isPressed" field is set</summary>
        [DebuggerNonUserCode]
        public bool HasIsPressed => (_hasBits0 & 2) != 0;

        /// <summary>Clears the value of the "isPressed" field</summary>
        [DebuggerNonUserCode]
        public void ClearIsPressed() {
          // Only the bit drops. isPressed_ keeps its old value, which stays hidden behind the
          // getter.
          _hasBits0 &= ~2;
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other) => Equals(other as HotkeyStateChangedReq);
        
        [DebuggerNonUserCode]
        public bool Equals(HotkeyStateChangedReq other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Getter comparison treats unset and explicit defaults alike, so HotkeyType unset equals
          // HotkeyType = 0.
          if (HotkeyType != other.HotkeyType) return false;
          if (IsPressed != other.IsPressed) return false;
          return Equals(_unknownFields, other._unknownFields);
        }
        
        [DebuggerNonUserCode]
        public override int GetHashCode() {
          int hash = 1;
          if (HasHotkeyType) hash ^= HotkeyType.GetHashCode();
          if (HasIsPressed) hash ^= IsPressed.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }
        
        [DebuggerNonUserCode]
        public override string ToString() {
          return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }
        
        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);
        
        [DebuggerNonUserCode]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
          if (HasHotkeyType) {
            // Tag 8 is field 1 as a varint. Tag 16 below is field 2 as a varint, where the bool is
            // the single byte 0 or 1.
            output.WriteRawTag(8);
            output.WriteInt32(HotkeyType);
          }
          if (HasIsPressed) {
            output.WriteRawTag(16);
            output.WriteBool(IsPressed);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }
        
        [DebuggerNonUserCode]
        public int CalculateSize() {
          int size = 0;
          if (HasHotkeyType) {
            // Example: HotkeyType 5 with IsPressed set gives (1 + 1) + (1 + 1) = 4 bytes.
            size += 1 + CodedOutputStream.ComputeInt32Size(HotkeyType);
          }
          if (HasIsPressed) {
            size += 1 + 1;
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }
        
        [DebuggerNonUserCode]
        public void MergeFrom(HotkeyStateChangedReq other) {
          if (other == null) {
            return;
          }
          // Only fields present in other overwrite. If IsPressed is absent in other, this
          // message's value is left as it is.
          if (other.HasHotkeyType) {
            HotkeyType = other.HotkeyType;
          }
          if (other.HasIsPressed) {
            IsPressed = other.IsPressed;
          }
          _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }
        
        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
          input.ReadRawMessage(this);
        }
        
        [DebuggerNonUserCode]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
          uint tag;
          while ((tag = input.ReadTag()) != 0) {
            // Wire type 4 ends an enclosing group. Returning here hands the rest of the input back
            // to the caller.
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
              default:
                // Unmatched tags, including field 1 or 2 sent with another wire type, are kept as
                // unknown fields instead of raising an error.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 8: {
                HotkeyType = input.ReadInt32();
                break;
              }
              case 16: {
                // Setting through the property marks the field present even when the decoded value
                // is false.
                IsPressed = input.ReadBool();
                break;
              }
            }
          }
        }

        private static readonly MessageParser<HotkeyStateChangedReq> _parser = new MessageParser<HotkeyStateChangedReq>(() => new HotkeyStateChangedReq());
        private static readonly int HotkeyTypeDefaultValue = 0;
        private static readonly bool IsPressedDefaultValue = false;
    }
}
