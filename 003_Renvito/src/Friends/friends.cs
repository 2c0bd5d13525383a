/*
 * Defines two protocol buffer message classes, Relationship and Game, each able to copy, compare,
 * size, serialize and parse itself through the Google.Protobuf runtime. Scalar fields record
 * whether they are set in a private bit mask, while string and message fields count as set when
 * non-null. Writing goes from WriteTo through the runtime into InternalWriteTo, and CalculateSize
 * adds up the same fields so lengths match. Parsing goes from MergeFrom(CodedInputStream) into
 * InternalMergeFrom, which reads tags until the end of input and sends each tag to the matching
 * field setter. Tags that match no known field are kept in an unknown-field set, which is copied,
 * merged, compared and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Friends {

#region Messages

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class Relationship : pb::IMessage<Relationship>
    , pb::IBufferMessage
{
    /// <summary>
    /// One shared parser per type; its factory gives each parse a fresh empty Relationship to fill.
    /// </summary>
    private static readonly pb::MessageParser<Relationship> _parser = new pb::MessageParser<Relationship>(() => new Relationship());
    /// <summary>
    /// Holds fields read from the wire that match no known tag, so they survive a parse and
    /// re-serialize; it stays null until the first one arrives.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the scalar fields: 1 is blacklisted, 2 is relation, 4 is
    /// deprecated_change_id.
    /// </summary>
    private int _hasBits0;

    public static pb::MessageParser<Relationship> Parser { get { return _parser; } }
    /// <summary>
    /// Index 7 is this message's position in the FriendsReflection descriptor's message list, and
    /// Game uses 8, so the two must stay in step with that list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return global::Renvito.Friends.FriendsReflection.Descriptor.MessageTypes[7]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

    public Relationship() {
    }

    /// <summary>
    /// Copying _hasBits0 carries over presence as well as values, so a field unset in the source is
    /// still unset in the copy.
    /// </summary>
    public Relationship(Relationship other) : this() {
        _hasBits0 = other._hasBits0;
        blacklisted_ = other.blacklisted_;
        // Friend is cloned deeply, so changing the copy's friend does not touch the source;
        // strings are immutable and can be shared.
        friend_ = other.friend_ != null ? other.friend_.Clone() : null;
        relation_ = other.relation_;
        deprecatedChangeId_ = other.deprecatedChangeId_;
        changeDate_ = other.changeDate_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public Relationship Clone() {
        return new Relationship(this);
    }

    #region Nested types
    /// <summary>Types of nested types declared in this message.</summary>
    public static partial class Types {
        /// <summary>
        /// The numeric values are what goes on the wire through WriteEnum and ReadEnum, so existing
        /// numbers must not be reassigned.
        /// </summary>
        public enum Relation {
            [pbr::OriginalName("NoRelationship")] NoRelationship = 0,
            [pbr::OriginalName("PendingSentInvite")] PendingSentInvite = 1,
            [pbr::OriginalName("PendingReceivedInvite")] PendingReceivedInvite = 2,
            [pbr::OriginalName("Friends")] Friends = 3,
        }

    }
    #endregion

    /// <summary>Field number for the "blacklisted" field.</summary>
    public const int BlacklistedFieldNumber = 1;
    private static readonly bool BlacklistedDefaultValue = false;

    private bool blacklisted_;
    /// <summary>
    ///target user's blacklist state (true means i blacklisted him)
    /// </summary>
    public bool Blacklisted {
        // Gives the default false when bit 1 is clear, whatever is left in blacklisted_.
        get { if ((_hasBits0 & 1) != 0) { return blacklisted_; } else { return BlacklistedDefaultValue; } }
        set {
            _hasBits0 |= 1;
            blacklisted_ = value;
        }
    }
    /// <summary>Gets whether the "blacklisted" field is set</summary>
    public bool HasBlacklisted {
        get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "blacklisted" field</summary>
    public void ClearBlacklisted() {
        // Only the bit is cleared and the backing field keeps its old value; for example, a mask
        // of 3 becomes 3 & ~1 = 2, so Blacklisted then reads false while Relation stays set.
        _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "friend" field.</summary>
    public const int FriendFieldNumber = 2;
    /// <summary>
    /// Message field with no presence bit; null means absent, and Equals, the hash, sizing and
    /// writing all skip it then.
    /// </summary>
    private global::Renvito.Friends.Friend friend_;
    /// <summary>
    ///the target Friend
    /// </summary>
    public global::Renvito.Friends.Friend Friend {
        get { return friend_; }
        set {
            friend_ = value;
        }
    }

    /// <summary>Field number for the "relation" field.</summary>
    public const int RelationFieldNumber = 3;
    private static readonly global::Renvito.Friends.Relationship.Types.Relation RelationDefaultValue = global::Renvito.Friends.Relationship.Types.Relation.NoRelationship;

    private global::Renvito.Friends.Relationship.Types.Relation relation_;
    /// <summary>
    ///our relation with the target user
    /// </summary>
    public global::Renvito.Friends.Relationship.Types.Relation Relation {
        // Reads as NoRelationship (0) when bit 2 is clear.
        get { if ((_hasBits0 & 2) != 0) { return relation_; } else { return RelationDefaultValue; } }
        set {
            _hasBits0 |= 2;
            relation_ = value;
        }
    }
    /// <summary>Gets whether the "relation" field is set</summary>
    public bool HasRelation {
        get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "relation" field</summary>
    public void ClearRelation() {
        _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "deprecated_change_id" field.</summary>
    public const int DeprecatedChangeIdFieldNumber = 4;
    private static readonly ulong DeprecatedChangeIdDefaultValue = 0UL;

    private ulong deprecatedChangeId_;
    /// <summary>
    ///last fetched list change - DEPRECATED
    /// </summary>
    public ulong DeprecatedChangeId {
        // Reads as 0 when bit 4 is clear, so an unset value and an explicit 0 look the same here;
        // HasDeprecatedChangeId tells them apart.
        get { if ((_hasBits0 & 4) != 0) { return deprecatedChangeId_; } else { return DeprecatedChangeIdDefaultValue; } }
        set {
            _hasBits0 |= 4;
            deprecatedChangeId_ = value;
        }
    }
    /// <summary>Gets whether the "deprecated_change_id" field is set</summary>
    public bool HasDeprecatedChangeId {
        get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "deprecated_change_id" field</summary>
    public void ClearDeprecatedChangeId() {
        _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "change_date" field.</summary>
    public const int ChangeDateFieldNumber = 5;
    private static readonly string ChangeDateDefaultValue = "";

    private string changeDate_;
    /// <summary>
    ///last fetched change day in M/d/yyyy format
    /// </summary>
    public string ChangeDate {
        // Presence is shown by a null backing field, not a bit, so the getter maps null to the
        // empty default.
        get { return changeDate_ ?? ChangeDateDefaultValue; }
        set {
            // Null is rejected here; ClearChangeDate is the only way to make the field absent
            // again.
            changeDate_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    /// <summary>Gets whether the "change_date" field is set</summary>
    public bool HasChangeDate {
        get { return changeDate_ != null; }
    }
    /// <summary>Clears the value of the "change_date" field</summary>
    public void ClearChangeDate() {
        changeDate_ = null;
    }

    public override bool Equals(object other) {
        return Equals(other as Relationship);
    }

    /// <summary>
    /// Compares values through the getters, so a field that is unset and one set to its default
    /// count as equal; unknown fields must also match.
    /// </summary>
    public bool Equals(Relationship other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (Blacklisted != other.Blacklisted) return false;
        if (!object.Equals(Friend, other.Friend)) return false;
        if (Relation != other.Relation) return false;
        if (DeprecatedChangeId != other.DeprecatedChangeId) return false;
        if (ChangeDate != other.ChangeDate) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts from 1 and XORs in the hash of each present field, so the order of fields does not
    /// change the result.
    /// </summary>
    public override int GetHashCode() {
        int hash = 1;
        if (HasBlacklisted) hash ^= Blacklisted.GetHashCode();
        if (friend_ != null) hash ^= Friend.GetHashCode();
        if (HasRelation) hash ^= Relation.GetHashCode();
        if (HasDeprecatedChangeId) hash ^= DeprecatedChangeId.GetHashCode();
        if (HasChangeDate) hash ^= ChangeDate.GetHashCode();
        if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    public override string ToString() {
        return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Hands this message to the output stream, which calls back into InternalWriteTo below.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) {
        output.WriteRawMessage(this);
    }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
    {
        // Each tag is (field number << 3) | wire type: 8 is field 1 as a varint, 18 field 2
        // length-delimited, 24 field 3 varint, 32 field 4 varint, 42 field 5 length-delimited.
        if (HasBlacklisted) {
            output.WriteRawTag(8);
            output.WriteBool(Blacklisted);
        }
        if (friend_ != null) {
            // WriteMessage writes the nested message's length before its bytes, which is why
            // CalculateSize uses ComputeMessageSize for the same field.
            output.WriteRawTag(18);
            output.WriteMessage(Friend);
        }
        if (HasRelation) {
            output.WriteRawTag(24);
            output.WriteEnum((int) Relation);
        }
        if (HasDeprecatedChangeId) {
            output.WriteRawTag(32);
            output.WriteUInt64(DeprecatedChangeId);
        }
        if (HasChangeDate) {
            output.WriteRawTag(42);
            output.WriteString(ChangeDate);
        }
        // Unknown fields are written last, after the known fields in field-number order.
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Must count exactly the fields InternalWriteTo writes; each tag here fits in one byte because
    /// every field number is 15 or less.
    /// </summary>
    public int CalculateSize() {
        int size = 0;
        if (HasBlacklisted) {
            // One tag byte plus one byte for the bool's varint.
            size += 1 + 1;
        }
        if (friend_ != null) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Friend);
        }
        if (HasRelation) {
            size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Relation);
        }
        if (HasDeprecatedChangeId) {
            size += 1 + pb::CodedOutputStream.ComputeUInt64Size(DeprecatedChangeId);
        }
        if (HasChangeDate) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ChangeDate);
        }
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Fields present in other overwrite ours, fields absent in other leave ours unchanged, and
    /// null input is a no-op.
    /// </summary>
    public void MergeFrom(Relationship other) {
        if (other == null) {
            return;
        }
        if (other.HasBlacklisted) {
            Blacklisted = other.Blacklisted;
        }
        // The nested Friend is merged field by field rather than replaced, creating an empty one
        // first if we have none.
        if (other.friend_ != null) {
            if (friend_ == null) {
                Friend = new global::Renvito.Friends.Friend();
            }
            Friend.MergeFrom(other.Friend);
        }
        if (other.HasRelation) {
            Relation = other.Relation;
        }
        if (other.HasDeprecatedChangeId) {
            DeprecatedChangeId = other.DeprecatedChangeId;
        }
        if (other.HasChangeDate) {
            ChangeDate = other.ChangeDate;
        }
        // Our unknown fields are combined with other's, not replaced by them.
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
        input.ReadRawMessage(this);
    }
    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input; each known tag runs the setter, so
    /// presence bits are set as values arrive.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // The low three bits of a tag are the wire type, and 4 marks the end of a group.
            if ((tag & 7) == 4)
            {
              // Abort on any end group tag.
              return;
            }
            // A field that repeats on the wire keeps the last scalar value read, and unmatched
            // tags, including known fields sent with another wire type, go to the unknown-field
            // set.
            switch(tag) {
                default:
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8: {
                    Blacklisted = input.ReadBool();
                    break;
                }
                // A Friend already present is read into, not replaced, so repeated occurrences of
                // field 2 merge together.
                case 18: {
                    if (friend_ == null) {
                        Friend = new global::Renvito.Friends.Friend();
                    }
                    input.ReadMessage(Friend);
                    break;
                }
                case 24: {
                    // The number is cast without checking, so a value outside the four named
                    // members is still stored and read back as that number.
                    Relation = (global::Renvito.Friends.Relationship.Types.Relation) input.ReadEnum();
                    break;
                }
                case 32: {
                    DeprecatedChangeId = input.ReadUInt64();
                    break;
                }
                case 42: {
                    ChangeDate = input.ReadString();
                    break;
                }
            }
        }
    }
}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class Game : pb::IMessage<Game>
    , pb::IBufferMessage
{
    /// <summary>
    /// Shared parser whose factory gives each parse a new empty Game.
    /// </summary>
    private static readonly pb::MessageParser<Game> _parser = new pb::MessageParser<Game>(() => new Game());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 1 alone tracks renvito_id; the other two fields use null for absence.
    /// </summary>
    private int _hasBits0;

    public static pb::MessageParser<Game> Parser { get { return _parser; } }
    /// <summary>
    /// Index 8 is this type's place in the FriendsReflection message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return global::Renvito.Friends.FriendsReflection.Descriptor.MessageTypes[8]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

    public Game() {
    }

    /// <summary>
    /// Presence bits and the scalar are copied, the nested GameSession is cloned deeply, and the
    /// product name string is shared because strings are immutable.
    /// </summary>
    public Game(Game other) : this() {
        _hasBits0 = other._hasBits0;
        renvitoId_ = other.renvitoId_;
        productName_ = other.productName_;
        gameSession_ = other.gameSession_ != null ? other.gameSession_.Clone() : null;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public Game Clone() {
        return new Game(this);
    }

    /// <summary>Field number for the "renvito_id" field.</summary>
    public const int RenvitoIdFieldNumber = 1;
    private static readonly uint RenvitoIdDefaultValue = 0;

    private uint renvitoId_;
    public uint RenvitoId {
        // Returns 0 when bit 1 is clear; HasRenvitoId separates unset from an explicit 0.
        get { if ((_hasBits0 & 1) != 0) { return renvitoId_; } else { return RenvitoIdDefaultValue; } }
        set {
            _hasBits0 |= 1;
            renvitoId_ = value;
        }
    }
    /// <summary>Gets whether the "renvito_id" field is set</summary>
    public bool HasRenvitoId {
        get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "renvito_id" field</summary>
    public void ClearRenvitoId() {
        _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "product_name" field.</summary>
    public const int ProductNameFieldNumber = 3;
    private static readonly string ProductNameDefaultValue = "";

    private string productName_;
    public string ProductName {
        get { return productName_ ?? ProductNameDefaultValue; }
        set {
            // Null is rejected; ClearProductName sets the absent state.
            productName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    /// <summary>Gets whether the "product_name" field is set</summary>
    public bool HasProductName {
        get { return productName_ != null; }
    }
    /// <summary>Clears the value of the "product_name" field</summary>
    public void ClearProductName() {
        productName_ = null;
    }

    /// <summary>Field number for the "game_session" field.</summary>
    public const int GameSessionFieldNumber = 2;
    /// <summary>
    /// Null means absent; the field number 2 places it before product_name when the message is
    /// written.
    /// </summary>
    private global::Renvito.Friends.GameSession gameSession_;
    public global::Renvito.Friends.GameSession GameSession {
        get { return gameSession_; }
        set {
            gameSession_ = value;
        }
    }

    public override bool Equals(object other) {
        return Equals(other as Game);
    }

    /// <summary>
    /// Compares values through the getters, so an unset id and an explicit 0 are equal; unknown
    /// fields must match too.
    /// </summary>
    public bool Equals(Game other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (RenvitoId != other.RenvitoId) return false;
        if (ProductName != other.ProductName) return false;
        if (!object.Equals(GameSession, other.GameSession)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XOR of the hashes of present fields, seeded with 1.
    /// </summary>
    public override int GetHashCode() {
        int hash = 1;
        if (HasRenvitoId) hash ^= RenvitoId.GetHashCode();
        if (HasProductName) hash ^= ProductName.GetHashCode();
        if (gameSession_ != null) hash ^= GameSession.GetHashCode();
        if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    public override string ToString() {
        return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
        output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes in field-number order, renvito_id (tag 8), game_session (tag 18), product_name (tag
    /// 26 = 3 &lt;&lt; 3 | 2), though the properties are declared in another order.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
    {
        if (HasRenvitoId) {
            output.WriteRawTag(8);
            output.WriteUInt32(RenvitoId);
        }
        if (gameSession_ != null) {
            output.WriteRawTag(18);
            output.WriteMessage(GameSession);
        }
        if (HasProductName) {
            output.WriteRawTag(26);
            output.WriteString(ProductName);
        }
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// The order here differs from InternalWriteTo, which does not matter for a sum, but the same
    /// three fields must be counted.
    /// </summary>
    public int CalculateSize() {
        int size = 0;
        if (HasRenvitoId) {
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(RenvitoId);
        }
        if (HasProductName) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProductName);
        }
        if (gameSession_ != null) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(GameSession);
        }
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Scalars and strings set in other overwrite ours, GameSession is merged in depth, and a null
    /// other changes nothing.
    /// </summary>
    public void MergeFrom(Game other) {
        if (other == null) {
            return;
        }
        if (other.HasRenvitoId) {
            RenvitoId = other.RenvitoId;
        }
        if (other.HasProductName) {
            ProductName = other.ProductName;
        }
        if (other.gameSession_ != null) {
            if (gameSession_ == null) {
                GameSession = new global::Renvito.Friends.GameSession();
            }
            GameSession.MergeFrom(other.GameSession);
        }
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
        input.ReadRawMessage(this);
    }
    /// <summary>
    /// Same tag loop as in Relationship; tags other than 8, 18 and 26 are kept as unknown fields.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
                default:
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8: {
                    RenvitoId = input.ReadUInt32();
                    break;
                }
                // A GameSession already held is read into, so repeated field 2 data merges rather
                // than replaces.
                case 18: {
                    if (gameSession_ == null) {
                        GameSession = new global::Renvito.Friends.GameSession();
                    }
                    input.ReadMessage(GameSession);
                    break;
                }
                // Tag 26 is field 3 as a length-delimited string.
                case 26: {
                    ProductName = input.ReadString();
                    break;
                }
            }
        }
    }
}
#endregion

}
#endregion Designer generated code
