/*
 * A Google.Protobuf message class with nine optional fields that records whether each field was
 * set and converts itself to and from the binary wire format. Numeric and enum fields keep their
 * presence in bits of _hasBits0, while string fields use null for "not set", and every getter
 * falls back to a field default when the field is absent. Parsing goes through Parser or
 * MergeFrom(CodedInputStream), which reach InternalMergeFrom. Writing goes through WriteTo, which
 * reaches InternalWriteTo, and CalculateSize must agree byte for byte with what InternalWriteTo
 * emits. Presence, not value, decides what is written, hashed and merged, so a field explicitly
 * set to its default is still sent.
 */
#pragma warning disable 1591, 0612, 3021, 8981

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Renvito {
  namespace Statistics {

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed partial class DecompressSliceErrorObjectData : pb::IMessage<DecompressSliceErrorObjectData>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Shared stateless parser whose factory yields a fresh empty instance for each parse, so
        /// parsed messages never share field state.
        /// </summary>
        private static readonly pb::MessageParser<DecompressSliceErrorObjectData> _parser = new pb::MessageParser<DecompressSliceErrorObjectData>(() => new DecompressSliceErrorObjectData());
        /// <summary>
        /// Holds tags the parser did not recognize, so they are written back out, merged and
        /// compared in Equals; stays null until such a tag is read or merged in.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for the non-string fields: 1 ProductId, 2 SliceOffsetInFile, 4 SliceSize,
        /// 8 CompressionMethod, 16 ErrorCode, 32 Source. For example, setting ProductId and then
        /// SliceSize gives 1 | 4 = 5.
        /// </summary>
        private int _hasBits0;

        /// <summary>
        /// Entry point for reading a message from bytes or streams, for example
        /// Parser.ParseFrom(bytes).
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static pb::MessageParser<DecompressSliceErrorObjectData> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static pb::Reflection.MessageDescriptor Descriptor {
          // Index 7 into the message types of the statistics file descriptor; it has to match this
          // message's position there, or reflection and JSON formatting would describe it with
          // another message's schema.
          get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[7]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pb::Reflection.MessageDescriptor pb::IMessage.Descriptor {
          // Explicit IMessage member that forwards to the static descriptor, so all instances
          // report the same one.
          get { return Descriptor; }
        }

        /// <summary>
        /// A new message has every field unset: no presence bits, null strings and no unknown
        /// fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DecompressSliceErrorObjectData() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DecompressSliceErrorObjectData(DecompressSliceErrorObjectData other) : this() {
          // Copying the bit mask along with the backing fields keeps presence identical. Strings
          // are immutable, so sharing their references is enough, whereas the unknown-field set is
          // cloned so that a later merge into one copy does not show up in the other.
          _hasBits0 = other._hasBits0;
          productId_ = other.productId_;
          manifestSHA1_ = other.manifestSHA1_;
          filePath_ = other.filePath_;
          sliceOffsetInFile_ = other.sliceOffsetInFile_;
          sliceSize_ = other.sliceSize_;
          compressionMethod_ = other.compressionMethod_;
          errorCode_ = other.errorCode_;
          source_ = other.source_;
          sliceFilename_ = other.sliceFilename_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DecompressSliceErrorObjectData Clone() {
          // Goes through the copy constructor, so presence flags and unknown fields are carried
          // over too.
          return new DecompressSliceErrorObjectData(this);
        }

        /// <summary>Field number for the "product_id" field.</summary>
        public const int ProductIdFieldNumber = 1;
        /// <summary>
        /// Returned by the getter whenever bit 1 is clear, even if productId_ still holds an older
        /// value.
        /// </summary>
        private readonly static uint ProductIdDefaultValue = 0;

        private uint productId_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint ProductId {
          // Presence is read from the bit, not the value, so an explicit 0 and an unset field read
          // the same here but differ in HasProductId and on the wire.
          get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return ProductIdDefaultValue; } }
          set {
            // Setting any value, including 0, marks the field present so it will be serialized and
            // merged.
            _hasBits0 |= 1;
            productId_ = value;
          }
        }
        /// <summary>Gets whether the "product_id" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasProductId {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "product_id" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearProductId() {
          // Only the bit is cleared. productId_ keeps its old value, which stays hidden because
          // the getter checks the bit first. With _hasBits0 = 5 this leaves 4.
          _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "manifest_SHA1" field.</summary>
        public const int ManifestSHA1FieldNumber = 2;
        /// <summary>
        /// Returned while manifestSHA1_ is null.
        /// </summary>
        private readonly static string ManifestSHA1DefaultValue = "";

        /// <summary>
        /// Null means not set; an empty string is a set value and is distinct from absence.
        /// </summary>
        private string manifestSHA1_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ManifestSHA1 {
          get { return manifestSHA1_ ?? ManifestSHA1DefaultValue; }
          set {
            // Null is rejected with an exception, so ClearManifestSHA1 is the only way back to the
            // unset state.
            manifestSHA1_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "manifest_SHA1" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasManifestSHA1 {
          get { return manifestSHA1_ != null; }
        }
        /// <summary>Clears the value of the "manifest_SHA1" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearManifestSHA1() {
          manifestSHA1_ = null;
        }

        /// <summary>Field number for the "file_path" field.</summary>
        public const int FilePathFieldNumber = 3;
        private readonly static string FilePathDefaultValue = "";

        /// <summary>
        /// Uses the same null-as-absence scheme as ManifestSHA1.
        /// </summary>
        private string filePath_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string FilePath {
          get { return filePath_ ?? FilePathDefaultValue; }
          set {
            filePath_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "file_path" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasFilePath {
          get { return filePath_ != null; }
        }
        /// <summary>Clears the value of the "file_path" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearFilePath() {
          filePath_ = null;
        }

        /// <summary>Field number for the "slice_offset_in_file" field.</summary>
        public const int SliceOffsetInFileFieldNumber = 4;
        private readonly static uint SliceOffsetInFileDefaultValue = 0;

        private uint sliceOffsetInFile_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint SliceOffsetInFile {
          // Guarded by bit 2. SliceSize, CompressionMethod, ErrorCode and Source follow the same
          // pattern with bits 4, 8, 16 and 32.
          get { if ((_hasBits0 & 2) != 0) { return sliceOffsetInFile_; } else { return SliceOffsetInFileDefaultValue; } }
          set {
            _hasBits0 |= 2;
            sliceOffsetInFile_ = value;
          }
        }
        /// <summary>Gets whether the "slice_offset_in_file" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSliceOffsetInFile {
          get { return (_hasBits0 & 2) != 0; }
        }
        /// <summary>Clears the value of the "slice_offset_in_file" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSliceOffsetInFile() {
          // Clears bit 2 only; the stale offset stays in the backing field but is masked by the
          // getter.
          _hasBits0 &= ~2;
        }

        /// <summary>Field number for the "slice_size" field.</summary>
        public const int SliceSizeFieldNumber = 5;
        private readonly static uint SliceSizeDefaultValue = 0;

        private uint sliceSize_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint SliceSize {
          get { if ((_hasBits0 & 4) != 0) { return sliceSize_; } else { return SliceSizeDefaultValue; } }
          set {
            _hasBits0 |= 4;
            sliceSize_ = value;
          }
        }
        /// <summary>Gets whether the "slice_size" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSliceSize {
          get { return (_hasBits0 & 4) != 0; }
        }
        /// <summary>Clears the value of the "slice_size" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSliceSize() {
          _hasBits0 &= ~4;
        }

        /// <summary>Field number for the "compression_method" field.</summary>
        public const int CompressionMethodFieldNumber = 6;
        /// <summary>
        /// The default is None, numeric value 1, so an unset CompressionMethod reads as None even
        /// though the backing field starts at the enum's zero value.
        /// </summary>
        private readonly static global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.CompressionMethod CompressionMethodDefaultValue = global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.CompressionMethod.None;

        private global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.CompressionMethod compressionMethod_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.CompressionMethod CompressionMethod {
          get { if ((_hasBits0 & 8) != 0) { return compressionMethod_; } else { return CompressionMethodDefaultValue; } }
          set {
            _hasBits0 |= 8;
            compressionMethod_ = value;
          }
        }
        /// <summary>Gets whether the "compression_method" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasCompressionMethod {
          get { return (_hasBits0 & 8) != 0; }
        }
        /// <summary>Clears the value of the "compression_method" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearCompressionMethod() {
          _hasBits0 &= ~8;
        }

        /// <summary>Field number for the "error_code" field.</summary>
        public const int ErrorCodeFieldNumber = 7;
        private readonly static int ErrorCodeDefaultValue = 0;

        /// <summary>
        /// Signed 32-bit field. A negative value costs ten bytes on the wire (see CalculateSize).
        /// </summary>
        private int errorCode_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int ErrorCode {
          get { if ((_hasBits0 & 16) != 0) { return errorCode_; } else { return ErrorCodeDefaultValue; } }
          set {
            _hasBits0 |= 16;
            errorCode_ = value;
          }
        }
        /// <summary>Gets whether the "error_code" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasErrorCode {
          get { return (_hasBits0 & 16) != 0; }
        }
        /// <summary>Clears the value of the "error_code" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearErrorCode() {
          _hasBits0 &= ~16;
        }

        /// <summary>Field number for the "source" field.</summary>
        public const int SourceFieldNumber = 8;
        /// <summary>
        /// Retail, value 1, is returned whenever bit 32 is clear.
        /// </summary>
        private readonly static global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.Source SourceDefaultValue = global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.Source.Retail;

        private global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.Source source_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.Source Source {
          get { if ((_hasBits0 & 32) != 0) { return source_; } else { return SourceDefaultValue; } }
          set {
            _hasBits0 |= 32;
            source_ = value;
          }
        }
        /// <summary>Gets whether the "source" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSource {
          get { return (_hasBits0 & 32) != 0; }
        }
        /// <summary>Clears the value of the "source" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSource() {
          _hasBits0 &= ~32;
        }

        /// <summary>Field number for the "slice_filename" field.</summary>
        public const int SliceFilenameFieldNumber = 9;
        private readonly static string SliceFilenameDefaultValue = "";

        /// <summary>
        /// Uses the same null-as-absence scheme as the other string fields.
        /// </summary>
        private string sliceFilename_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SliceFilename {
          get { return sliceFilename_ ?? SliceFilenameDefaultValue; }
          set {
            sliceFilename_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "slice_filename" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSliceFilename {
          get { return sliceFilename_ != null; }
        }
        /// <summary>Clears the value of the "slice_filename" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSliceFilename() {
          sliceFilename_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          // An object of another type becomes null through "as" and so compares unequal.
          return Equals(other as DecompressSliceErrorObjectData);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(DecompressSliceErrorObjectData other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Compares through the getters, so an unset field and one explicitly set to its default
          // compare equal; presence itself is not compared.
          if (ProductId != other.ProductId) return false;
          if (ManifestSHA1 != other.ManifestSHA1) return false;
          if (FilePath != other.FilePath) return false;
          if (SliceOffsetInFile != other.SliceOffsetInFile) return false;
          if (SliceSize != other.SliceSize) return false;
          if (CompressionMethod != other.CompressionMethod) return false;
          if (ErrorCode != other.ErrorCode) return false;
          if (Source != other.Source) return false;
          if (SliceFilename != other.SliceFilename) return false;
          // Unknown fields take part as well. The two-argument call resolves to object.Equals, so
          // two null sets count as equal.
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          // Starts from 1 and XORs in the hash of each present field only, so absent fields leave
          // it unchanged, and the result does not depend on field order.
          int hash = 1;
          if (HasProductId) hash ^= ProductId.GetHashCode();
          if (HasManifestSHA1) hash ^= ManifestSHA1.GetHashCode();
          if (HasFilePath) hash ^= FilePath.GetHashCode();
          if (HasSliceOffsetInFile) hash ^= SliceOffsetInFile.GetHashCode();
          if (HasSliceSize) hash ^= SliceSize.GetHashCode();
          if (HasCompressionMethod) hash ^= CompressionMethod.GetHashCode();
          if (HasErrorCode) hash ^= ErrorCode.GetHashCode();
          if (HasSource) hash ^= Source.GetHashCode();
          if (HasSliceFilename) hash ^= SliceFilename.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          // Renders the message as JSON through JsonFormatter's diagnostic mode; the
          // DebuggerDisplay attribute on the class shows the same text.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // WriteRawMessage calls back into InternalWriteTo below; no length prefix is written for
          // this message itself.
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Each tag is the field number times 8 plus the wire type: ProductId is 1*8+0 = 8
          // (varint), and ManifestSHA1 is 2*8+2 = 18 (length-delimited). Fields are written in
          // field-number order, and each only when present.
          if (HasProductId) {
            output.WriteRawTag(8);
            output.WriteUInt32(ProductId);
          }
          if (HasManifestSHA1) {
            output.WriteRawTag(18);
            output.WriteString(ManifestSHA1);
          }
          if (HasFilePath) {
            output.WriteRawTag(26);
            output.WriteString(FilePath);
          }
          if (HasSliceOffsetInFile) {
            output.WriteRawTag(32);
            output.WriteUInt32(SliceOffsetInFile);
          }
          if (HasSliceSize) {
            output.WriteRawTag(40);
            output.WriteUInt32(SliceSize);
          }
          if (HasCompressionMethod) {
            output.WriteRawTag(48);
            // Enums go out as their integer value, so None is written as 1.
            output.WriteEnum((int) CompressionMethod);
          }
          if (HasErrorCode) {
            output.WriteRawTag(56);
            output.WriteInt32(ErrorCode);
          }
          if (HasSource) {
            output.WriteRawTag(64);
            output.WriteEnum((int) Source);
          }
          if (HasSliceFilename) {
            // SliceFilename is field 9, length-delimited: 9*8+2 = 74.
            output.WriteRawTag(74);
            output.WriteString(SliceFilename);
          }
          // Unrecognized fields captured during parsing are written last, after every known field.
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          // Must match InternalWriteTo field for field. Every tag here fits in one byte because
          // all field numbers are below 16, hence the constant 1 added per field.
          int size = 0;
          if (HasProductId) {
            // Example: ProductId = 300 is a two-byte varint, so this adds 1 + 2 = 3.
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProductId);
          }
          if (HasManifestSHA1) {
            // String size includes the length prefix over the UTF-8 bytes. "abc" costs 1 length
            // byte plus 3 data bytes, so this adds 1 + 4 = 5.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ManifestSHA1);
          }
          if (HasFilePath) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(FilePath);
          }
          if (HasSliceOffsetInFile) {
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SliceOffsetInFile);
          }
          if (HasSliceSize) {
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SliceSize);
          }
          if (HasCompressionMethod) {
            size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) CompressionMethod);
          }
          if (HasErrorCode) {
            // Negative error codes are sign-extended to 64 bits on the wire, so -1 costs 10 bytes
            // and this adds 11.
            size += 1 + pb::CodedOutputStream.ComputeInt32Size(ErrorCode);
          }
          if (HasSource) {
            size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Source);
          }
          if (HasSliceFilename) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(SliceFilename);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(DecompressSliceErrorObjectData other) {
          // Merging from null leaves this message unchanged.
          if (other == null) {
            return;
          }
          // Only fields present in other overwrite this message. Fields absent there keep their
          // current values, and a field that other explicitly set to its default still overwrites.
          if (other.HasProductId) {
            ProductId = other.ProductId;
          }
          if (other.HasManifestSHA1) {
            ManifestSHA1 = other.ManifestSHA1;
          }
          if (other.HasFilePath) {
            FilePath = other.FilePath;
          }
          if (other.HasSliceOffsetInFile) {
            SliceOffsetInFile = other.SliceOffsetInFile;
          }
          if (other.HasSliceSize) {
            SliceSize = other.SliceSize;
          }
          if (other.HasCompressionMethod) {
            CompressionMethod = other.CompressionMethod;
          }
          if (other.HasErrorCode) {
            ErrorCode = other.ErrorCode;
          }
          if (other.HasSource) {
            Source = other.Source;
          }
          if (other.HasSliceFilename) {
            SliceFilename = other.SliceFilename;
          }
          // Unknown fields from both messages are combined rather than replaced.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // ReadRawMessage drives InternalMergeFrom. It merges into the existing state, so reading
          // into a used instance keeps any field the input does not carry.
          input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // ReadTag returns 0 at the end of input, which ends the loop. A field that appears more
          // than once keeps the last value read, because each case simply calls the setter.
          while ((tag = input.ReadTag()) != 0) {
            // The low three bits are the wire type, and 4 marks the end of a group that an
            // enclosing message opened.
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
              default:
                // Any tag not matched below goes here, including a known field number with an
                // unexpected wire type. For example, field 1 sent length-delimited has tag 10 and
                // is kept as unknown.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 8: {
                ProductId = input.ReadUInt32();
                break;
              }
              case 18: {
                ManifestSHA1 = input.ReadString();
                break;
              }
              case 26: {
                FilePath = input.ReadString();
                break;
              }
              case 32: {
                SliceOffsetInFile = input.ReadUInt32();
                break;
              }
              case 40: {
                SliceSize = input.ReadUInt32();
                break;
              }
              case 48: {
                // The integer read is cast without checking it against the enum, so a number
                // outside 1 to 4 is stored, marks the field present and is later written back
                // unchanged.
                CompressionMethod = (global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.CompressionMethod) input.ReadEnum();
                break;
              }
              case 56: {
                ErrorCode = input.ReadInt32();
                break;
              }
              case 64: {
                // As with CompressionMethod, any number read is kept; only 1 and 2 have names.
                Source = (global::Renvito.Statistics.DecompressSliceErrorObjectData.Types.Source) input.ReadEnum();
                break;
              }
              case 74: {
                SliceFilename = input.ReadString();
                break;
              }
            }
          }
        }

        #region Nested types
        /// <summary>Container for nested types declared in the DecompressSliceErrorObjectData message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static partial class Types {
        /// <summary>
        /// Values start at 1 and there is no zero member. The OriginalName strings are the schema
        /// names that JSON formatting and reflection use.
        /// </summary>
        public enum CompressionMethod {
            [pbr::OriginalName("NONE")] None = 1,
            [pbr::OriginalName("ZIP")] Zip = 2,
            [pbr::OriginalName("LZHAM")] Lzham = 3,
            [pbr::OriginalName("ZSTD")] Zstd = 4,
          }

        /// <summary>
        /// Also starts at 1, and Retail doubles as the field's default.
        /// </summary>
        public enum Source {
            [pbr::OriginalName("RETAIL")] Retail = 1,
            [pbr::OriginalName("DOWNLOAD")] Download = 2,
          }

        }
        #endregion

      }

  }
}
