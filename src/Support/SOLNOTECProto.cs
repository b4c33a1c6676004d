/*
 * Parses protobuf wire bytes into a flat list of field entries and offers typed getters over that
 * list, plus a one-line dump for console output. tryParse is the only way to build a filled
 * instance; message() parses nested bytes lazily, each time it is called. writeVarint is the
 * matching encoder for varints, used by writers elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Read-only view of one protobuf message (wire format): varint, 64-bit, length-delimited and
    /// 32-bit fields. Absent fields read as 0, false, null or an empty message.
    /// </summary>
    public class SOLNOTECProto
    {
        /// <summary>
        /// Entries are kept in wire order with duplicates. Varint, 64-bit and 32-bit values are
        /// stored as ulong, and length-delimited values as byte arrays.
        /// </summary>
        private readonly List<KeyValuePair<int, object>> fields = new List<KeyValuePair<int, object>>();

        /// <summary>
        /// The private constructor means an instance comes only from tryParse or from the empty
        /// fallback in message.
        /// </summary>
        private SOLNOTECProto() { }

        // Null when the bytes are not a well-formed message.
        public static SOLNOTECProto tryParse(byte[] data)
        {
            if (data == null) return null;
            var proto = new SOLNOTECProto();
            int pos = 0;
            while (pos < data.Length)
            {
                ulong key;
                // The key packs the field number above three wire-type bits. For example, key 82
                // gives field 10 with wire type 2.
                if (!SOLNOTECProto.readVarint(data, ref pos, out key)) return null;
                int field = (int)(key >> 3);
                // Field 0 is invalid. A huge key whose shifted value overflows int comes out
                // non-positive and is also rejected.
                if (field <= 0) return null;
                switch ((int)(key & 7))
                {
                    case 0:
                        ulong value;
                        if (!SOLNOTECProto.readVarint(data, ref pos, out value)) return null;
                        proto.fields.Add(new KeyValuePair<int, object>(field, value));
                        break;
                    case 1:
                        if (pos + 8 > data.Length) return null;
                        // The 8 bytes are read with BitConverter and stored as one ulong.
                        proto.fields.Add(new KeyValuePair<int, object>(field, BitConverter.ToUInt64(data, pos)));
                        pos += 8;
                        break;
                    case 2:
                        ulong size;
                        // The size is compared as ulong against the bytes left, so an oversized
                        // length cannot overflow. With 10 bytes, pos 3 and size 8, 8 is greater
                        // than 7 and parsing returns null.
                        if (!SOLNOTECProto.readVarint(data, ref pos, out size) || size > (ulong)(data.Length - pos)) return null;
                        var bytes = new byte[size];
                        Buffer.BlockCopy(data, pos, bytes, 0, (int)size);
                        proto.fields.Add(new KeyValuePair<int, object>(field, bytes));
                        pos += (int)size;
                        break;
                    case 5:
                        if (pos + 4 > data.Length) return null;
                        // The 32-bit value is widened to ulong so that integer and flag read it
                        // the same way as a varint.
                        proto.fields.Add(new KeyValuePair<int, object>(field, (ulong)BitConverter.ToUInt32(data, pos)));
                        pos += 4;
                        break;
                    // Wire types 3 and 4 (groups) and 6 and 7 are rejected, so the whole message
                    // parses as null.
                    default:
                        return null;
                }
            }
            return proto;
        }

        public bool has(int field)
        {
            return this.find(field) != null;
        }

        // The nested message in a length-delimited field; empty when absent or malformed.
        public SOLNOTECProto message(int field)
        {
            // This never returns null, so chained reads such as message(40).bytes(1) are safe to
            // write even when the field is missing.
            return SOLNOTECProto.tryParse(this.bytes(field)) ?? new SOLNOTECProto();
        }

        public int integer(int field)
        {
            object value = this.find(field);
            // The value is truncated to int. A negative int32 sent as ten 0xFF-style bytes reads
            // back as -1, and a length-delimited field reads as 0.
            return value is ulong ? (int)(ulong)value : 0;
        }

        public string text(int field)
        {
            byte[] value = this.bytes(field);
            // Null means the field is absent, while a present empty field gives an empty string.
            return value == null ? null : Encoding.UTF8.GetString(value);
        }

        // The raw bytes of a length-delimited field; null when absent.
        public byte[] bytes(int field)
        {
            return this.find(field) as byte[];
        }

        public bool flag(int field)
        {
            // Any non-zero value counts as true, including values whose low 32 bits truncate to 0
            // only if the full value is non-zero in those bits.
            return this.integer(field) != 0;
        }

        // The last occurrence wins, as protobuf merges repeated scalar fields.
        private object find(int field)
        {
            for (int i = this.fields.Count - 1; i >= 0; i--) if (this.fields[i].Key == field) return this.fields[i].Value;
            return null;
        }

        // One line for the console, e.g. {1: 2, 2: 200, 11: {}}.
        public override string ToString()
        {
            var line = new StringBuilder("{");
            foreach (var field in this.fields)
            {
                if (line.Length > 1) line.Append(", ");
                line.Append(field.Key).Append(": ");
                byte[] bytes = field.Value as byte[];
                // Scalar values print as their decimal ulong value.
                if (bytes == null) { line.Append(field.Value); continue; }
                SOLNOTECProto nested = SOLNOTECProto.tryParse(bytes);
                // Text is tried before nested parsing, so bytes that would also parse as a message
                // are shown quoted.
                if (SOLNOTECProto.printable(bytes)) line.Append('"').Append(Encoding.UTF8.GetString(bytes)).Append('"');
                else if (nested != null) line.Append(nested);
                else line.Append(BitConverter.ToString(bytes));
            }
            return line.Append('}').ToString();
        }

        private static bool printable(byte[] bytes)
        {
            // An empty value is not treated as text, so it falls through to nested parsing. That
            // parse succeeds with no fields and prints as {}.
            if (bytes.Length == 0) return false;
            // Only control bytes other than tab disqualify a value. Bytes of 0x80 and above pass,
            // and invalid UTF-8 then shows as replacement characters.
            foreach (byte b in bytes) if (b < 0x20 && b != '\t') return false;
            return true;
        }

        public static void writeVarint(Stream stream, ulong value)
        {
            // Each byte carries 7 bits, low bits first, with the high bit set while more follow.
            // For 300, the bytes are 0xAC then 0x02.
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        private static bool readVarint(byte[] data, ref int pos, out ulong value)
        {
            value = 0;
            // At most ten bytes are read, by the shift limit. It returns false when the data ends
            // or no byte clears its high bit.
            for (int shift = 0; shift < 64 && pos < data.Length; shift += 7)
            {
                byte b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return true;
            }
            return false;
        }
    }
}
