/*
 * Protocol Buffers message wrapping an ordered list of Hotkey messages in repeated field 1. Each
 * entry is written and read as a length-delimited Hotkey through _repeated_hotkeys_codec, so the
 * list order survives a round trip. There is no presence mask, and an empty list writes nothing.
 * Unrecognized tags are retained in _unknownFields and written after the list.
 */
using Google.Protobuf;
using System;
using System.Diagnostics;

namespace Renvito.GameStarter
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class Hotkeys : IMessage<Hotkeys>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;

        /// <summary>Field number for the "hotkeys" field.</summary>
        public const int Hotkeys_FieldNumber = 1;

        [DebuggerNonUserCode]
        public static MessageParser<Hotkeys> Parser => _parser;

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => GameStarterReflection.Descriptor.MessageTypes[10];

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

        /// <summary>
        /// The readonly list is only ever replaced in the copy constructor. Callers change it
        /// through Hotkeys_, which returns this same instance.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<Hotkey> hotkeys_ = new Google.Protobuf.Collections.RepeatedField<Hotkey>();

        [DebuggerNonUserCode]
        public Hotkeys() {
        }

        [DebuggerNonUserCode]
        public Hotkeys(Hotkeys other) : this() {
          // RepeatedField.Clone clones each Hotkey element as well, so edits to entries of the
          // copy do not reach the original.
          hotkeys_ = other.hotkeys_.Clone();
          _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public Hotkeys Clone() => new Hotkeys(this);

        [DebuggerNonUserCode]
        public Google.Protobuf.Collections.RepeatedField<Hotkey> Hotkeys_ {
          get { return hotkeys_; }
        }
         
        [DebuggerNonUserCode]
        public override bool Equals(object other) => Equals(other as Hotkeys);
        
        [DebuggerNonUserCode]
        public bool Equals(Hotkeys other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // The lists are equal only with the same count and pairwise-equal entries in the same
          // order.
          if(!hotkeys_.Equals(other.hotkeys_)) return false;
          return Equals(_unknownFields, other._unknownFields);
        }
        
        [DebuggerNonUserCode]
        public override int GetHashCode() {
          int hash = 1;
          hash ^= hotkeys_.GetHashCode();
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
          // Each Hotkey is written as tag 10, then a length prefix taken from its CalculateSize,
          // then its bytes.
          hotkeys_.WriteTo(ref output, _repeated_hotkeys_codec);
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }
        
        [DebuggerNonUserCode]
        public int CalculateSize() {
          int size = 0;
          // Example: one Hotkey of 2 bytes costs 1 tag byte + 1 length byte + 2 = 4 bytes.
          size += hotkeys_.CalculateSize(_repeated_hotkeys_codec);
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }
        
        [DebuggerNonUserCode]
        public void MergeFrom(Hotkeys other) {
          if (other == null) {
            return;
          }
          // Entries from other are appended after the existing ones, so merging concatenates the
          // lists instead of replacing them.
          hotkeys_.Add(other.hotkeys_);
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
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
              default:
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              // Tag 10 is field 1 with wire type 2. Each occurrence holds one length-delimited
              // Hotkey, which AddEntriesFrom parses and appends.
              case 10: {
                hotkeys_.AddEntriesFrom(ref input, _repeated_hotkeys_codec);
                break;
              }
            }
          }
        }

        private static readonly MessageParser<Hotkeys> _parser = new MessageParser<Hotkeys>(() => new Hotkeys());
        /// <summary>
        /// The codec's tag 10 is the tag WriteTo emits before each entry, and it has to match the
        /// case label in InternalMergeFrom.
        /// </summary>
        private static readonly FieldCodec<Hotkey> _repeated_hotkeys_codec = FieldCodec.ForMessage(10, Hotkey.Parser);
    }
}
