using System;

namespace SOLNOTEC.Support
{
    public static partial class SOLNOTECPem
    {
        /// <summary>
        /// Forward-only DER walker: open enters a constructed element, next takes the value of
        /// the next element, skip passes one. Truncated or malformed data throws FormatException.
        /// </summary>
        private sealed partial class Reader
        {
            /// <summary>
            /// Enters the constructed element with this tag: the position moves to its content.
            /// </summary>
            public void open(int tag)
            {
                header(tag);
            }

            /// <summary>
            /// Value bytes of the next element, whatever its tag; an INTEGER loses its sign zero.
            /// </summary>
            public byte[] next()
            {
                return value(-1);
            }

            /// <summary>
            /// Value bytes of the next element, which must carry this tag.
            /// </summary>
            public byte[] next(int tag)
            {
                return value(tag);
            }

            /// <summary>
            /// Passes the next element.
            /// </summary>
            public void skip()
            {
                int size = header(-1);
                pos = pos + size;
            }

            private byte[] value(int tag)
            {
                int found = data.Length > pos ? data[pos] : -1;
                int size = header(tag);
                // {0x00,0x9A} in an INTEGER reads as {0x9A}; rsaKey pads again where needed.
                int lead = (found == 2 && size > 1 && data[pos] == 0) ? 1 : 0;
                byte[] result = new byte[size - lead];
                Buffer.BlockCopy(data, pos + lead, result, 0, result.Length);
                pos = pos + size;
                return result;
            }

            /// <summary>
            /// Reads tag and length (a tag below zero takes any), leaves the position at the
            /// content and returns its length.
            /// </summary>
            private int header(int tag)
            {
                int found = read();
                if (tag >= 0 && found != tag)
                {
                    throw new FormatException("DER tag 0x" + found.ToString("X2") + " where 0x" + tag.ToString("X2") + " was expected");
                }
                int size = read();
                // Long form: 0x82 0x01 0x2C is 300. Indefinite lengths are not DER.
                if ((size & 0x80) != 0)
                {
                    int count = size & 0x7F;
                    if (count == 0 || count > 3) { throw new FormatException("DER length of " + count + " bytes"); }
                    size = 0;
                    for (int i = 0; i < count; i++)
                    {
                        size = (size << 8) | read();
                    }
                }
                if (size > data.Length - pos) { throw new FormatException("DER truncated"); }
                return size;
            }

            private int read()
            {
                if (pos >= data.Length) { throw new FormatException("DER truncated"); }
                pos = pos + 1;
                return data[pos - 1];
            }
        }
    }
}
