/*
 * Holds one record of eleven optional fields (nine unsigned integers, two bools and one string)
 * and converts it to and from the protocol buffer wire format. Each numeric and bool field records
 * whether it is present in one bit of _hasBits0, while ActivationIds is present when its backing
 * string is non-null. The getters, setters, Has and Clear members all read or change that
 * presence. Writing, sizing, merging and hashing consult it, so only present fields are emitted or
 * combined. Parsing enters through Parser or MergeFrom(CodedInputStream) and ends in
 * InternalMergeFrom; writing enters through WriteTo and ends in InternalWriteTo. Tags the reader
 * does not recognise are kept in _unknownFields and written back after the known fields.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Renvito.Statistics {
  /// <summary>
  /// The debugger shows each instance through ToString, which gives the JSON diagnostic form rather
  /// than the type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class GameEndObjectData : pb::IMessage<GameEndObjectData>, pb::IMessage,
      global::System.IEquatable<GameEndObjectData>, pb::IDeepCloneable<GameEndObjectData>, pb::IBufferMessage {
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in. Every method that touches it
    /// either checks for null or uses an UnknownFieldSet helper that accepts null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits: 1 GameLength, 2 NbScreenshots, 4 NbUnitsWon, 8 NbAchievmentsUnlocked, 16
    /// ProductId, 32 NbParties, 64 Brand, 128 OpenOverlayCount, 256 GeneratedFromCache, 512
    /// ShopVisible. ActivationIds has no bit, and a new field would take 1024.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameEndObjectData> Parser {
      get { return _parser; }
    }
    /// <summary>
    /// The factory gives every parse a fresh empty instance, so parsed messages start with all
    /// presence bits clear.
    /// </summary>
    private static readonly pb::MessageParser<GameEndObjectData> _parser = new pb::MessageParser<GameEndObjectData>(() => new GameEndObjectData());
    /// <summary>
    /// Each field number fixes its wire tag as number shifted left by three, ORed with the wire
    /// type. For example, field 1 as a varint gives 8, and field 6 as length-delimited (type 2)
    /// gives 50. Numbers 9 and 11 have no field here.
    /// </summary>
    public const int GameLengthFieldNumber = 1;
    private uint gameLength_;
    public const int NbScreenshotsFieldNumber = 2;
    private uint nbScreenshots_;
    public const int NbUnitsWonFieldNumber = 3;
    private uint nbUnitsWon_;
    public const int NbAchievmentsUnlockedFieldNumber = 4;
    private uint nbAchievmentsUnlocked_;
    public const int ProductIdFieldNumber = 5;
    private uint productId_;
    public const int ActivationIdsFieldNumber = 6;
    private string activationIds_;
    public const int NbPartiesFieldNumber = 7;
    private uint nbParties_;
    public const int BrandFieldNumber = 8;
    private uint brand_;
    public const int OpenOverlayCountFieldNumber = 10;
    private uint openOverlayCount_;
    public const int GeneratedFromCacheFieldNumber = 12;
    private bool generatedFromCache_;
    public const int ShopVisibleFieldNumber = 13;
    private bool shopVisible_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message by its position in the file descriptor's message list, so the index
      // must follow the order of message types in that descriptor.
      get { return StatisticsReflection.Descriptor.MessageTypes[5]; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameEndObjectData() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameEndObjectData(GameEndObjectData other) : this() {
      // Copying the bit mask along with the backing values keeps presence identical in the copy.
      // Strings are immutable, so sharing the activationIds_ reference is enough.
      _hasBits0 = other._hasBits0;
      gameLength_ = other.gameLength_;
      nbScreenshots_ = other.nbScreenshots_;
      nbUnitsWon_ = other.nbUnitsWon_;
      nbAchievmentsUnlocked_ = other.nbAchievmentsUnlocked_;
      productId_ = other.productId_;
      activationIds_ = other.activationIds_;
      nbParties_ = other.nbParties_;
      brand_ = other.brand_;
      openOverlayCount_ = other.openOverlayCount_;
      generatedFromCache_ = other.generatedFromCache_;
      shopVisible_ = other.shopVisible_;
      // The unknown field set is cloned rather than shared, so merging into the copy later cannot
      // change the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameEndObjectData Clone() {
      // Returns an independent copy through the copy constructor; see the notes there on what is
      // shared.
      return new GameEndObjectData(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint GameLength {
      // When bit 1 is clear this returns the default even if gameLength_ still holds an old value,
      // because ClearGameLength only drops the bit.
      get { if ((_hasBits0 & 1) != 0) { return gameLength_; } return GameLengthDefaultValue; }
      set {
        // Setting any value, including 0, marks the field present, so it is written and hashed
        // even though it equals the default.
        _hasBits0 |= 1;
        gameLength_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGameLength {
      get { return (_hasBits0 & 1) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGameLength() {
      // Only the presence bit is cleared. The stale value in gameLength_ is hidden by the getter
      // and skipped by writing and merging.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint NbScreenshots {
      // Follows the same presence pattern as GameLength, using bit 2. The other numeric and bool
      // properties below follow it too, each with its own bit.
      get { if ((_hasBits0 & 2) != 0) { return nbScreenshots_; } return NbScreenshotsDefaultValue; }
      set {
        _hasBits0 |= 2;
        nbScreenshots_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNbScreenshots {
      get { return (_hasBits0 & 2) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNbScreenshots() {
      _hasBits0 &= ~2;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint NbUnitsWon {
      get { if ((_hasBits0 & 4) != 0) { return nbUnitsWon_; } return NbUnitsWonDefaultValue; }
      set {
        _hasBits0 |= 4;
        nbUnitsWon_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNbUnitsWon {
      get { return (_hasBits0 & 4) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNbUnitsWon() {
      _hasBits0 &= ~4;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint NbAchievmentsUnlocked {
      get { if ((_hasBits0 & 8) != 0) { return nbAchievmentsUnlocked_; } return NbAchievmentsUnlockedDefaultValue; }
      set {
        _hasBits0 |= 8;
        nbAchievmentsUnlocked_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNbAchievmentsUnlocked {
      get { return (_hasBits0 & 8) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNbAchievmentsUnlocked() {
      _hasBits0 &= ~8;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProductId {
      get { if ((_hasBits0 & 16) != 0) { return productId_; } return ProductIdDefaultValue; }
      set {
        _hasBits0 |= 16;
        productId_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasProductId {
      get { return (_hasBits0 & 16) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearProductId() {
      _hasBits0 &= ~16;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ActivationIds {
      // With no value set the backing field is null, and the getter then returns the empty default
      // instead of null.
      get { return activationIds_ ?? ActivationIdsDefaultValue; }
      set {
        // CheckNotNull throws on null, so assigning null cannot clear the field.
        // ClearActivationIds is the only way back to absent.
        activationIds_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasActivationIds {
      // Presence here comes from the backing reference, not from a bit. An explicitly set empty
      // string therefore counts as present and is written.
      get { return activationIds_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearActivationIds() {
      activationIds_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint NbParties {
      get { if ((_hasBits0 & 32) != 0) { return nbParties_; } return NbPartiesDefaultValue; }
      set {
        _hasBits0 |= 32;
        nbParties_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNbParties {
      get { return (_hasBits0 & 32) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNbParties() {
      _hasBits0 &= ~32;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Brand {
      get { if ((_hasBits0 & 64) != 0) { return brand_; } return BrandDefaultValue; }
      set {
        _hasBits0 |= 64;
        brand_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasBrand {
      get { return (_hasBits0 & 64) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearBrand() {
      _hasBits0 &= ~64;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint OpenOverlayCount {
      get { if ((_hasBits0 & 128) != 0) { return openOverlayCount_; } return OpenOverlayCountDefaultValue; }
      set {
        _hasBits0 |= 128;
        openOverlayCount_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOpenOverlayCount {
      get { return (_hasBits0 & 128) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOpenOverlayCount() {
      _hasBits0 &= ~128;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool GeneratedFromCache {
      // A bool field keeps its own presence bit as well, so explicitly setting false still marks
      // it present, sets bit 256 and serializes it.
      get { if ((_hasBits0 & 256) != 0) { return generatedFromCache_; } return GeneratedFromCacheDefaultValue; }
      set {
        _hasBits0 |= 256;
        generatedFromCache_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGeneratedFromCache {
      get { return (_hasBits0 & 256) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGeneratedFromCache() {
      _hasBits0 &= ~256;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool ShopVisible {
      get { if ((_hasBits0 & 512) != 0) { return shopVisible_; } return ShopVisibleDefaultValue; }
      set {
        _hasBits0 |= 512;
        shopVisible_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasShopVisible {
      get { return (_hasBits0 & 512) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearShopVisible() {
      _hasBits0 &= ~512;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any other type, and the typed overload then returns false.
      return Equals(other as GameEndObjectData);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameEndObjectData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Values are compared through the getters, so presence is not compared. An absent field and
      // one set to its default (0, false or "") count as equal.
      if (GameLength != other.GameLength) return false;
      if (NbScreenshots != other.NbScreenshots) return false;
      if (NbUnitsWon != other.NbUnitsWon) return false;
      if (NbAchievmentsUnlocked != other.NbAchievmentsUnlocked) return false;
      if (ProductId != other.ProductId) return false;
      if (ActivationIds != other.ActivationIds) return false;
      if (NbParties != other.NbParties) return false;
      if (Brand != other.Brand) return false;
      if (OpenOverlayCount != other.OpenOverlayCount) return false;
      if (GeneratedFromCache != other.GeneratedFromCache) return false;
      if (ShopVisible != other.ShopVisible) return false;
      // The static object.Equals returns true when both sets are null and otherwise defers to
      // UnknownFieldSet equality.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Only present fields enter the hash. A numeric field set to 0 or a bool set to false adds a
      // zero hash, so the result matches an absent field.
      int hash = 1;
      if (HasGameLength) hash ^= GameLength.GetHashCode();
      if (HasNbScreenshots) hash ^= NbScreenshots.GetHashCode();
      if (HasNbUnitsWon) hash ^= NbUnitsWon.GetHashCode();
      if (HasNbAchievmentsUnlocked) hash ^= NbAchievmentsUnlocked.GetHashCode();
      if (HasProductId) hash ^= ProductId.GetHashCode();
      if (HasActivationIds) hash ^= ActivationIds.GetHashCode();
      if (HasNbParties) hash ^= NbParties.GetHashCode();
      if (HasBrand) hash ^= Brand.GetHashCode();
      if (HasOpenOverlayCount) hash ^= OpenOverlayCount.GetHashCode();
      if (HasGeneratedFromCache) hash ^= GeneratedFromCache.GetHashCode();
      if (HasShopVisible) hash ^= ShopVisible.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Present fields are written in ascending field number order, each as its one-byte tag
      // followed by the value. Absent fields produce no bytes at all.
      if (HasGameLength) {
        output.WriteRawTag(8);
        output.WriteUInt32(GameLength);
      }
      if (HasNbScreenshots) {
        output.WriteRawTag(16);
        output.WriteUInt32(NbScreenshots);
      }
      if (HasNbUnitsWon) {
        output.WriteRawTag(24);
        output.WriteUInt32(NbUnitsWon);
      }
      if (HasNbAchievmentsUnlocked) {
        output.WriteRawTag(32);
        output.WriteUInt32(NbAchievmentsUnlocked);
      }
      if (HasProductId) {
        output.WriteRawTag(40);
        output.WriteUInt32(ProductId);
      }
      if (HasActivationIds) {
        // Tag 50 marks field 6 as length-delimited; WriteString emits the UTF-8 byte length and
        // then the bytes.
        output.WriteRawTag(50);
        output.WriteString(ActivationIds);
      }
      if (HasNbParties) {
        output.WriteRawTag(56);
        output.WriteUInt32(NbParties);
      }
      if (HasBrand) {
        output.WriteRawTag(64);
        output.WriteUInt32(Brand);
      }
      if (HasOpenOverlayCount) {
        output.WriteRawTag(80);
        output.WriteUInt32(OpenOverlayCount);
      }
      if (HasGeneratedFromCache) {
        // Tag 96 is field 12 as a varint, and tag 104 below is field 13. A bool takes one byte of
        // 0 or 1.
        output.WriteRawTag(96);
        output.WriteBool(GeneratedFromCache);
      }
      if (HasShopVisible) {
        output.WriteRawTag(104);
        output.WriteBool(ShopVisible);
      }
      // Unknown fields go after all known fields, so a parse followed by a write keeps data this
      // type does not understand.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasGameLength) {
        // Every tag here is below 128, so each takes one byte. For example, GameLength 300 needs
        // nine bits, which makes a two-byte varint and three bytes in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(GameLength);
      }
      if (HasNbScreenshots) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NbScreenshots);
      }
      if (HasNbUnitsWon) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NbUnitsWon);
      }
      if (HasNbAchievmentsUnlocked) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NbAchievmentsUnlocked);
      }
      if (HasProductId) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProductId);
      }
      if (HasActivationIds) {
        // ComputeStringSize already includes the length prefix. For example, "abc" costs 1 prefix
        // byte plus 3 data bytes, and with the tag that is 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ActivationIds);
      }
      if (HasNbParties) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NbParties);
      }
      if (HasBrand) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Brand);
      }
      if (HasOpenOverlayCount) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(OpenOverlayCount);
      }
      if (HasGeneratedFromCache) {
        // Tag byte plus one value byte; a bool varint is always a single byte.
        size += 2;
      }
      if (HasShopVisible) {
        size += 2;
      }
      if (_unknownFields != null) {
        // Adds the exact byte count of the kept unknown fields, because InternalWriteTo writes
        // them after the known fields.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameEndObjectData other) {
      // A null source is ignored, leaving this instance unchanged.
      if (other == null) {
        return;
      }
      // Only fields present in the source are copied, so absent fields there never overwrite
      // values here. Present ones replace them, even when they equal the default.
      if (other.HasGameLength) {
        GameLength = other.GameLength;
      }
      if (other.HasNbScreenshots) {
        NbScreenshots = other.NbScreenshots;
      }
      if (other.HasNbUnitsWon) {
        NbUnitsWon = other.NbUnitsWon;
      }
      if (other.HasNbAchievmentsUnlocked) {
        NbAchievmentsUnlocked = other.NbAchievmentsUnlocked;
      }
      if (other.HasProductId) {
        ProductId = other.ProductId;
      }
      if (other.HasActivationIds) {
        // HasActivationIds guarantees a non-null value, so the setter's null check cannot throw
        // here.
        ActivationIds = other.ActivationIds;
      }
      if (other.HasNbParties) {
        NbParties = other.NbParties;
      }
      if (other.HasBrand) {
        Brand = other.Brand;
      }
      if (other.HasOpenOverlayCount) {
        OpenOverlayCount = other.OpenOverlayCount;
      }
      if (other.HasGeneratedFromCache) {
        GeneratedFromCache = other.GeneratedFromCache;
      }
      if (other.HasShopVisible) {
        ShopVisible = other.ShopVisible;
      }
      // Combines both unknown field sets; the result stays null only when both inputs are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom, so parsed fields are merged into this instance
      // rather than replacing it wholesale.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0u) {
        // Wire type 4 ends a group. Returning lets an enclosing group reader consume the end tag.
        if ((tag & 0x07u) == 4u) {
          // Return at the end group tag
          return;
        }
        switch (tag) {
          default:
            // Field numbers 9 and 11, any unlisted number, and a known number sent with another
            // wire type (for example, tag 10, which is field 1 as length-delimited) are all kept
            // as unknown.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // If a tag repeats, each read overwrites the previous value through the setter, so the
            // last occurrence wins and the presence bit is set.
            GameLength = input.ReadUInt32();
            break;
          }
          case 16: {
            NbScreenshots = input.ReadUInt32();
            break;
          }
          case 24: {
            NbUnitsWon = input.ReadUInt32();
            break;
          }
          case 32: {
            NbAchievmentsUnlocked = input.ReadUInt32();
            break;
          }
          case 40: {
            ProductId = input.ReadUInt32();
            break;
          }
          case 50: {
            // ReadString decodes a length-prefixed UTF-8 string and, through the setter, marks
            // ActivationIds present even when it is empty.
            ActivationIds = input.ReadString();
            break;
          }
          case 56: {
            NbParties = input.ReadUInt32();
            break;
          }
          case 64: {
            Brand = input.ReadUInt32();
            break;
          }
          case 80: {
            OpenOverlayCount = input.ReadUInt32();
            break;
          }
          case 96: {
            GeneratedFromCache = input.ReadBool();
            break;
          }
          case 104: {
            ShopVisible = input.ReadBool();
            break;
          }
        }
      }
    }

    /// <summary>
    /// These are the values the getters return for absent fields: zero for numbers, false for bools
    /// and the empty string for ActivationIds.
    /// </summary>
    private static readonly uint GameLengthDefaultValue = 0u;
    private static readonly uint NbScreenshotsDefaultValue = 0u;
    private static readonly uint NbUnitsWonDefaultValue = 0u;
    private static readonly uint NbAchievmentsUnlockedDefaultValue = 0u;
    private static readonly uint ProductIdDefaultValue = 0u;
    private static readonly string ActivationIdsDefaultValue = "";
    private static readonly uint NbPartiesDefaultValue = 0u;
    private static readonly uint BrandDefaultValue = 0u;
    private static readonly uint OpenOverlayCountDefaultValue = 0u;
    private static readonly bool GeneratedFromCacheDefaultValue = false;
    private static readonly bool ShopVisibleDefaultValue = false;
  }
}

#endregion

#pragma warning restore 1591, 0612, 3021
