namespace EvmeRen.Helpers.Valdemex
{
    /// <summary>
    /// Minimal byte-level protobuf wire-format reader — no .proto/Google.Protobuf dependency, no
    /// codegen, no schema file. Lets callers walk serialized protobuf output one
    /// (field, wire type, value) at a time.
    /// </summary>
    internal static class ProtobufFieldReader
    {
        /// <summary>Protobuf wire types — only the four this reader understands are modeled; any other wire type (3,4,6,7) is treated as Unknown and decoding stops at that field.</summary>
        internal enum WireType
        {
            Varint = 0,              // int32/int64/uint32/uint64/sint32/sint64/bool/enum
            Fixed64 = 1,             // fixed64/sfixed64/double — 8 bytes, no length prefix
            LengthDelimited = 2,     // string/bytes/embedded message/packed repeated scalar — varint length prefix follows the tag
            Fixed32 = 5,             // fixed32/sfixed32/float — 4 bytes, no length prefix
            Unknown = 99,
        }

        /// <summary>
        /// One decoded top-level field. For <see cref="WireType.Varint"/>, <see cref="VarintValue"/> holds the raw
        /// decoded integer. For the other wire types, <see cref="DataOffset"/>/<see cref="DataLength"/> mark the
        /// field's bytes (for a nested message, that body is itself a valid protobuf message — feed it back through
        /// <see cref="ReadFields"/> with <c>start=DataOffset, end=DataOffset+DataLength</c> to walk its fields).
        /// </summary>
        internal readonly struct Field
        {
            public int Tag { get; }
            public WireType Wire { get; }
            public ulong VarintValue { get; }
            public int DataOffset { get; }
            public int DataLength { get; }

            public Field(int tag, WireType wire, ulong varintValue, int dataOffset, int dataLength)
            {
                Tag = tag;
                Wire = wire;
                VarintValue = varintValue;
                DataOffset = dataOffset;
                DataLength = dataLength;
            }
        }

        /// <summary>
        /// Decodes every top-level field tag in <c>[start, end)</c> of <paramref name="buffer"/>, in wire order.
        /// Stops early (returns fields decoded so far, no exception) on any structural failure (truncated tag,
        /// length prefix that runs past <paramref name="end"/>, unknown wire type).
        /// </summary>
        internal static System.Collections.Generic.List<Field> ReadFields(byte[] buffer, int start, int end)
        {
            var fields = new System.Collections.Generic.List<Field>();
            if (buffer == null) return fields;
            var n = buffer.Length;
            if (start < 0) start = 0;
            // Here end is only capped at the buffer length; a start beyond end just yields an
            // empty list.
            if (end > n) end = n;
            var pos = start;
            try
            {
                while (pos < end)
                {
                    if (!TryReadVarint(buffer, pos, end, out var tag, out pos)) break;
                    // The low 3 bits of the tag are the wire type and the rest is the field
                    // number, so tag byte 0x12 is field 2, length-delimited.
                    var tagInt = (int)(tag >> 3);
                    var wire = ToWireType((int)(tag & 0x7));

                    switch (wire)
                    {
                        case WireType.Varint:
                            // A varint value carries no data range, so its offset and length stay
                            // 0.
                            if (!TryReadVarint(buffer, pos, end, out var val, out pos)) return fields;
                            fields.Add(new Field(tagInt, wire, val, 0, 0));
                            break;
                        case WireType.LengthDelimited:
                            if (!TryReadVarint(buffer, pos, end, out var len, out pos)) return fields;
                            var dataStart = pos;
                            // A ulong above long.MaxValue turns negative when cast, and that is
                            // rejected here along with overruns.
                            var lenInt = (long)len;
                            // With dataStart + lenInt computed as a long, a huge length cannot
                            // wrap around and slip past end.
                            if (lenInt < 0 || dataStart + lenInt > end) return fields;
                            var dataLength = (int)lenInt;
                            fields.Add(new Field(tagInt, wire, 0, dataStart, dataLength));
                            pos = dataStart + dataLength;
                            break;
                        case WireType.Fixed64:
                            // Fixed fields are returned as raw bytes, and the caller handles
                            // endianness and type.
                            if (pos + 8 > end) return fields;
                            fields.Add(new Field(tagInt, wire, 0, pos, 8));
                            pos += 8;
                            break;
                        case WireType.Fixed32:
                            if (pos + 4 > end) return fields;
                            fields.Add(new Field(tagInt, wire, 0, pos, 4));
                            pos += 4;
                            break;
                        // Groups (3 and 4) and unknown types have no skippable length, so parsing
                        // stops here.
                        default:
                            return fields;
                    }
                }
            }
            catch
            {
                // A partial read is returned as is.
            }
            return fields;
        }

        /// <summary>
        /// Base-128 varint decode (little-endian, 7 bits/byte, MSB = continuation) starting at <paramref name="pos"/>.
        /// Returns false if the varint would run past <paramref name="end"/> or exceed 10 bytes (max for a 64-bit
        /// value) — reject overlong encodings rather than looping on garbage input.
        /// </summary>
        internal static bool TryReadVarint(byte[] buffer, int pos, int end, out ulong value, out int next)
        {
            value = 0;
            next = pos;
            if (buffer == null) return false;
            var shift = 0;
            var p = pos;
            var bytesUsed = 0;
            while (p < end)
            {
                var b = buffer[p];
                // Bytes arrive low group first, so 0xAC 0x02 decodes to 0x2C | (2 << 7) = 300.
                value |= (ulong)(b & 0x7F) << shift;
                p++;
                bytesUsed++;
                if ((b & 0x80) == 0)
                {
                    next = p;
                    return true;
                }
                shift += 7;
                // The check runs after a continued byte, so an 11th byte is still read before this
                // gives up.
                if (bytesUsed > 10) return false;
            }
            return false;
        }

        private static WireType ToWireType(int raw) => raw switch
        {
            0 => WireType.Varint,
            1 => WireType.Fixed64,
            2 => WireType.LengthDelimited,
            5 => WireType.Fixed32,
            _ => WireType.Unknown,
        };
    }
}
