using System;
using System.IO;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Builds one protobuf message (wire format), field by field, in call order.
    /// </summary>
    public class SOLNOTECProtoWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        // Varint field; a negative value takes ten bytes, as protobuf int32 does.
        public SOLNOTECProtoWriter integer(int field, long value)
        {
            SOLNOTECProto.writeVarint(this.stream, (ulong)field << 3);
            SOLNOTECProto.writeVarint(this.stream, (ulong)value);
            return this;
        }

        public SOLNOTECProtoWriter text(int field, string value)
        {
            return this.bytes(field, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public SOLNOTECProtoWriter message(int field, SOLNOTECProtoWriter value)
        {
            return this.bytes(field, value.toArray());
        }

        public SOLNOTECProtoWriter bytes(int field, byte[] value)
        {
            value = value ?? new byte[0];
            SOLNOTECProto.writeVarint(this.stream, ((ulong)field << 3) | 2);
            SOLNOTECProto.writeVarint(this.stream, (ulong)value.Length);
            this.stream.Write(value, 0, value.Length);
            return this;
        }

        public byte[] toArray()
        {
            return this.stream.ToArray();
        }
    }
}
