/*
 * Defines two protocol buffer message classes: InitializeRsp, which carries a success flag, two
 * nested ownership messages, a ban duration, subscription fields, a deprecated claimed-games
 * message and a string; and DeprecatedGetProductFromCdKeyReq, which carries a key string and a
 * flag. Both follow the same cycle. Parsing goes through Parser or MergeFrom(CodedInputStream)
 * into InternalMergeFrom, which dispatches on wire tags and calls the property setters. Writing
 * goes through WriteTo into InternalWriteTo, and CalculateSize must give exactly the byte count
 * that InternalWriteTo emits. Scalar presence is tracked in _hasBits0, while string and message
 * presence is tracked by null. Tags that are not recognised are kept in _unknownFields, so
 * re-serializing a parsed message carries them along. The disabled warnings include the one for
 * using obsolete members, which this file does through ClaimedGames.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Ownership {

  /// <summary>
  /// Response message whose descriptor is entry 7 of the ownership file descriptor. Success,
  /// KeySpamBanSeconds, SubscriptionState and SubscriptionType use has-bits 1, 2, 4 and 8. The
  /// string and the three message fields count as present when they are non-null.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class InitializeRsp : pb::IMessage<InitializeRsp>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared by every parse of this type; its factory gives each parse a fresh empty instance for
    /// InternalMergeFrom to fill.
    /// </summary>
    private static readonly pb::MessageParser<InitializeRsp> _parser = new pb::MessageParser<InitializeRsp>(() => new InitializeRsp());
    /// <summary>
    /// Stays null until a tag not matched by InternalMergeFrom is read. It is then written back
    /// after the known fields and included in Equals, GetHashCode and CalculateSize.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the four scalar fields. A field's getter returns its stored value only
    /// while its bit is set.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<InitializeRsp> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // The index must match this message's position in the reflection descriptor. If the two
      // disagree, reflection and JSON formatting would describe the wrong message.
      get { return global::Renvito.Ownership.OwnershipReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InitializeRsp() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InitializeRsp(InitializeRsp other) : this() {
      // Copying the bits together with the raw fields keeps presence identical. A cleared scalar
      // keeps its stale value and stays unset in the copy.
      _hasBits0 = other._hasBits0;
      success_ = other.success_;
      // Nested messages are deep-cloned, so editing the copy's OwnedGames does not change the
      // original. A null stays null, which keeps the field absent.
      ownedGames_ = other.ownedGames_ != null ? other.ownedGames_.Clone() : null;
      ownedGamesContainer_ = other.ownedGamesContainer_ != null ? other.ownedGamesContainer_.Clone() : null;
      keySpamBanSeconds_ = other.keySpamBanSeconds_;
      subscriptionState_ = other.subscriptionState_;
      subscriptionType_ = other.subscriptionType_;
      claimedGames_ = other.claimedGames_ != null ? other.claimedGames_.Clone() : null;
      // The string is shared rather than cloned, which is harmless because strings are immutable.
      renvitoPcTicket_ = other.renvitoPcTicket_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InitializeRsp Clone() {
      return new InitializeRsp(this);
    }

    /// <summary>Field number for the "success" field.</summary>
    public const int SuccessFieldNumber = 1;
    /// <summary>
    /// Returned by the getter whenever bit 1 is clear.
    /// </summary>
    private readonly static bool SuccessDefaultValue = false;

    private bool success_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Success {
      // Set Success to true and then call ClearSuccess: success_ still holds true, but bit 1 is
      // clear, so this returns false and HasSuccess is false.
      get { if ((_hasBits0 & 1) != 0) { return success_; } else { return SuccessDefaultValue; } }
      set {
        _hasBits0 |= 1;
        success_ = value;
      }
    }
    /// <summary>Gets whether the "success" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSuccess {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "success" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSuccess() {
      // Only the presence bit is cleared. The stored value stays, but the getter, Equals, hashing
      // and writing all ignore it.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "owned_games" field.</summary>
    public const int OwnedGamesFieldNumber = 2;
    /// <summary>
    /// Has no has-bit: null means absent. Assigning null through the setter removes the field from
    /// output.
    /// </summary>
    private global::Renvito.Ownership.OwnedGames ownedGames_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Ownership.OwnedGames OwnedGames {
      get { return ownedGames_; }
      set {
        // Unlike the string setter, this accepts null. Null is how the field is unset.
        ownedGames_ = value;
      }
    }

    /// <summary>Field number for the "owned_games_container" field.</summary>
    public const int OwnedGamesContainerFieldNumber = 3;
    private global::Renvito.Ownership.OwnedGamesContainer ownedGamesContainer_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Ownership.OwnedGamesContainer OwnedGamesContainer {
      get { return ownedGamesContainer_; }
      set {
        ownedGamesContainer_ = value;
      }
    }

    /// <summary>Field number for the "key_spam_ban_seconds" field.</summary>
    public const int KeySpamBanSecondsFieldNumber = 4;
    private readonly static uint KeySpamBanSecondsDefaultValue = 0;

    private uint keySpamBanSeconds_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint KeySpamBanSeconds {
      // Uses bit 2. Unset reads as 0, the same as an explicitly set 0, so use HasKeySpamBanSeconds
      // to tell the two apart.
      get { if ((_hasBits0 & 2) != 0) { return keySpamBanSeconds_; } else { return KeySpamBanSecondsDefaultValue; } }
      set {
        _hasBits0 |= 2;
        keySpamBanSeconds_ = value;
      }
    }
    /// <summary>Gets whether the "key_spam_ban_seconds" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasKeySpamBanSeconds {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "key_spam_ban_seconds" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearKeySpamBanSeconds() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "subscription_state" field.</summary>
    public const int SubscriptionStateFieldNumber = 5;
    /// <summary>
    /// Value the SubscriptionState getter reports while bit 4 is clear.
    /// </summary>
    private readonly static global::Renvito.Ownership.SubscriptionState SubscriptionStateDefaultValue = global::Renvito.Ownership.SubscriptionState.NoState;

    private global::Renvito.Ownership.SubscriptionState subscriptionState_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Ownership.SubscriptionState SubscriptionState {
      // Uses bit 4. Because values arrive by casting an int, the field can hold a number with no
      // named member in the enum.
      get { if ((_hasBits0 & 4) != 0) { return subscriptionState_; } else { return SubscriptionStateDefaultValue; } }
      set {
        _hasBits0 |= 4;
        subscriptionState_ = value;
      }
    }
    /// <summary>Gets whether the "subscription_state" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSubscriptionState {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "subscription_state" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSubscriptionState() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "subscription_type" field.</summary>
    public const int SubscriptionTypeFieldNumber = 6;
    private readonly static uint SubscriptionTypeDefaultValue = 0;

    private uint subscriptionType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint SubscriptionType {
      // Uses bit 8 and otherwise behaves like KeySpamBanSeconds.
      get { if ((_hasBits0 & 8) != 0) { return subscriptionType_; } else { return SubscriptionTypeDefaultValue; } }
      set {
        _hasBits0 |= 8;
        subscriptionType_ = value;
      }
    }
    /// <summary>Gets whether the "subscription_type" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSubscriptionType {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "subscription_type" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSubscriptionType() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "claimed_games" field.</summary>
    public const int ClaimedGamesFieldNumber = 7;
    /// <summary>
    /// Same message type as ownedGames_ but a separate field, number 7, with its own storage and
    /// tag.
    /// </summary>
    private global::Renvito.Ownership.OwnedGames claimedGames_;
    /// <summary>
    /// Although marked obsolete, the field is still copied, compared, hashed, merged, read and
    /// written like the other message fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.ObsoleteAttribute]
    public global::Renvito.Ownership.OwnedGames ClaimedGames {
      get { return claimedGames_; }
      set {
        claimedGames_ = value;
      }
    }

    /// <summary>Field number for the "renvito_pc_ticket" field.</summary>
    public const int RenvitoPcTicketFieldNumber = 8;
    /// <summary>
    /// The getter substitutes this while renvitoPcTicket_ is null, so reading an empty string does
    /// not prove the field was set.
    /// </summary>
    private readonly static string RenvitoPcTicketDefaultValue = "";

    private string renvitoPcTicket_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RenvitoPcTicket {
      // Presence is the null state of the backing field, not a has-bit.
      get { return renvitoPcTicket_ ?? RenvitoPcTicketDefaultValue; }
      set {
        // Null is rejected with an exception. Use ClearRenvitoPcTicket to unset the field.
        renvitoPcTicket_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "renvito_pc_ticket" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRenvitoPcTicket {
      // True even when the stored string is empty, as long as it was assigned.
      get { return renvitoPcTicket_ != null; }
    }
    /// <summary>Clears the value of the "renvito_pc_ticket" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRenvitoPcTicket() {
      // Nulling the field is the only way to unset it, since the setter refuses null.
      renvitoPcTicket_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The `as` cast yields null for any other type, so the typed Equals returns false.
      return Equals(other as InitializeRsp);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(InitializeRsp other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared through their getters, so presence itself is not compared. Success
      // explicitly set to false equals Success never set.
      if (Success != other.Success) return false;
      // object.Equals treats two nulls as equal and one null as unequal. Otherwise it defers to
      // the nested message's own Equals.
      if (!object.Equals(OwnedGames, other.OwnedGames)) return false;
      if (!object.Equals(OwnedGamesContainer, other.OwnedGamesContainer)) return false;
      if (KeySpamBanSeconds != other.KeySpamBanSeconds) return false;
      if (SubscriptionState != other.SubscriptionState) return false;
      if (SubscriptionType != other.SubscriptionType) return false;
      if (!object.Equals(ClaimedGames, other.ClaimedGames)) return false;
      if (RenvitoPcTicket != other.RenvitoPcTicket) return false;
      // Two messages that differ only in unrecognised data compare unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in each present field. The order of the XORs does not affect the
      // result.
      int hash = 1;
      if (HasSuccess) hash ^= Success.GetHashCode();
      if (ownedGames_ != null) hash ^= OwnedGames.GetHashCode();
      if (ownedGamesContainer_ != null) hash ^= OwnedGamesContainer.GetHashCode();
      if (HasKeySpamBanSeconds) hash ^= KeySpamBanSeconds.GetHashCode();
      if (HasSubscriptionState) hash ^= SubscriptionState.GetHashCode();
      if (HasSubscriptionType) hash ^= SubscriptionType.GetHashCode();
      if (claimedGames_ != null) hash ^= ClaimedGames.GetHashCode();
      if (HasRenvitoPcTicket) hash ^= RenvitoPcTicket.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON rendering of the message. It backs the DebuggerDisplay attribute on the
      // class.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the stream, which serializes it through InternalWriteTo.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in field-number order. Each tag is the field number shifted left 3,
      // OR'd with the wire type: 8 = 1<<3|0 (varint), 18 = 2<<3|2 (length-delimited), 32 = 4<<3|0,
      // 66 = 8<<3|2.
      if (HasSuccess) {
        output.WriteRawTag(8);
        output.WriteBool(Success);
      }
      // Message fields are tested on the backing field, so an unset field writes nothing.
      // WriteMessage emits a length prefix followed by the nested bytes.
      if (ownedGames_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(OwnedGames);
      }
      if (ownedGamesContainer_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(OwnedGamesContainer);
      }
      if (HasKeySpamBanSeconds) {
        output.WriteRawTag(32);
        output.WriteUInt32(KeySpamBanSeconds);
      }
      if (HasSubscriptionState) {
        output.WriteRawTag(40);
        // The enum goes out as its int value in varint form.
        output.WriteEnum((int) SubscriptionState);
      }
      if (HasSubscriptionType) {
        output.WriteRawTag(48);
        output.WriteUInt32(SubscriptionType);
      }
      if (claimedGames_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(ClaimedGames);
      }
      if (HasRenvitoPcTicket) {
        output.WriteRawTag(66);
        output.WriteString(RenvitoPcTicket);
      }
      if (_unknownFields != null) {
        // Unknown fields are always appended after all known fields, whatever position they had in
        // the input.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must equal what InternalWriteTo writes. Every tag here fits in one byte because all field
      // numbers are below 16, which is why each present field adds 1.
      int size = 0;
      if (HasSuccess) {
        // One tag byte plus one byte for the bool value.
        size += 1 + 1;
      }
      if (ownedGames_ != null) {
        // ComputeMessageSize counts the nested length prefix as well as the nested content.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OwnedGames);
      }
      if (ownedGamesContainer_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OwnedGamesContainer);
      }
      if (HasKeySpamBanSeconds) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(KeySpamBanSeconds);
      }
      if (HasSubscriptionState) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SubscriptionState);
      }
      if (HasSubscriptionType) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SubscriptionType);
      }
      if (claimedGames_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ClaimedGames);
      }
      if (HasRenvitoPcTicket) {
        // A three-character ASCII string counts 1 length byte plus 3 data bytes, so with the tag
        // the field adds 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RenvitoPcTicket);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(InitializeRsp other) {
      // Merging from null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Scalars overwrite only when set in other. A field unset in other never clears the same
      // field here.
      if (other.HasSuccess) {
        Success = other.Success;
      }
      if (other.ownedGames_ != null) {
        // Nested messages are merged field by field into an existing or newly created target
        // rather than replaced. Values this side already holds survive unless other sets them.
        if (ownedGames_ == null) {
          OwnedGames = new global::Renvito.Ownership.OwnedGames();
        }
        OwnedGames.MergeFrom(other.OwnedGames);
      }
      if (other.ownedGamesContainer_ != null) {
        if (ownedGamesContainer_ == null) {
          OwnedGamesContainer = new global::Renvito.Ownership.OwnedGamesContainer();
        }
        OwnedGamesContainer.MergeFrom(other.OwnedGamesContainer);
      }
      if (other.HasKeySpamBanSeconds) {
        KeySpamBanSeconds = other.KeySpamBanSeconds;
      }
      if (other.HasSubscriptionState) {
        SubscriptionState = other.SubscriptionState;
      }
      if (other.HasSubscriptionType) {
        SubscriptionType = other.SubscriptionType;
      }
      if (other.claimedGames_ != null) {
        if (claimedGames_ == null) {
          ClaimedGames = new global::Renvito.Ownership.OwnedGames();
        }
        ClaimedGames.MergeFrom(other.ClaimedGames);
      }
      if (other.HasRenvitoPcTicket) {
        // Strings are replaced outright when present in other.
        RenvitoPcTicket = other.RenvitoPcTicket;
      }
      // Unknown fields from other are added to this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses from a stream into this instance, merging with whatever it already holds.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input or at the current length limit, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
	// The low three bits of a tag hold the wire type, and 4 means end-group. Returning here hands
	// control back to the caller that is parsing the enclosing group.
	if ((tag & 7) == 4) {
	  // Abort on any end group tag.
	  return;
	}
	switch(tag) {
	  default:
            // The switch matches whole tags, so a known field number with an unexpected wire type
            // lands here. For example, field 1 sent length-delimited arrives as tag 10, not 8, and
            // is kept as unknown.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // If a scalar tag appears more than once, the last value read wins.
            Success = input.ReadBool();
            break;
          }
          case 18: {
            // A repeated occurrence of a message field merges into the instance created the first
            // time instead of replacing it.
            if (ownedGames_ == null) {
              OwnedGames = new global::Renvito.Ownership.OwnedGames();
            }
            input.ReadMessage(OwnedGames);
            break;
          }
          case 26: {
            if (ownedGamesContainer_ == null) {
              OwnedGamesContainer = new global::Renvito.Ownership.OwnedGamesContainer();
            }
            input.ReadMessage(OwnedGamesContainer);
            break;
          }
          case 32: {
            KeySpamBanSeconds = input.ReadUInt32();
            break;
          }
          case 40: {
            // Any int read is cast without checking whether the enum defines that value.
            SubscriptionState = (global::Renvito.Ownership.SubscriptionState) input.ReadEnum();
            break;
          }
          case 48: {
            SubscriptionType = input.ReadUInt32();
            break;
          }
          case 58: {
            if (claimedGames_ == null) {
              ClaimedGames = new global::Renvito.Ownership.OwnedGames();
            }
            input.ReadMessage(ClaimedGames);
            break;
          }
          case 66: {
            RenvitoPcTicket = input.ReadString();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Request message whose descriptor is entry 8 of the ownership file descriptor. CdKey counts as
  /// present when non-null, and DeprecatedTestConfig uses has-bit 1.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class DeprecatedGetProductFromCdKeyReq : pb::IMessage<DeprecatedGetProductFromCdKeyReq>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<DeprecatedGetProductFromCdKeyReq> _parser = new pb::MessageParser<DeprecatedGetProductFromCdKeyReq>(() => new DeprecatedGetProductFromCdKeyReq());
    private pb::UnknownFieldSet _unknownFields;
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DeprecatedGetProductFromCdKeyReq> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Renvito.Ownership.OwnershipReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeprecatedGetProductFromCdKeyReq() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeprecatedGetProductFromCdKeyReq(DeprecatedGetProductFromCdKeyReq other) : this() {
      // Both fields are copied as values. The string is shared, which immutability makes harmless,
      // and the has-bit travels with the flag.
      _hasBits0 = other._hasBits0;
      cdKey_ = other.cdKey_;
      deprecatedTestConfig_ = other.deprecatedTestConfig_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeprecatedGetProductFromCdKeyReq Clone() {
      return new DeprecatedGetProductFromCdKeyReq(this);
    }

    /// <summary>Field number for the "cd_key" field.</summary>
    public const int CdKeyFieldNumber = 1;
    /// <summary>
    /// Value CdKey reads as while the backing field is null.
    /// </summary>
    private readonly static string CdKeyDefaultValue = "";

    private string cdKey_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string CdKey {
      get { return cdKey_ ?? CdKeyDefaultValue; }
      set {
        // Rejects null the same way the RenvitoPcTicket setter does. ClearCdKey is the way to
        // unset it.
        cdKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "cd_key" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasCdKey {
      // Set even when assigned an empty string.
      get { return cdKey_ != null; }
    }
    /// <summary>Clears the value of the "cd_key" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearCdKey() {
      cdKey_ = null;
    }

    /// <summary>Field number for the "deprecated_test_config" field.</summary>
    public const int DeprecatedTestConfigFieldNumber = 2;
    private readonly static bool DeprecatedTestConfigDefaultValue = false;

    private bool deprecatedTestConfig_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool DeprecatedTestConfig {
      // Returns false while bit 1 is clear, whatever deprecatedTestConfig_ holds.
      get { if ((_hasBits0 & 1) != 0) { return deprecatedTestConfig_; } else { return DeprecatedTestConfigDefaultValue; } }
      set {
        _hasBits0 |= 1;
        deprecatedTestConfig_ = value;
      }
    }
    /// <summary>Gets whether the "deprecated_test_config" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDeprecatedTestConfig {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "deprecated_test_config" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDeprecatedTestConfig() {
      // Only the bit is cleared. The stale bool stays but is ignored everywhere.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DeprecatedGetProductFromCdKeyReq);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DeprecatedGetProductFromCdKeyReq other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String != compares contents ordinally. An unset key and an explicitly empty key both read
      // as empty and compare equal.
      if (CdKey != other.CdKey) return false;
      if (DeprecatedTestConfig != other.DeprecatedTestConfig) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only present fields contribute to the hash.
      if (HasCdKey) hash ^= CdKey.GetHashCode();
      if (HasDeprecatedTestConfig) hash ^= DeprecatedTestConfig.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is 1<<3|2 (length-delimited string) and tag 16 is 2<<3|0 (varint bool).
      if (HasCdKey) {
        output.WriteRawTag(10);
        output.WriteString(CdKey);
      }
      if (HasDeprecatedTestConfig) {
        output.WriteRawTag(16);
        output.WriteBool(DeprecatedTestConfig);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasCdKey) {
        // Counts the tag, the length prefix and the UTF-8 bytes of the key.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CdKey);
      }
      if (HasDeprecatedTestConfig) {
        // One tag byte plus one value byte.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DeprecatedGetProductFromCdKeyReq other) {
      if (other == null) {
        return;
      }
      // Fields are copied only when set in other, so merging an empty message changes nothing.
      if (other.HasCdKey) {
        CdKey = other.CdKey;
      }
      if (other.HasDeprecatedTestConfig) {
        DeprecatedTestConfig = other.DeprecatedTestConfig;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads tags until the end of input or the current limit, skipping into unknown fields
      // anything other than tags 10 and 16.
      while ((tag = input.ReadTag()) != 0) {
	if ((tag & 7) == 4) {
	  // Abort on any end group tag.
	  return;
	}
	switch(tag) {
	  default:
            // Includes field 1 or field 2 arriving with an unexpected wire type, since the case
            // labels match full tags.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated key tag overwrites the earlier value.
            CdKey = input.ReadString();
            break;
          }
          case 16: {
            DeprecatedTestConfig = input.ReadBool();
            break;
          }
        }
      }
    }
  }

}

#endregion Designer generated code
