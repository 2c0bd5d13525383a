/*
 * Protocol Buffers message holding one hotkey binding: an int type, an unsigned key code and three
 * flags for Alt, Shift and Control. Each scalar tracks whether it was assigned through a bit in
 * _hasBits0. Getters return the default when that bit is clear, and hashing, sizing, writing and
 * merging skip unassigned fields. Parser and MergeFrom(CodedInputStream) are routed by the library
 * into InternalMergeFrom, and WriteTo into InternalWriteTo. CalculateSize has to agree with the
 * bytes InternalWriteTo emits. Tags the parser does not recognize are kept in _unknownFields and
 * written back after the known fields.
 */
using Google.Protobuf;
using System.Diagnostics;

namespace Renvito.GameStarter
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class Hotkey : IMessage<Hotkey>, IBufferMessage
    {
        /// <summary>
        /// Fields read from the wire whose tags this message does not handle. It stays null until
        /// the first such field arrives, and it is kept so that writing the message again does not
        /// drop them.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence mask: bit 1 is hotkeyType, 2 is keyCode, 4 is altState, 8 is shiftState and 16
        /// is controlState. A set bit means the field was assigned, even if the value equals the
        /// default.
        /// </summary>
        private int _hasBits0;

        /// <summary>Field number for the "hotkeyType" field.</summary>
        public const int HotkeyTypeFieldNumber = 1;
        private int hotkeyType_;
        
        /// <summary>Field number for the "keyCode" field.</summary>
        public const int KeyCodeFieldNumber = 2;
        private uint keyCode_;
        
        /// <summary>Field number for the "altState" field.</summary>
        public const int AltStateFieldNumber = 3;
        private bool altState_;
        
        /// <summary>Field number for the "shiftState" field.</summary>
        public const int ShiftStateFieldNumber = 4;
        private bool shiftState_;
        
        /// <summary>Field number for the "controlState" field.</summary>
        public const int ControlStateFieldNumber = 5;
        private bool controlState_;

         [DebuggerNonUserCode]
         public static MessageParser<Hotkey> Parser => _parser;

         [DebuggerNonUserCode]
         public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => GameStarterReflection.Descriptor.MessageTypes[9];

         [DebuggerNonUserCode]
         Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

         [DebuggerNonUserCode]
         public Hotkey() {
         }

         [DebuggerNonUserCode]
         public Hotkey(Hotkey other) : this() {
           // Copying the mask along with the backing fields keeps unset fields unset in the copy,
           // so the HasX properties and serialization behave the same on both.
           _hasBits0 = other._hasBits0;
           hotkeyType_ = other.hotkeyType_;
           keyCode_ = other.keyCode_;
           altState_ = other.altState_;
           shiftState_ = other.shiftState_;
           controlState_ = other.controlState_;
           _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
         }

         [DebuggerNonUserCode]
         public Hotkey Clone() => new Hotkey(this);

         [DebuggerNonUserCode]
         public int HotkeyType {
           // When bit 1 is clear this returns 0 even if hotkeyType_ still holds an older value,
           // because ClearHotkeyType resets only the bit.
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
           // Only the presence bit drops. The old backing value is hidden by the getter and is
           // overwritten by the next assignment.
           _hasBits0 &= ~1;
         }
         
         [DebuggerNonUserCode]
         public uint KeyCode {
           get { return (_hasBits0 & 2) != 0 ? keyCode_ : KeyCodeDefaultValue; }
           set {
             _hasBits0 |= 2;
             keyCode_ = value;
           }
         }
         
         /// <summary>Gets whether the "keyCode" field is set</summary>
         [DebuggerNonUserCode]
         public bool HasKeyCode => (_hasBits0 & 2) != 0;
         
         /// <summary>Clears the value of the "keyCode" field</summary>
         [DebuggerNonUserCode]
         public void ClearKeyCode() {
           _hasBits0 &= ~2;
         }
         
         [DebuggerNonUserCode]
         public bool AltState {
           get { return (_hasBits0 & 4) != 0 ? altState_ : AltStateDefaultValue; }
           set {
             _hasBits0 |= 4;
             altState_ = value;
           }
         }
         
         /// <summary>Gets whether the "altState" field is set</summary>
         [DebuggerNonUserCode]
         public bool HasAltState => (_hasBits0 & 4) != 0;
         
         /// <summary>Clears the value of the "altState" field</summary>
         [DebuggerNonUserCode]
         public void ClearAltState() {
           _hasBits0 &= ~4;
         }
         
         [DebuggerNonUserCode]
         public bool ShiftState {
           get { return (_hasBits0 & 8) != 0 ? shiftState_ : ShiftStateDefaultValue; }
           set {
             _hasBits0 |= 8;
             shiftState_ = value;
           }
         }
         
         /// <summary>Gets whether the "shiftState" field is set</summary>
         [DebuggerNonUserCode]
         public bool HasShiftState => (_hasBits0 & 8) != 0;
         
         /// <summary>Clears the value of the "shiftState" field</summary>
         [DebuggerNonUserCode]
         public void ClearShiftState() {
           _hasBits0 &= ~8;
         }
         
         [DebuggerNonUserCode]
         public bool ControlState {
           get { return (_hasBits0 & 16) != 0 ? controlState_ : ControlStateDefaultValue; }
           set {
             _hasBits0 |= 16;
             controlState_ = value;
           }
         }
         
         /// <summary>Gets whether the "controlState" field is set</summary>
         [DebuggerNonUserCode]
         public bool HasControlState => (_hasBits0 & 16) != 0;
         
         /// <summary>Clears the value of the "controlState" field</summary>
         [DebuggerNonUserCode]
         public void ClearControlState() {
           _hasBits0 &= ~16;
         }
         
         [DebuggerNonUserCode]
         public override bool Equals(object other) => Equals(other as Hotkey);
         
         [DebuggerNonUserCode]
         public bool Equals(Hotkey other) {
           if (ReferenceEquals(other, null)) {
             return false;
           }
           if (ReferenceEquals(other, this)) {
             return true;
           }
            // Comparing through the getters makes an unset field equal to one explicitly set to
            // its default. For example, HotkeyType unset and HotkeyType = 0 compare equal.
            if (HotkeyType != other.HotkeyType) return false;
            if (KeyCode != other.KeyCode) return false;
            if (AltState != other.AltState) return false;
            if (ShiftState != other.ShiftState) return false;
            if (ControlState != other.ControlState) return false;
           return Equals(_unknownFields, other._unknownFields);
         }
         
         [DebuggerNonUserCode]
         public override int GetHashCode() {
           int hash = 1;
            // Only present fields contribute. Since 0, 0u and false all hash to 0, an explicit
            // default leaves the hash unchanged, which keeps it consistent with Equals.
            if (HasHotkeyType) hash ^= HotkeyType.GetHashCode();
            if (HasKeyCode) hash ^= KeyCode.GetHashCode();
            if (HasAltState) hash ^= AltState.GetHashCode();
            if (HasShiftState) hash ^= ShiftState.GetHashCode();
            if (HasControlState) hash ^= ControlState.GetHashCode();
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
             // Tag 8 is (1 << 3) | 0, meaning field 1 with wire type 0 (varint). Tags 16, 24, 32
             // and 40 below are fields 2 to 5 in the same way.
             output.WriteRawTag(8);
             output.WriteInt32(HotkeyType);
           }
           if (HasKeyCode) {
             output.WriteRawTag(16);
             output.WriteUInt32(KeyCode);
           }
           if (HasAltState) {
             output.WriteRawTag(24);
             output.WriteBool(AltState);
           }
           if (HasShiftState) {
             output.WriteRawTag(32);
             output.WriteBool(ShiftState);
           }
           if (HasControlState) {
             output.WriteRawTag(40);
             output.WriteBool(ControlState);
           }
           if (_unknownFields != null) {
             // Unknown fields are written after all known fields.
             _unknownFields.WriteTo(ref output);
           }
         }
         
         [DebuggerNonUserCode]
         public int CalculateSize() {
           int size = 0;
            if (HasHotkeyType) {
              // One tag byte plus the varint length of the value. HotkeyType 3 costs 1 + 1 = 2
              // bytes, while a negative value is sign-extended to 10 bytes, giving 11.
              size += 1 + CodedOutputStream.ComputeInt32Size(HotkeyType);
            }
            if (HasKeyCode) {
              // KeyCode 300 needs a two-byte varint, so it costs 1 + 2 = 3 bytes.
              size += 1 + CodedOutputStream.ComputeUInt32Size(KeyCode);
            }
            if (HasAltState) {
              // Each bool costs one tag byte and one value byte.
              size += 1 + 1;
            }
            if (HasShiftState) {
              size += 1 + 1;
            }
            if (HasControlState) {
              size += 1 + 1;
            }
           if (_unknownFields != null) {
             size += _unknownFields.CalculateSize();
           }
           // The result has to equal what InternalWriteTo emits, because the library sizes output
           // and the length prefix of an enclosing message from it.
           return size;
         }
         
         [DebuggerNonUserCode]
         public void MergeFrom(Hotkey other) {
           if (other == null) {
             return;
           }
            // Only fields present in other overwrite this message. Absent ones leave the current
            // values, so merging an empty Hotkey changes nothing.
            if (other.HasHotkeyType) {
              HotkeyType = other.HotkeyType;
            }
            if (other.HasKeyCode) {
              KeyCode = other.KeyCode;
            }
            if (other.HasAltState) {
              AltState = other.AltState;
            }
            if (other.HasShiftState) {
              ShiftState = other.ShiftState;
            }
            if (other.HasControlState) {
              ControlState = other.ControlState;
            }
           // Unknown fields from other are combined with this message's set rather than replacing
           // it.
           _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
         }
         
         [DebuggerNonUserCode]
         public void MergeFrom(CodedInputStream input) {
           // The library reads the stream and calls InternalMergeFrom below. Current values
           // survive unless the input carries the same field.
           input.ReadRawMessage(this);
         }
         
         [DebuggerNonUserCode]
         void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
           uint tag;
           // ReadTag returns 0 at the end of the input, which ends the loop.
           while ((tag = input.ReadTag()) != 0) {
             // The low three bits are the wire type. Type 4 marks the end of an enclosing group,
             // so parsing stops and control returns to the caller.
             if ((tag & 7) == 4) {
               // Abort on any end group tag.
               return;
             }
             switch(tag) {
               default:
                 // Any tag not matched below is stored as an unknown field instead of failing.
                 // This includes a known field number arriving with another wire type, such as 9
                 // for field 1.
                 _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                 break;
               case 8: {
                 // Assigning through the property sets the presence bit, so a decoded 0 still
                 // counts as present and will be written back out.
                 HotkeyType = input.ReadInt32();
                 break;
               }
               case 16: {
                 KeyCode = input.ReadUInt32();
                 break;
               }
               case 24: {
                 AltState = input.ReadBool();
                 break;
               }
               case 32: {
                 ShiftState = input.ReadBool();
                 break;
               }
               case 40: {
                 ControlState = input.ReadBool();
                 break;
               }
             }
           }
         }

        /// <summary>
        /// Each parse starts from a new empty Hotkey built by this factory.
        /// </summary>
        private static readonly MessageParser<Hotkey> _parser = new MessageParser<Hotkey>(() => new Hotkey());
        /// <summary>
        /// These defaults are what the getters return when the matching presence bit is clear.
        /// </summary>
        private static readonly int HotkeyTypeDefaultValue = 0;
        private static readonly uint KeyCodeDefaultValue = 0;
        private static readonly bool AltStateDefaultValue = false;
        private static readonly bool ShiftStateDefaultValue = false;
        private static readonly bool ControlStateDefaultValue = false;
    }
}
