/*
 * Holds the settings for launching an executable (InstallRun) and a value/language string pair
 * (RegistryStringEntry), and converts both to and from the Protocol Buffers binary wire format
 * with explicit field presence. String fields count as present when non-null, while InstallRun's
 * number, enum and bool fields record presence in bits of one shared _hasBits0 integer. The Has,
 * Clear, Equals, hashing, sizing, writing and merging members all check that presence, so unset
 * fields are skipped. WriteTo leads into InternalWriteTo, and MergeFrom or Parser leads into
 * InternalMergeFrom. CalculateSize has to agree byte for byte with what InternalWriteTo writes.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Download {
  #region Messages

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class InstallRun : pb::IMessage<InstallRun>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The single parser for InstallRun; its factory gives each parse a new empty instance, which
    /// InternalMergeFrom then fills.
    /// </summary>
    private static readonly pb::MessageParser<InstallRun> _parser = new pb::MessageParser<InstallRun>(() => new InstallRun());
    /// <summary>
    /// Keeps fields read under tags this message does not handle, so that decoding and then
    /// encoding keeps them; it stays null until the first such field arrives.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence flags for the non-string fields: bit 1 Version, 2 Platform, 4 PlatformType, 8
    /// IgnoreAllExitCodes, 16 RestartRequired. Strings use null for absent instead.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<InstallRun> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message by its position in the file descriptor's message list, so the index has
      // to follow the order in which the messages are declared there.
      get { return global::Renvito.Download.DownloadReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InstallRun() {
      // Partial method hook: if no other part of the class implements OnConstruction, the call
      // disappears and construction only leaves fields at their defaults.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InstallRun(InstallRun other) : this() {
      // Copying the presence bits together with the backing fields makes every Has property of the
      // copy match the source. Strings are shared by reference, which is harmless because .NET
      // strings are immutable.
      _hasBits0 = other._hasBits0;
      exe_ = other.exe_;
      workingDir_ = other.workingDir_;
      arguments_ = other.arguments_;
      description_ = other.description_;
      identifier_ = other.identifier_;
      version_ = other.version_;
      platform_ = other.platform_;
      platformType_ = other.platformType_;
      ignoreAllExitCodes_ = other.ignoreAllExitCodes_;
      restartRequired_ = other.restartRequired_;
      // Unknown fields are cloned, not shared, so a later merge into either message leaves the
      // other unchanged.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InstallRun Clone() {
      // Goes through the copy constructor, so the result equals this message and shares no mutable
      // state with it.
      return new InstallRun(this);
    }

    /// <summary>Field number for the "exe" field.</summary>
    public const int ExeFieldNumber = 1;
    private readonly static string ExeDefaultValue = "";

    private string exe_;
    /// <summary>
    /// The name of the executable to run.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Exe {
      // Null means the field was never set or was cleared; reading then returns the empty default
      // without marking the field present.
      get { return exe_ ?? ExeDefaultValue; }
      set {
        // Any string, even "", marks the field present and so gets it written; assigning null
        // throws ArgumentNullException, and ClearExe is the way to unset it.
        exe_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "exe" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExe {
      get { return exe_ != null; }
    }
    /// <summary>Clears the value of the "exe" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExe() {
      // Back to null: HasExe turns false, Exe reads "", and the field is left out of
      // InternalWriteTo, CalculateSize, GetHashCode and MergeFrom.
      exe_ = null;
    }

    /// <summary>Field number for the "working_dir" field.</summary>
    public const int WorkingDirFieldNumber = 2;
    private readonly static string WorkingDirDefaultValue = "";

    private string workingDir_;
    /// <summary>
    /// The working directory.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string WorkingDir {
      get { return workingDir_ ?? WorkingDirDefaultValue; }
      set {
        // Same presence rule as Exe: null stands for unset and reads as "", and a null assignment
        // throws instead of clearing.
        workingDir_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "working_dir" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasWorkingDir {
      get { return workingDir_ != null; }
    }
    /// <summary>Clears the value of the "working_dir" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearWorkingDir() {
      workingDir_ = null;
    }

    /// <summary>Field number for the "arguments" field.</summary>
    public const int ArgumentsFieldNumber = 3;
    private readonly static string ArgumentsDefaultValue = "";

    private string arguments_;
    /// <summary>
    /// The arguments to the executable.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Arguments {
      get { return arguments_ ?? ArgumentsDefaultValue; }
      set {
        // The arguments are held as one string, not a list, and are stored exactly as assigned.
        arguments_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "arguments" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasArguments {
      get { return arguments_ != null; }
    }
    /// <summary>Clears the value of the "arguments" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearArguments() {
      arguments_ = null;
    }

    /// <summary>Field number for the "description" field.</summary>
    public const int DescriptionFieldNumber = 4;
    private readonly static string DescriptionDefaultValue = "";

    private string description_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Description {
      get { return description_ ?? DescriptionDefaultValue; }
      set {
        // Description follows the same null-means-absent rule; assigning "" still makes
        // HasDescription true and puts an empty string on the wire.
        description_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "description" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDescription {
      get { return description_ != null; }
    }
    /// <summary>Clears the value of the "description" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDescription() {
      description_ = null;
    }

    /// <summary>Field number for the "identifier" field.</summary>
    public const int IdentifierFieldNumber = 5;
    private readonly static string IdentifierDefaultValue = "";

    private string identifier_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Identifier {
      get { return identifier_ ?? IdentifierDefaultValue; }
      set {
        // Like the other strings, Identifier counts as present once assigned, even with an empty
        // value.
        identifier_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "identifier" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIdentifier {
      get { return identifier_ != null; }
    }
    /// <summary>Clears the value of the "identifier" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIdentifier() {
      identifier_ = null;
    }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 6;
    private readonly static uint VersionDefaultValue = 0;

    private uint version_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Version {
      // When bit 1 is clear this returns 0 even if version_ still holds an earlier value, because
      // ClearVersion only drops the bit and leaves the backing field as it was.
      get { if ((_hasBits0 & 1) != 0) { return version_; } else { return VersionDefaultValue; } }
      set {
        // The bit is set even for 0, so Version = 0 makes HasVersion true, and the encoder writes
        // tag 48 followed by a single 0 byte.
        _hasBits0 |= 1;
        version_ = value;
      }
    }
    /// <summary>Gets whether the "version" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasVersion {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "version" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearVersion() {
      // ~1 clears only the lowest bit; for example _hasBits0 of 0b10011 becomes 0b10010, and the
      // other four flags stay as they were.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "platform" field.</summary>
    public const int PlatformFieldNumber = 7;
    /// <summary>
    /// The getter returns this whenever bit 2 is clear, so an absent Platform reads the same as an
    /// explicit WindowsXp; only HasPlatform tells the two apart.
    /// </summary>
    private readonly static global::Renvito.Download.Platform PlatformDefaultValue = global::Renvito.Download.Platform.WindowsXp;

    private global::Renvito.Download.Platform platform_;
    /// <summary>
    /// Platform related to run.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Download.Platform Platform {
      get { if ((_hasBits0 & 2) != 0) { return platform_; } else { return PlatformDefaultValue; } }
      set {
        // Bit 2 is set before the value is stored, and the value is any Platform value, named or
        // not, since no range check is made.
        _hasBits0 |= 2;
        platform_ = value;
      }
    }
    /// <summary>Gets whether the "platform" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPlatform {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "platform" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPlatform() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "platformType" field.</summary>
    public const int PlatformTypeFieldNumber = 8;
    /// <summary>
    /// Returned while bit 4 is clear; as with Platform, HasPlatformType is the only way to tell an
    /// absent value from an explicit X86.
    /// </summary>
    private readonly static global::Renvito.Download.PlatformType PlatformTypeDefaultValue = global::Renvito.Download.PlatformType.X86;

    private global::Renvito.Download.PlatformType platformType_;
    /// <summary>
    /// The CPU platform the run is meant for.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Download.PlatformType PlatformType {
      get { if ((_hasBits0 & 4) != 0) { return platformType_; } else { return PlatformTypeDefaultValue; } }
      set {
        _hasBits0 |= 4;
        platformType_ = value;
      }
    }
    /// <summary>Gets whether the "platformType" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPlatformType {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "platformType" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPlatformType() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "ignore_all_exit_codes" field.</summary>
    public const int IgnoreAllExitCodesFieldNumber = 9;
    private readonly static bool IgnoreAllExitCodesDefaultValue = false;

    private bool ignoreAllExitCodes_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IgnoreAllExitCodes {
      // An unset flag reads false, so HasIgnoreAllExitCodes is needed to tell an explicit false
      // from a missing field.
      get { if ((_hasBits0 & 8) != 0) { return ignoreAllExitCodes_; } else { return IgnoreAllExitCodesDefaultValue; } }
      set {
        _hasBits0 |= 8;
        ignoreAllExitCodes_ = value;
      }
    }
    /// <summary>Gets whether the "ignore_all_exit_codes" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIgnoreAllExitCodes {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "ignore_all_exit_codes" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIgnoreAllExitCodes() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "restart_required" field.</summary>
    public const int RestartRequiredFieldNumber = 10;
    private readonly static bool RestartRequiredDefaultValue = false;

    private bool restartRequired_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool RestartRequired {
      // Bit 16 tracks presence; ClearRestartRequired resets only that bit, after which the getter
      // returns false whatever restartRequired_ holds.
      get { if ((_hasBits0 & 16) != 0) { return restartRequired_; } else { return RestartRequiredDefaultValue; } }
      set {
        _hasBits0 |= 16;
        restartRequired_ = value;
      }
    }
    /// <summary>Gets whether the "restart_required" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRestartRequired {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "restart_required" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRestartRequired() {
      _hasBits0 &= ~16;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast turns an argument that is not an InstallRun into null, and the typed overload
      // returns false for null.
      return Equals(other as InstallRun);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(InstallRun other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The comparisons go through the getters, so an absent field compares as its default: an
      // unset Exe equals an Exe of "", and an unset Version equals Version = 0.
      if (Exe != other.Exe) return false;
      if (WorkingDir != other.WorkingDir) return false;
      if (Arguments != other.Arguments) return false;
      if (Description != other.Description) return false;
      if (Identifier != other.Identifier) return false;
      if (Version != other.Version) return false;
      if (Platform != other.Platform) return false;
      if (PlatformType != other.PlatformType) return false;
      if (IgnoreAllExitCodes != other.IgnoreAllExitCodes) return false;
      if (RestartRequired != other.RestartRequired) return false;
      // Unknown fields count toward equality; object.Equals treats two nulls as equal and one null
      // as unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field, so absent fields add nothing, and
      // the order of combining does not change the result.
      int hash = 1;
      if (HasExe) hash ^= Exe.GetHashCode();
      if (HasWorkingDir) hash ^= WorkingDir.GetHashCode();
      if (HasArguments) hash ^= Arguments.GetHashCode();
      if (HasDescription) hash ^= Description.GetHashCode();
      if (HasIdentifier) hash ^= Identifier.GetHashCode();
      if (HasVersion) hash ^= Version.GetHashCode();
      if (HasPlatform) hash ^= Platform.GetHashCode();
      if (HasPlatformType) hash ^= PlatformType.GetHashCode();
      if (HasIgnoreAllExitCodes) hash ^= IgnoreAllExitCodes.GetHashCode();
      if (HasRestartRequired) hash ^= RestartRequired.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Builds a JSON-like text of the message for diagnostics; the DebuggerDisplay attribute on
      // the class shows this string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage passes the stream's buffer to InternalWriteTo, which does the actual
      // encoding.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is (field number << 3) | wire type. For example, 10 is field 1 with wire
      // type 2 (length-delimited), 48 is field 6 with wire type 0 (varint), and 80 is field 10 as
      // a varint. Fields are written in rising number order, each only when present.
      if (HasExe) {
        output.WriteRawTag(10);
        output.WriteString(Exe);
      }
      if (HasWorkingDir) {
        output.WriteRawTag(18);
        output.WriteString(WorkingDir);
      }
      if (HasArguments) {
        output.WriteRawTag(26);
        output.WriteString(Arguments);
      }
      if (HasDescription) {
        output.WriteRawTag(34);
        output.WriteString(Description);
      }
      if (HasIdentifier) {
        output.WriteRawTag(42);
        output.WriteString(Identifier);
      }
      if (HasVersion) {
        output.WriteRawTag(48);
        output.WriteUInt32(Version);
      }
      if (HasPlatform) {
        output.WriteRawTag(56);
        // The enum is written as its int value in varint form, so a number outside the named
        // members is written unchanged.
        output.WriteEnum((int) Platform);
      }
      if (HasPlatformType) {
        output.WriteRawTag(64);
        output.WriteEnum((int) PlatformType);
      }
      if (HasIgnoreAllExitCodes) {
        output.WriteRawTag(72);
        output.WriteBool(IgnoreAllExitCodes);
      }
      if (HasRestartRequired) {
        output.WriteRawTag(80);
        output.WriteBool(RestartRequired);
      }
      if (_unknownFields != null) {
        // Unknown fields go after the known ones, so anything read earlier that this message does
        // not handle is written back.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Has to match InternalWriteTo exactly. Each tag costs one byte because every field number
      // here is at most 15. For example, Exe = "setup.exe" adds 1 tag byte + 1 length byte + 9
      // UTF-8 bytes = 11.
      int size = 0;
      if (HasExe) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Exe);
      }
      if (HasWorkingDir) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkingDir);
      }
      if (HasArguments) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Arguments);
      }
      if (HasDescription) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
      }
      if (HasIdentifier) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Identifier);
      }
      if (HasVersion) {
        // ComputeUInt32Size counts varint bytes; Version 300 needs 9 bits and so 2 bytes, which
        // makes 3 with the tag.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Version);
      }
      if (HasPlatform) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Platform);
      }
      if (HasPlatformType) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) PlatformType);
      }
      if (HasIgnoreAllExitCodes) {
        // A bool is a one-byte varint, so tag plus value is always 2 bytes.
        size += 1 + 1;
      }
      if (HasRestartRequired) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(InstallRun other) {
      // A null source is ignored instead of throwing.
      if (other == null) {
        return;
      }
      // Each field present in other overwrites this message's value; fields absent in other leave
      // this message's values and presence as they were.
      if (other.HasExe) {
        Exe = other.Exe;
      }
      if (other.HasWorkingDir) {
        WorkingDir = other.WorkingDir;
      }
      if (other.HasArguments) {
        Arguments = other.Arguments;
      }
      if (other.HasDescription) {
        Description = other.Description;
      }
      if (other.HasIdentifier) {
        Identifier = other.Identifier;
      }
      if (other.HasVersion) {
        Version = other.Version;
      }
      if (other.HasPlatform) {
        Platform = other.Platform;
      }
      if (other.HasPlatformType) {
        PlatformType = other.PlatformType;
      }
      if (other.HasIgnoreAllExitCodes) {
        IgnoreAllExitCodes = other.IgnoreAllExitCodes;
      }
      if (other.HasRestartRequired) {
        RestartRequired = other.RestartRequired;
      }
      // Combines both unknown-field sets and creates one if this message had none yet.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage feeds the stream into InternalMergeFrom. Values read overwrite ones already
      // set, so this merges into the current state and does not reset it first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag hold the wire type, and 4 marks the end of a group, which
      // belongs to the caller reading the enclosing group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // Cases match whole tags, so a known field number with another wire type, such as tag 8 for
      // field 1 sent as a varint, falls to default and is kept as unknown.
      switch(tag) {
          default:
            // MergeFieldFrom reads the whole field and stores it, moving the input past it so the
            // loop can go on to the next tag.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the same field appears more than once, each read overwrites the last, so the
            // final occurrence wins.
            Exe = input.ReadString();
            break;
          }
          case 18: {
            WorkingDir = input.ReadString();
            break;
          }
          case 26: {
            Arguments = input.ReadString();
            break;
          }
          case 34: {
            Description = input.ReadString();
            break;
          }
          case 42: {
            Identifier = input.ReadString();
            break;
          }
          case 48: {
            Version = input.ReadUInt32();
            break;
          }
          case 56: {
            // The int from ReadEnum is cast with no range check, so a number that Platform does
            // not name is stored as that number.
            Platform = (global::Renvito.Download.Platform) input.ReadEnum();
            break;
          }
          case 64: {
            PlatformType = (global::Renvito.Download.PlatformType) input.ReadEnum();
            break;
          }
          case 72: {
            // ReadBool takes a varint and treats any non-zero value as true; the setter marks bit
            // 8 present either way.
            IgnoreAllExitCodes = input.ReadBool();
            break;
          }
          case 80: {
            RestartRequired = input.ReadBool();
            break;
          }
      }
      }
    }
  }

  /// <summary>
  /// Registry string entry (value/language).
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class RegistryStringEntry : pb::IMessage<RegistryStringEntry>
      , pb::IBufferMessage
  {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<RegistryStringEntry> Parser { get { return _parser; } }
    /// <summary>
    /// The parser is built the same way as InstallRun's, creating a new RegistryStringEntry for
    /// each parse.
    /// </summary>
    private static readonly pb::MessageParser<RegistryStringEntry> _parser = new pb::MessageParser<RegistryStringEntry>(() => new RegistryStringEntry());
    /// <summary>
    /// Collects fields with tags other than 10 and 18 so they survive being encoded again; null
    /// until the first one is read.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 3 places this message fourth in the descriptor's message list, right after
      // InstallRun at index 2.
      get { return global::Renvito.Download.DownloadReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RegistryStringEntry() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RegistryStringEntry(RegistryStringEntry other) : this() {
      // Both strings are copied by reference, nulls included, so the copy's presence matches the
      // source exactly.
      value_ = other.value_;
      language_ = other.language_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RegistryStringEntry Clone() {
      return new RegistryStringEntry(this);
    }

    /// <summary>Field number for the "value" field.</summary>
    public const int ValueFieldNumber = 1;
    private readonly static string ValueDefaultValue = "";

    private string value_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Value {
      // An absent Value reads "", the same as an explicit empty string; HasValue tells them apart.
      get { return value_ ?? ValueDefaultValue; }
      set {
        // Null is refused with ArgumentNullException; ClearValue is the way to mark the field
        // absent.
        value_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "value" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasValue {
      get { return value_ != null; }
    }
    /// <summary>Clears the value of the "value" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearValue() {
      value_ = null;
    }

    /// <summary>Field number for the "language" field.</summary>
    public const int LanguageFieldNumber = 2;
    private readonly static string LanguageDefaultValue = "";

    private string language_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Language {
      // Language follows the same rule: null is absent and reads as "", and any assigned string,
      // even "", counts as present.
      get { return language_ ?? LanguageDefaultValue; }
      set {
        language_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "language" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasLanguage {
      get { return language_ != null; }
    }
    /// <summary>Clears the value of the "language" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearLanguage() {
      language_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as RegistryStringEntry);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RegistryStringEntry other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compared through the getters, so an unset Value equals one set to "" here.
      if (Value != other.Value) return false;
      if (Language != other.Language) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Only present strings are XORed into the starting value 1, with the unknown fields last
      // when there are any.
      int hash = 1;
      if (HasValue) hash ^= Value.GetHashCode();
      if (HasLanguage) hash ^= Language.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasValue) {
        // Tag 10 is field 1 and tag 18 is field 2, both with wire type 2, so each is followed by a
        // length and the UTF-8 bytes.
        output.WriteRawTag(10);
        output.WriteString(Value);
      }
      if (HasLanguage) {
        output.WriteRawTag(18);
        output.WriteString(Language);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // For example, Value "abc" with Language unset gives 1 tag byte + 1 length byte + 3 bytes =
      // 5.
      int size = 0;
      if (HasValue) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Value);
      }
      if (HasLanguage) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Language);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RegistryStringEntry other) {
      // Null is ignored; otherwise each present string in other replaces the one here.
      if (other == null) {
        return;
      }
      if (other.HasValue) {
        Value = other.Value;
      }
      if (other.HasLanguage) {
        Language = other.Language;
      }
      // Unknown fields from both messages are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Stops when ReadTag returns 0 at the end of the input or of the current length limit.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // A field number 1 or 2 sent with a wire type other than length-delimited does not match
      // these cases and is kept among the unknown fields.
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated Value tag overwrites the earlier value, so the last one read wins.
            Value = input.ReadString();
            break;
          }
          case 18: {
            Language = input.ReadString();
            break;
          }
        }
      }
    }
  }

  #endregion
}

#endregion Designer generated code
