/*
 * Stores one download-and-install record as a protocol-buffers message and converts it to and from
 * the binary wire format. Scalar fields track presence in one of two ways. String fields use a
 * null reference, and number and bool fields use a bit in _hasBits0. Their getters return a
 * default when the field is unset, and repeated fields are lists the instance owns. Reading goes
 * through Parser or MergeFrom(CodedInputStream), which reach InternalMergeFrom. Writing goes
 * through WriteTo, which reaches InternalWriteTo, and CalculateSize must agree byte for byte with
 * what InternalWriteTo emits. Tags that the read switch doesn't handle are kept in _unknownFields
 * and written back after the known fields, so a read-then-write round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.DownloadInstallState {

  #region Messages

  /// <summary>
  /// Message class holding the install record. It implements IBufferMessage so the library can read
  /// and write it through ref contexts rather than streams. The debugger shows the ToString text,
  /// which is JSON built by the library's diagnostic formatter.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class DownloadInstallState : pb::IMessage<DownloadInstallState>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser shared by all callers. Its factory returns a new empty instance for each parse,
    /// so parsed results never share state with each other.
    /// </summary>
    private static readonly pb::MessageParser<DownloadInstallState> _parser = new pb::MessageParser<DownloadInstallState>(() => new DownloadInstallState());
    /// <summary>
    /// Holds every field read with a tag that InternalMergeFrom has no case for. It stays null
    /// until the first such field arrives. Equality, hashing, size and output all include it, so
    /// unrecognised data is neither lost nor ignored.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// One presence bit per numeric or bool field: 1 Version, 2 PatchRequired, 4
    /// BytesDownloadedOnPatchStart, 8 RequiredBytesDownloadedOnPatchStart, 16 RenvitoId, 32
    /// InvalidateGameTokenRequired, 64 EpicRunInstallation, 128 ForceCheckLicensesOnNextLaunch, 256
    /// InstallDate. A new field needs an unused bit; sharing one would tie two fields' presence
    /// together.
    /// </summary>
    private int _hasBits0;

    /// <summary>
    /// Entry point for turning bytes or streams into a new instance, for example
    /// Parser.ParseFrom(bytes). Each call starts from an empty message and then merges the input
    /// into it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DownloadInstallState> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 6 is this message's position among the messages of the file that declares it. The
      // index has to match that order.
      get { return global::Renvito.DownloadInstallState.DownloadInstallStateReflection.Descriptor.MessageTypes[6]; }
    }

    /// <summary>
    /// Interface view of the descriptor, which forwards to the static Descriptor so both return the
    /// same object.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// The new instance starts empty. Every string and TextFileList field is null, every bit in
    /// _hasBits0 is clear and every list is empty, so each Has property returns false.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DownloadInstallState() {
    }

    /// <summary>
    /// Copy constructor behind Clone. String fields share references with other, which is harmless
    /// because strings are immutable. Lists and the two TextFileList fields are cloned, so adding
    /// to or editing the copy's collections leaves other's collections unchanged.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DownloadInstallState(DownloadInstallState other) : this() {
      // Copying the whole bit set keeps every Has result for the number and bool fields equal to
      // other's. This includes fields whose backing value was later cleared but kept.
      _hasBits0 = other._hasBits0;
      manifestSha1_ = other.manifestSha1_;
      downloadingSha1_ = other.downloadingSha1_;
      version_ = other.version_;
      selectedLanguage_ = other.selectedLanguage_;
      // Each repeated field gets its own RepeatedField through Clone, so later adds on either side
      // stay apart.
      licenses_ = other.licenses_.Clone();
      installers_ = other.installers_.Clone();
      chunks_ = other.chunks_.Clone();
      shortcutName_ = other.shortcutName_;
      shortcuts_ = other.shortcuts_.Clone();
      registryEntries_ = other.registryEntries_.Clone();
      languages_ = other.languages_.Clone();
      downloadingLanguages_ = other.downloadingLanguages_.Clone();
      patchRequired_ = other.patchRequired_;
      bytesDownloadedOnPatchStart_ = other.bytesDownloadedOnPatchStart_;
      requiredBytesDownloadedOnPatchStart_ = other.requiredBytesDownloadedOnPatchStart_;
      gameName_ = other.gameName_;
      // Null stays null. For this field presence is the null test itself, so creating an empty
      // list here would make the copy look as if the field were set.
      readmeFiles_ = other.readmeFiles_ != null ? other.readmeFiles_.Clone() : null;
      manualFiles_ = other.manualFiles_ != null ? other.manualFiles_.Clone() : null;
      gameVersion_ = other.gameVersion_;
      installedLanguages_ = other.installedLanguages_.Clone();
      installedAddons_ = other.installedAddons_.Clone();
      renvitoId_ = other.renvitoId_;
      invalidateGameTokenRequired_ = other.invalidateGameTokenRequired_;
      epicRunInstallation_ = other.epicRunInstallation_;
      forceCheckLicensesOnNextLaunch_ = other.forceCheckLicensesOnNextLaunch_;
      installDate_ = other.installDate_;
      // The library's static Clone copes with a null set, so a message without unknown fields
      // gives a copy without them.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns a separate instance through the copy constructor; see that constructor for which
    /// parts are shared and which are cloned.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DownloadInstallState Clone() {
      return new DownloadInstallState(this);
    }

    /// <summary>Field number for the "manifestSha1" field.</summary>
    public const int ManifestSha1FieldNumber = 1;
    /// <summary>
    /// The getter returns this value while manifestSha1_ is null. Because of this, an empty string
    /// from ManifestSha1 can mean either unset or set to empty, and only HasManifestSha1 tells the
    /// two apart.
    /// </summary>
    private static readonly string ManifestSha1DefaultValue = "";

    /// <summary>
    /// Null means unset. Presence for string fields is the reference itself, so these fields take
    /// no bit in _hasBits0.
    /// </summary>
    private string manifestSha1_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ManifestSha1 {
      get { return manifestSha1_ ?? ManifestSha1DefaultValue; }
      set {
        // Assigning null throws ArgumentNullException. ClearManifestSha1 is the way to unset the
        // field.
        manifestSha1_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "manifestSha1" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasManifestSha1 {
      // True only after a set or a read of tag 10, including when the value set was an empty
      // string.
      get { return manifestSha1_ != null; }
    }
    /// <summary>Clears the value of the "manifestSha1" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearManifestSha1() {
      // Clearing makes the getter return the empty default again and stops the field from being
      // written or hashed.
      manifestSha1_ = null;
    }

    /// <summary>Field number for the "downloadingSha1" field.</summary>
    public const int DownloadingSha1FieldNumber = 10;
    /// <summary>
    /// Default used by DownloadingSha1 while the field is unset.
    /// </summary>
    private static readonly string DownloadingSha1DefaultValue = "";

    /// <summary>
    /// Null means unset. Field number 10 places this field after the three list fields on the wire,
    /// even though it is declared here.
    /// </summary>
    private string downloadingSha1_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string DownloadingSha1 {
      get { return downloadingSha1_ ?? DownloadingSha1DefaultValue; }
      set {
        // Same null rule as the other string setters: use ClearDownloadingSha1 to unset.
        downloadingSha1_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "downloadingSha1" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDownloadingSha1 {
      get { return downloadingSha1_ != null; }
    }
    /// <summary>Clears the value of the "downloadingSha1" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDownloadingSha1() {
      // After this call HasDownloadingSha1 is false and tag 82 is no longer written.
      downloadingSha1_ = null;
    }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 2;
    /// <summary>
    /// The getter returns this value whenever bit 1 is clear, even if version_ still holds an older
    /// number.
    /// </summary>
    private static readonly uint VersionDefaultValue = 0U;

    /// <summary>
    /// Backing store only. It means something only while bit 1 of _hasBits0 is set.
    /// </summary>
    private uint version_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Version {
      // The bit decides, not the stored number. After Version = 5 and then ClearVersion(),
      // version_ still holds 5, but the getter returns 0.
      get { if ((_hasBits0 & 1) != 0) { return version_; } else { return VersionDefaultValue; } }
      set {
        // Setting marks the field present even for 0. So Version = 0 is written as tag 16 followed
        // by a zero byte, while an unset Version writes nothing.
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
      // Only the presence bit is cleared. The stored number stays until the next set overwrites
      // it.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "selectedLanguage" field.</summary>
    public const int SelectedLanguageFieldNumber = 3;
    /// <summary>
    /// Default returned by SelectedLanguage while selectedLanguage_ is null.
    /// </summary>
    private static readonly string SelectedLanguageDefaultValue = "";

    private string selectedLanguage_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SelectedLanguage {
      get { return selectedLanguage_ ?? SelectedLanguageDefaultValue; }
      set {
        // Null is rejected here as well. ClearSelectedLanguage is the only way back to unset.
        selectedLanguage_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "selectedLanguage" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSelectedLanguage {
      get { return selectedLanguage_ != null; }
    }
    /// <summary>Clears the value of the "selectedLanguage" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSelectedLanguage() {
      selectedLanguage_ = null;
    }

    /// <summary>Field number for the "licenses" field.</summary>
    public const int LicensesFieldNumber = 4;
    /// <summary>
    /// Tag 34 is field 4 shifted left three bits (32) plus wire type 2, length-delimited. Each
    /// License is therefore written as its own tagged, length-prefixed entry.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.DownloadInstallState.License> _repeated_licenses_codec
        = pb::FieldCodec.ForMessage(34, global::Renvito.DownloadInstallState.License.Parser);
    /// <summary>
    /// Readonly, so the list is created once and never replaced. Callers change it through
    /// Licenses. An empty list writes nothing and has no separate presence state.
    /// </summary>
    private readonly pbc::RepeatedField<global::Renvito.DownloadInstallState.License> licenses_ = new pbc::RepeatedField<global::Renvito.DownloadInstallState.License>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.DownloadInstallState.License> Licenses {
      get { return licenses_; }
    }

    /// <summary>Field number for the "installers" field.</summary>
    public const int InstallersFieldNumber = 5;
    /// <summary>
    /// Tag 42 is field 5 times 8 plus wire type 2. One entry is written per Installer.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.DownloadInstallState.Installer> _repeated_installers_codec
        = pb::FieldCodec.ForMessage(42, global::Renvito.DownloadInstallState.Installer.Parser);
    private readonly pbc::RepeatedField<global::Renvito.DownloadInstallState.Installer> installers_ = new pbc::RepeatedField<global::Renvito.DownloadInstallState.Installer>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.DownloadInstallState.Installer> Installers {
      get { return installers_; }
    }

    /// <summary>Field number for the "chunks" field.</summary>
    public const int ChunksFieldNumber = 6;
    /// <summary>
    /// Tag 50 is field 6 times 8 plus 2. There is one length-prefixed entry for each Chunk in the
    /// list.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.DownloadInstallState.Chunk> _repeated_chunks_codec
        = pb::FieldCodec.ForMessage(50, global::Renvito.DownloadInstallState.Chunk.Parser);
    /// <summary>
    /// Owned by this instance and never replaced. Parsing and merging append to it rather than
    /// resetting it.
    /// </summary>
    private readonly pbc::RepeatedField<global::Renvito.DownloadInstallState.Chunk> chunks_ = new pbc::RepeatedField<global::Renvito.DownloadInstallState.Chunk>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.DownloadInstallState.Chunk> Chunks {
      get { return chunks_; }
    }

    /// <summary>Field number for the "shortcutName" field.</summary>
    public const int ShortcutNameFieldNumber = 11;
    /// <summary>
    /// Default returned by ShortcutName while shortcutName_ is null.
    /// </summary>
    private static readonly string ShortcutNameDefaultValue = "";

    private string shortcutName_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ShortcutName {
      get { return shortcutName_ ?? ShortcutNameDefaultValue; }
      set {
        // Rejects null; ClearShortcutName unsets the field.
        shortcutName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "shortcutName" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasShortcutName {
      get { return shortcutName_ != null; }
    }
    /// <summary>Clears the value of the "shortcutName" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearShortcutName() {
      shortcutName_ = null;
    }

    /// <summary>Field number for the "shortcuts" field.</summary>
    public const int ShortcutsFieldNumber = 13;
    /// <summary>
    /// Tag 106 is field 13 times 8 plus 2. Each Shortcut is written as a separate length-delimited
    /// entry.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.DownloadInstallState.Shortcut> _repeated_shortcuts_codec
        = pb::FieldCodec.ForMessage(106, global::Renvito.DownloadInstallState.Shortcut.Parser);
    private readonly pbc::RepeatedField<global::Renvito.DownloadInstallState.Shortcut> shortcuts_ = new pbc::RepeatedField<global::Renvito.DownloadInstallState.Shortcut>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.DownloadInstallState.Shortcut> Shortcuts {
      get { return shortcuts_; }
    }

    /// <summary>Field number for the "registryEntries" field.</summary>
    public const int RegistryEntriesFieldNumber = 15;
    /// <summary>
    /// Tag 122 is field 15 times 8 plus 2. This is the last single-byte tag value used for a
    /// message list here, because fields from 16 upward need tags of 128 or more.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.DownloadInstallState.RegistryEntry> _repeated_registryEntries_codec
        = pb::FieldCodec.ForMessage(122, global::Renvito.DownloadInstallState.RegistryEntry.Parser);
    private readonly pbc::RepeatedField<global::Renvito.DownloadInstallState.RegistryEntry> registryEntries_ = new pbc::RepeatedField<global::Renvito.DownloadInstallState.RegistryEntry>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.DownloadInstallState.RegistryEntry> RegistryEntries {
      get { return registryEntries_; }
    }

    /// <summary>Field number for the "languages" field.</summary>
    public const int LanguagesFieldNumber = 17;
    /// <summary>
    /// Tag 138 is field 17 times 8 plus 2. The value is at least 128, so each string entry's tag
    /// takes two bytes on the wire.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_languages_codec
        = pb::FieldCodec.ForString(138);
    /// <summary>
    /// The string list holds one entry per element. An element cannot be null, because
    /// RepeatedField rejects null items.
    /// </summary>
    private readonly pbc::RepeatedField<string> languages_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> Languages {
      get { return languages_; }
    }

    /// <summary>Field number for the "downloadingLanguages" field.</summary>
    public const int DownloadingLanguagesFieldNumber = 18;
    /// <summary>
    /// Tag 146 is field 18 times 8 plus 2, with one tagged string per element.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_downloadingLanguages_codec
        = pb::FieldCodec.ForString(146);
    private readonly pbc::RepeatedField<string> downloadingLanguages_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> DownloadingLanguages {
      get { return downloadingLanguages_; }
    }

    /// <summary>Field number for the "patchRequired" field.</summary>
    public const int PatchRequiredFieldNumber = 19;
    /// <summary>
    /// Default returned by PatchRequired while bit 2 is clear.
    /// </summary>
    private static readonly bool PatchRequiredDefaultValue = false;

    private bool patchRequired_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool PatchRequired {
      // Presence comes from bit 2. A cleared flag reads as false no matter what patchRequired_
      // holds.
      get { if ((_hasBits0 & 2) != 0) { return patchRequired_; } else { return PatchRequiredDefaultValue; } }
      set {
        // Setting false still marks the field present, so an explicit false is written while an
        // unset flag is not.
        _hasBits0 |= 2;
        patchRequired_ = value;
      }
    }
    /// <summary>Gets whether the "patchRequired" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPatchRequired {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "patchRequired" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPatchRequired() {
      // Clears only bit 2 and leaves the stored bool as it is.
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "bytesDownloadedOnPatchStart" field.</summary>
    public const int BytesDownloadedOnPatchStartFieldNumber = 20;
    private static readonly ulong BytesDownloadedOnPatchStartDefaultValue = 0UL;

    private ulong bytesDownloadedOnPatchStart_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong BytesDownloadedOnPatchStart {
      // Bit 4 gates the value; while the bit is clear the getter returns 0.
      get { if ((_hasBits0 & 4) != 0) { return bytesDownloadedOnPatchStart_; } else { return BytesDownloadedOnPatchStartDefaultValue; } }
      set {
        // Any assigned count, including 0, makes the field present and written.
        _hasBits0 |= 4;
        bytesDownloadedOnPatchStart_ = value;
      }
    }
    /// <summary>Gets whether the "bytesDownloadedOnPatchStart" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasBytesDownloadedOnPatchStart {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "bytesDownloadedOnPatchStart" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearBytesDownloadedOnPatchStart() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "requiredBytesDownloadedOnPatchStart" field.</summary>
    public const int RequiredBytesDownloadedOnPatchStartFieldNumber = 21;
    private static readonly ulong RequiredBytesDownloadedOnPatchStartDefaultValue = 0UL;

    private ulong requiredBytesDownloadedOnPatchStart_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong RequiredBytesDownloadedOnPatchStart {
      // Bit 8 gates this count the same way bit 4 gates BytesDownloadedOnPatchStart.
      get { if ((_hasBits0 & 8) != 0) { return requiredBytesDownloadedOnPatchStart_; } else { return RequiredBytesDownloadedOnPatchStartDefaultValue; } }
      set {
        _hasBits0 |= 8;
        requiredBytesDownloadedOnPatchStart_ = value;
      }
    }
    /// <summary>Gets whether the "requiredBytesDownloadedOnPatchStart" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRequiredBytesDownloadedOnPatchStart {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "requiredBytesDownloadedOnPatchStart" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRequiredBytesDownloadedOnPatchStart() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "gameName" field.</summary>
    public const int GameNameFieldNumber = 22;
    /// <summary>
    /// Default returned by GameName while gameName_ is null.
    /// </summary>
    private static readonly string GameNameDefaultValue = "";

    private string gameName_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GameName {
      get { return gameName_ ?? GameNameDefaultValue; }
      set {
        // Rejects null; ClearGameName unsets the field.
        gameName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "gameName" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGameName {
      get { return gameName_ != null; }
    }
    /// <summary>Clears the value of the "gameName" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGameName() {
      gameName_ = null;
    }

    /// <summary>Field number for the "readmeFiles" field.</summary>
    public const int ReadmeFilesFieldNumber = 23;
    /// <summary>
    /// Message-typed field. Presence is a non-null reference, and the class has no Has or Clear
    /// member for it, so assigning null is how it is removed.
    /// </summary>
    private global::Renvito.DownloadInstallState.TextFileList readmeFiles_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.DownloadInstallState.TextFileList ReadmeFiles {
      get { return readmeFiles_; }
      set {
        // No null check here, unlike the string setters. Null is a legal value meaning absent.
        readmeFiles_ = value;
      }
    }

    /// <summary>Field number for the "manualFiles" field.</summary>
    public const int ManualFilesFieldNumber = 24;
    /// <summary>
    /// Same presence rule as readmeFiles_: non-null means present and written as tag 194,1.
    /// </summary>
    private global::Renvito.DownloadInstallState.TextFileList manualFiles_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.DownloadInstallState.TextFileList ManualFiles {
      get { return manualFiles_; }
      set {
        // Accepts null to drop the field.
        manualFiles_ = value;
      }
    }

    /// <summary>Field number for the "gameVersion" field.</summary>
    public const int GameVersionFieldNumber = 25;
    /// <summary>
    /// Default returned by GameVersion while gameVersion_ is null.
    /// </summary>
    private static readonly string GameVersionDefaultValue = "";

    private string gameVersion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GameVersion {
      get { return gameVersion_ ?? GameVersionDefaultValue; }
      set {
        // Rejects null; ClearGameVersion unsets the field.
        gameVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "gameVersion" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGameVersion {
      get { return gameVersion_ != null; }
    }
    /// <summary>Clears the value of the "gameVersion" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGameVersion() {
      gameVersion_ = null;
    }

    /// <summary>Field number for the "installedLanguages" field.</summary>
    public const int InstalledLanguagesFieldNumber = 26;
    /// <summary>
    /// Tag 210 is field 26 times 8 plus 2. Each string gets its own two-byte tag and length.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_installedLanguages_codec
        = pb::FieldCodec.ForString(210);
    private readonly pbc::RepeatedField<string> installedLanguages_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> InstalledLanguages {
      get { return installedLanguages_; }
    }

    /// <summary>Field number for the "installedAddons" field.</summary>
    public const int InstalledAddonsFieldNumber = 27;
    /// <summary>
    /// Tag 216 is field 27 times 8 plus wire type 0 (varint). Output therefore gives each add-on
    /// number its own tag, while the reader also accepts the packed form through case 218.
    /// </summary>
    private static readonly pb::FieldCodec<uint> _repeated_installedAddons_codec
        = pb::FieldCodec.ForUInt32(216);
    /// <summary>
    /// Number list with no presence state. Order is kept, and values may repeat.
    /// </summary>
    private readonly pbc::RepeatedField<uint> installedAddons_ = new pbc::RepeatedField<uint>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<uint> InstalledAddons {
      get { return installedAddons_; }
    }

    /// <summary>Field number for the "renvitoId" field.</summary>
    public const int RenvitoIdFieldNumber = 28;
    /// <summary>
    /// Default returned by RenvitoId while bit 16 is clear.
    /// </summary>
    private static readonly uint RenvitoIdDefaultValue = 0U;

    private uint renvitoId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint RenvitoId {
      // Bit 16 decides presence. A set value of 0 and an unset field read the same, and
      // HasRenvitoId tells them apart.
      get { if ((_hasBits0 & 16) != 0) { return renvitoId_; } else { return RenvitoIdDefaultValue; } }
      set {
        _hasBits0 |= 16;
        renvitoId_ = value;
      }
    }
    /// <summary>Gets whether the "renvitoId" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRenvitoId {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "renvitoId" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRenvitoId() {
      // Only bit 16 is cleared.
      _hasBits0 &= ~16;
    }

    /// <summary>Field number for the "invalidateGameTokenRequired" field.</summary>
    public const int InvalidateGameTokenRequiredFieldNumber = 29;
    private static readonly bool InvalidateGameTokenRequiredDefaultValue = false;

    private bool invalidateGameTokenRequired_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool InvalidateGameTokenRequired {
      // Bit 32 gates this flag; while it is clear the getter returns false.
      get { if ((_hasBits0 & 32) != 0) { return invalidateGameTokenRequired_; } else { return InvalidateGameTokenRequiredDefaultValue; } }
      set {
        _hasBits0 |= 32;
        invalidateGameTokenRequired_ = value;
      }
    }
    /// <summary>Gets whether the "invalidateGameTokenRequired" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasInvalidateGameTokenRequired {
      get { return (_hasBits0 & 32) != 0; }
    }
    /// <summary>Clears the value of the "invalidateGameTokenRequired" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearInvalidateGameTokenRequired() {
      // Clears bit 32 only.
      _hasBits0 &= ~32;
    }

    /// <summary>Field number for the "epicRunInstallation" field.</summary>
    public const int EpicRunInstallationFieldNumber = 30;
    private static readonly bool EpicRunInstallationDefaultValue = false;

    private bool epicRunInstallation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool EpicRunInstallation {
      // Bit 64 gates this flag, in the same pattern as the other bool fields.
      get { if ((_hasBits0 & 64) != 0) { return epicRunInstallation_; } else { return EpicRunInstallationDefaultValue; } }
      set {
        _hasBits0 |= 64;
        epicRunInstallation_ = value;
      }
    }
    /// <summary>Gets whether the "epicRunInstallation" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasEpicRunInstallation {
      get { return (_hasBits0 & 64) != 0; }
    }
    /// <summary>Clears the value of the "epicRunInstallation" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearEpicRunInstallation() {
      // Clears bit 64 only.
      _hasBits0 &= ~64;
    }

    /// <summary>Field number for the "forceCheckLicensesOnNextLaunch" field.</summary>
    public const int ForceCheckLicensesOnNextLaunchFieldNumber = 31;
    private static readonly bool ForceCheckLicensesOnNextLaunchDefaultValue = false;

    private bool forceCheckLicensesOnNextLaunch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool ForceCheckLicensesOnNextLaunch {
      // Bit 128 gates this flag.
      get { if ((_hasBits0 & 128) != 0) { return forceCheckLicensesOnNextLaunch_; } else { return ForceCheckLicensesOnNextLaunchDefaultValue; } }
      set {
        _hasBits0 |= 128;
        forceCheckLicensesOnNextLaunch_ = value;
      }
    }
    /// <summary>Gets whether the "forceCheckLicensesOnNextLaunch" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasForceCheckLicensesOnNextLaunch {
      get { return (_hasBits0 & 128) != 0; }
    }
    /// <summary>Clears the value of the "forceCheckLicensesOnNextLaunch" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearForceCheckLicensesOnNextLaunch() {
      // Clears bit 128 only.
      _hasBits0 &= ~128;
    }

    /// <summary>Field number for the "installDate" field.</summary>
    public const int InstallDateFieldNumber = 32;
    /// <summary>
    /// Default returned by InstallDate while bit 256 is clear.
    /// </summary>
    private static readonly ulong InstallDateDefaultValue = 0UL;

    private ulong installDate_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong InstallDate {
      // Bit 256 is the ninth and highest bit used in _hasBits0 so far.
      get { if ((_hasBits0 & 256) != 0) { return installDate_; } else { return InstallDateDefaultValue; } }
      set {
        _hasBits0 |= 256;
        installDate_ = value;
      }
    }
    /// <summary>Gets whether the "installDate" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasInstallDate {
      get { return (_hasBits0 & 256) != 0; }
    }
    /// <summary>Clears the value of the "installDate" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearInstallDate() {
      // Clears bit 256 only. The stored ulong stays until overwritten.
      _hasBits0 &= ~256;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A null argument or another type becomes null through as, and the typed Equals returns
      // false for it.
      return Equals(other as DownloadInstallState);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DownloadInstallState other) {
      // Null is never equal to an instance.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The same instance is equal to itself without comparing any fields.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getters, so unset fields compare as their defaults. An unset
      // ManifestSha1 and one set to an empty string are equal here.
      if (ManifestSha1 != other.ManifestSha1) return false;
      if (DownloadingSha1 != other.DownloadingSha1) return false;
      // An unset Version and Version = 0 are equal here, because both getters return 0.
      if (Version != other.Version) return false;
      if (SelectedLanguage != other.SelectedLanguage) return false;
      // List equality compares elements one by one in order. The same licenses in a different
      // order make the messages unequal.
      if(!licenses_.Equals(other.licenses_)) return false;
      if(!installers_.Equals(other.installers_)) return false;
      if(!chunks_.Equals(other.chunks_)) return false;
      if (ShortcutName != other.ShortcutName) return false;
      if(!shortcuts_.Equals(other.shortcuts_)) return false;
      if(!registryEntries_.Equals(other.registryEntries_)) return false;
      if(!languages_.Equals(other.languages_)) return false;
      if(!downloadingLanguages_.Equals(other.downloadingLanguages_)) return false;
      if (PatchRequired != other.PatchRequired) return false;
      if (BytesDownloadedOnPatchStart != other.BytesDownloadedOnPatchStart) return false;
      if (RequiredBytesDownloadedOnPatchStart != other.RequiredBytesDownloadedOnPatchStart) return false;
      if (GameName != other.GameName) return false;
      // object.Equals returns true for two nulls and false when only one side is null. Otherwise
      // it calls ReadmeFiles.Equals.
      if (!object.Equals(ReadmeFiles, other.ReadmeFiles)) return false;
      if (!object.Equals(ManualFiles, other.ManualFiles)) return false;
      if (GameVersion != other.GameVersion) return false;
      if(!installedLanguages_.Equals(other.installedLanguages_)) return false;
      if(!installedAddons_.Equals(other.installedAddons_)) return false;
      if (RenvitoId != other.RenvitoId) return false;
      if (InvalidateGameTokenRequired != other.InvalidateGameTokenRequired) return false;
      if (EpicRunInstallation != other.EpicRunInstallation) return false;
      if (ForceCheckLicensesOnNextLaunch != other.ForceCheckLicensesOnNextLaunch) return false;
      if (InstallDate != other.InstallDate) return false;
      // The static Equals treats two null unknown-field sets as equal, so messages without unknown
      // data compare on their known fields alone.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is present. With XOR, the order in
      // which fields are mixed in doesn't change the result.
      int hash = 1;
      // Only present fields count, through the same Has checks that control writing.
      if (HasManifestSha1) hash ^= ManifestSha1.GetHashCode();
      if (HasDownloadingSha1) hash ^= DownloadingSha1.GetHashCode();
      if (HasVersion) hash ^= Version.GetHashCode();
      if (HasSelectedLanguage) hash ^= SelectedLanguage.GetHashCode();
      // Lists are always mixed in, including empty ones, because they carry no presence state.
      hash ^= licenses_.GetHashCode();
      hash ^= installers_.GetHashCode();
      hash ^= chunks_.GetHashCode();
      if (HasShortcutName) hash ^= ShortcutName.GetHashCode();
      hash ^= shortcuts_.GetHashCode();
      hash ^= registryEntries_.GetHashCode();
      hash ^= languages_.GetHashCode();
      hash ^= downloadingLanguages_.GetHashCode();
      if (HasPatchRequired) hash ^= PatchRequired.GetHashCode();
      if (HasBytesDownloadedOnPatchStart) hash ^= BytesDownloadedOnPatchStart.GetHashCode();
      if (HasRequiredBytesDownloadedOnPatchStart) hash ^= RequiredBytesDownloadedOnPatchStart.GetHashCode();
      if (HasGameName) hash ^= GameName.GetHashCode();
      // The message fields count only when non-null, matching how they are written.
      if (readmeFiles_ != null) hash ^= ReadmeFiles.GetHashCode();
      if (manualFiles_ != null) hash ^= ManualFiles.GetHashCode();
      if (HasGameVersion) hash ^= GameVersion.GetHashCode();
      hash ^= installedLanguages_.GetHashCode();
      hash ^= installedAddons_.GetHashCode();
      if (HasRenvitoId) hash ^= RenvitoId.GetHashCode();
      if (HasInvalidateGameTokenRequired) hash ^= InvalidateGameTokenRequired.GetHashCode();
      if (HasEpicRunInstallation) hash ^= EpicRunInstallation.GetHashCode();
      if (HasForceCheckLicensesOnNextLaunch) hash ^= ForceCheckLicensesOnNextLaunch.GetHashCode();
      if (HasInstallDate) hash ^= InstallDate.GetHashCode();
      // Unknown data adds to the hash only when some was read.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for debugging. The library's diagnostic formatter builds it, and it is
      // the text the debugger display shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the library, which then calls InternalWriteTo below with a write
      // context over the same buffer.
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes present fields in ascending field-number order, each preceded by its tag bytes.
    /// CalculateSize has to count exactly these bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasManifestSha1) {
        // Tag 10 is field 1 times 8 plus wire type 2. A string is written as a length followed by
        // UTF-8 bytes.
        output.WriteRawTag(10);
        output.WriteString(ManifestSha1);
      }
      if (HasVersion) {
        // Tag 16 is field 2 times 8 plus wire type 0, followed by the number as a varint.
        output.WriteRawTag(16);
        output.WriteUInt32(Version);
      }
      if (HasSelectedLanguage) {
        output.WriteRawTag(26);
        output.WriteString(SelectedLanguage);
      }
      // Each list writes one tagged entry per element, and an empty list writes nothing.
      licenses_.WriteTo(ref output, _repeated_licenses_codec);
      installers_.WriteTo(ref output, _repeated_installers_codec);
      chunks_.WriteTo(ref output, _repeated_chunks_codec);
      // DownloadingSha1 is field 10, so it comes after the field-6 chunks. Tag 82 is 10 times 8
      // plus 2.
      if (HasDownloadingSha1) {
        output.WriteRawTag(82);
        output.WriteString(DownloadingSha1);
      }
      if (HasShortcutName) {
        // Tag 90 is field 11 times 8 plus 2.
        output.WriteRawTag(90);
        output.WriteString(ShortcutName);
      }
      shortcuts_.WriteTo(ref output, _repeated_shortcuts_codec);
      registryEntries_.WriteTo(ref output, _repeated_registryEntries_codec);
      languages_.WriteTo(ref output, _repeated_languages_codec);
      downloadingLanguages_.WriteTo(ref output, _repeated_downloadingLanguages_codec);
      if (HasPatchRequired) {
        // Field 19 gives tag 152, which is 128 or more, so it takes two varint bytes. The low
        // seven bits are 24; adding the continuation bit 128 gives 152. The next byte is 152
        // shifted right seven bits, which is 1.
        output.WriteRawTag(152, 1);
        output.WriteBool(PatchRequired);
      }
      if (HasBytesDownloadedOnPatchStart) {
        // Field 20 gives tag 160, written as the bytes 160 and 1 by the same varint split as tag
        // 152.
        output.WriteRawTag(160, 1);
        output.WriteUInt64(BytesDownloadedOnPatchStart);
      }
      if (HasRequiredBytesDownloadedOnPatchStart) {
        output.WriteRawTag(168, 1);
        output.WriteUInt64(RequiredBytesDownloadedOnPatchStart);
      }
      if (HasGameName) {
        // Tag 178,1 is field 22 with wire type 2.
        output.WriteRawTag(178, 1);
        output.WriteString(GameName);
      }
      // Written whenever the reference is non-null. An empty TextFileList still writes its tag and
      // a zero length, so a reader recreates it as present.
      if (readmeFiles_ != null) {
        output.WriteRawTag(186, 1);
        // WriteMessage writes the nested message's length before its bytes, using the nested
        // message's own size computation.
        output.WriteMessage(ReadmeFiles);
      }
      if (manualFiles_ != null) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(ManualFiles);
      }
      if (HasGameVersion) {
        output.WriteRawTag(202, 1);
        output.WriteString(GameVersion);
      }
      installedLanguages_.WriteTo(ref output, _repeated_installedLanguages_codec);
      // Each add-on number is written with its own tag 216,1 and a varint.
      installedAddons_.WriteTo(ref output, _repeated_installedAddons_codec);
      if (HasRenvitoId) {
        // Tag 224,1 is field 28 with wire type 0.
        output.WriteRawTag(224, 1);
        output.WriteUInt32(RenvitoId);
      }
      if (HasInvalidateGameTokenRequired) {
        output.WriteRawTag(232, 1);
        output.WriteBool(InvalidateGameTokenRequired);
      }
      if (HasEpicRunInstallation) {
        output.WriteRawTag(240, 1);
        output.WriteBool(EpicRunInstallation);
      }
      if (HasForceCheckLicensesOnNextLaunch) {
        output.WriteRawTag(248, 1);
        output.WriteBool(ForceCheckLicensesOnNextLaunch);
      }
      if (HasInstallDate) {
        // Field 32 gives tag 256. Its low seven bits are 0, and the continuation bit makes the
        // first byte 128. The second byte is 256 shifted right seven bits, which is 2.
        output.WriteRawTag(128, 2);
        output.WriteUInt64(InstallDate);
      }
      // Unknown fields go last, after every known field, whatever their field numbers are.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Must add up to exactly the bytes InternalWriteTo emits. The library uses this result for
    /// length prefixes of nested messages and for output buffer sizes, so any change to writing
    /// needs the matching change here.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasManifestSha1) {
        // Adds 1 for the single-byte tag of a field numbered 1 to 15, plus the string's length
        // prefix and UTF-8 byte count.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ManifestSha1);
      }
      if (HasDownloadingSha1) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DownloadingSha1);
      }
      if (HasVersion) {
        // Adds 1 tag byte plus the varint width of the number. For example, Version 300 needs 2
        // bytes, so this adds 3.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Version);
      }
      if (HasSelectedLanguage) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SelectedLanguage);
      }
      // List sizes include each element's own tag and length prefix, so an empty list adds 0.
      size += licenses_.CalculateSize(_repeated_licenses_codec);
      size += installers_.CalculateSize(_repeated_installers_codec);
      size += chunks_.CalculateSize(_repeated_chunks_codec);
      if (HasShortcutName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ShortcutName);
      }
      size += shortcuts_.CalculateSize(_repeated_shortcuts_codec);
      size += registryEntries_.CalculateSize(_repeated_registryEntries_codec);
      size += languages_.CalculateSize(_repeated_languages_codec);
      size += downloadingLanguages_.CalculateSize(_repeated_downloadingLanguages_codec);
      if (HasPatchRequired) {
        // Adds 2 tag bytes for field 19 and 1 byte for the bool. A bool varint is always one byte.
        size += 2 + 1;
      }
      if (HasBytesDownloadedOnPatchStart) {
        // Fields numbered 16 and above have two-byte tags, so the count starts at 2 here.
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(BytesDownloadedOnPatchStart);
      }
      if (HasRequiredBytesDownloadedOnPatchStart) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(RequiredBytesDownloadedOnPatchStart);
      }
      if (HasGameName) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(GameName);
      }
      if (readmeFiles_ != null) {
        // Adds 2 tag bytes plus the nested message's length prefix and body.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReadmeFiles);
      }
      if (manualFiles_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ManualFiles);
      }
      if (HasGameVersion) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(GameVersion);
      }
      size += installedLanguages_.CalculateSize(_repeated_installedLanguages_codec);
      size += installedAddons_.CalculateSize(_repeated_installedAddons_codec);
      if (HasRenvitoId) {
        // Adds 2 tag bytes for field 28 plus the varint width of RenvitoId.
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(RenvitoId);
      }
      if (HasInvalidateGameTokenRequired) {
        // Tag 232,1 takes two bytes and the bool value takes one.
        size += 2 + 1;
      }
      if (HasEpicRunInstallation) {
        size += 2 + 1;
      }
      if (HasForceCheckLicensesOnNextLaunch) {
        size += 2 + 1;
      }
      if (HasInstallDate) {
        // Adds two tag bytes for field 32 plus the varint width of the date value, which is up to
        // ten bytes for a ulong.
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(InstallDate);
      }
      if (_unknownFields != null) {
        // Unknown fields report their own tags and values as they were read.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DownloadInstallState other) {
      // Merging null changes nothing.
      if (other == null) {
        return;
      }
      if (other.HasManifestSha1) {
        // Going through the setter marks the field present, even when the merged value is the
        // default.
        ManifestSha1 = other.ManifestSha1;
      }
      if (other.HasDownloadingSha1) {
        DownloadingSha1 = other.DownloadingSha1;
      }
      if (other.HasVersion) {
        Version = other.Version;
      }
      if (other.HasSelectedLanguage) {
        SelectedLanguage = other.SelectedLanguage;
      }
      // Appends rather than replaces. Merging a state with 2 licenses into one with 3 leaves 5,
      // duplicates included.
      licenses_.Add(other.licenses_);
      installers_.Add(other.installers_);
      chunks_.Add(other.chunks_);
      if (other.HasShortcutName) {
        ShortcutName = other.ShortcutName;
      }
      shortcuts_.Add(other.shortcuts_);
      registryEntries_.Add(other.registryEntries_);
      languages_.Add(other.languages_);
      downloadingLanguages_.Add(other.downloadingLanguages_);
      if (other.HasPatchRequired) {
        PatchRequired = other.PatchRequired;
      }
      if (other.HasBytesDownloadedOnPatchStart) {
        BytesDownloadedOnPatchStart = other.BytesDownloadedOnPatchStart;
      }
      if (other.HasRequiredBytesDownloadedOnPatchStart) {
        RequiredBytesDownloadedOnPatchStart = other.RequiredBytesDownloadedOnPatchStart;
      }
      if (other.HasGameName) {
        GameName = other.GameName;
      }
      // If this instance has no TextFileList, an empty one is created first. Other's list is then
      // merged field by field into it, so other's reference is never taken over.
      if (other.readmeFiles_ != null) {
        if (readmeFiles_ == null) {
          ReadmeFiles = new global::Renvito.DownloadInstallState.TextFileList();
        }
        ReadmeFiles.MergeFrom(other.ReadmeFiles);
      }
      if (other.manualFiles_ != null) {
        if (manualFiles_ == null) {
          ManualFiles = new global::Renvito.DownloadInstallState.TextFileList();
        }
        ManualFiles.MergeFrom(other.ManualFiles);
      }
      if (other.HasGameVersion) {
        GameVersion = other.GameVersion;
      }
      installedLanguages_.Add(other.installedLanguages_);
      installedAddons_.Add(other.installedAddons_);
      if (other.HasRenvitoId) {
        RenvitoId = other.RenvitoId;
      }
      if (other.HasInvalidateGameTokenRequired) {
        InvalidateGameTokenRequired = other.InvalidateGameTokenRequired;
      }
      if (other.HasEpicRunInstallation) {
        EpicRunInstallation = other.EpicRunInstallation;
      }
      if (other.HasForceCheckLicensesOnNextLaunch) {
        ForceCheckLicensesOnNextLaunch = other.ForceCheckLicensesOnNextLaunch;
      }
      if (other.HasInstallDate) {
        InstallDate = other.InstallDate;
      }
      // The library combines both unknown-field sets, so unknown data from both sides is kept.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads the rest of the stream into this instance through InternalMergeFrom. Because reading
      // merges, a non-empty instance gets its lists appended and its scalars overwritten.
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Reads tag after tag and sends each one by its exact value, which encodes both the field
    /// number and the wire type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are its wire type, and 4 is end-group. Returning here gives
      // control back to whoever is reading the enclosing group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag without a case is stored here, including a known field number with an
            // unexpected wire type. For example, field 2 sent length-delimited arrives as tag 18,
            // which has no case, so it is kept as unknown.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the same scalar tag appears twice, the later value wins.
            ManifestSha1 = input.ReadString();
            break;
          }
          case 16: {
            Version = input.ReadUInt32();
            break;
          }
          case 26: {
            SelectedLanguage = input.ReadString();
            break;
          }
          case 34: {
            // Each tag-34 occurrence adds one License. Several licenses arrive as several tag-34
            // entries in sequence.
            licenses_.AddEntriesFrom(ref input, _repeated_licenses_codec);
            break;
          }
          case 42: {
            installers_.AddEntriesFrom(ref input, _repeated_installers_codec);
            break;
          }
          case 50: {
            chunks_.AddEntriesFrom(ref input, _repeated_chunks_codec);
            break;
          }
          case 82: {
            // Field 10 can arrive anywhere in the input; reading does not rely on field order.
            DownloadingSha1 = input.ReadString();
            break;
          }
          case 90: {
            ShortcutName = input.ReadString();
            break;
          }
          case 106: {
            shortcuts_.AddEntriesFrom(ref input, _repeated_shortcuts_codec);
            break;
          }
          case 122: {
            registryEntries_.AddEntriesFrom(ref input, _repeated_registryEntries_codec);
            break;
          }
          case 138: {
            languages_.AddEntriesFrom(ref input, _repeated_languages_codec);
            break;
          }
          case 146: {
            downloadingLanguages_.AddEntriesFrom(ref input, _repeated_downloadingLanguages_codec);
            break;
          }
          case 152: {
            // The bool setter also sets bit 2, so any value read becomes present.
            PatchRequired = input.ReadBool();
            break;
          }
          case 160: {
            BytesDownloadedOnPatchStart = input.ReadUInt64();
            break;
          }
          case 168: {
            RequiredBytesDownloadedOnPatchStart = input.ReadUInt64();
            break;
          }
          case 178: {
            GameName = input.ReadString();
            break;
          }
          case 186: {
            // A repeated field-23 entry is merged into the existing TextFileList rather than
            // replacing it.
            if (readmeFiles_ == null) {
              ReadmeFiles = new global::Renvito.DownloadInstallState.TextFileList();
            }
            // ReadMessage reads the length prefix and limits the nested read to that many bytes.
            input.ReadMessage(ReadmeFiles);
            break;
          }
          case 194: {
            // Same create-then-merge step for field 24.
            if (manualFiles_ == null) {
              ManualFiles = new global::Renvito.DownloadInstallState.TextFileList();
            }
            input.ReadMessage(ManualFiles);
            break;
          }
          case 202: {
            GameVersion = input.ReadString();
            break;
          }
          case 210: {
            installedLanguages_.AddEntriesFrom(ref input, _repeated_installedLanguages_codec);
            break;
          }
          // 218 is field 27 with wire type 2, the packed form: one length followed by many
          // varints. 216 is the one-value-per-tag form. AddEntriesFrom reads whichever form
          // arrives.
          case 218:
          case 216: {
            installedAddons_.AddEntriesFrom(ref input, _repeated_installedAddons_codec);
            break;
          }
          case 224: {
            // Reading sets bit 16, so even a 0 read from input counts as present.
            RenvitoId = input.ReadUInt32();
            break;
          }
          case 232: {
            InvalidateGameTokenRequired = input.ReadBool();
            break;
          }
          case 240: {
            EpicRunInstallation = input.ReadBool();
            break;
          }
          case 248: {
            ForceCheckLicensesOnNextLaunch = input.ReadBool();
            break;
          }
          // The two input bytes 128 and 2 decode to the single tag value 256, which is field 32
          // with wire type 0.
          case 256: {
            InstallDate = input.ReadUInt64();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
