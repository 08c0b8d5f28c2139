using System;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// A cursor over a byte array; the static helpers return new cursors on the same array.
    /// </summary>
    internal sealed class MessageBuffer
    {
        // one char a byte, so string lengths and byte offsets agree
        private static Encoding s_textEncoding = Encoding.Latin1;

        /// <summary>
        /// Cursors made by Copy, Next, Advance and IndexOf share this array and never copy it.
        /// </summary>
        private byte[] m_buffer;
        private int m_offset;

        private MessageBuffer(byte[] buffer, int offset)
        {
            m_buffer = buffer;
            // An offset past the end is clamped to the end, so Next and Advance can run off the
            // end without throwing. Negative offsets are not clamped.
            m_offset = (offset > buffer.Length) ? buffer.Length : offset;
        }

        /// <summary>
        /// A cursor at the start of data.
        /// </summary>
        public static explicit operator MessageBuffer(byte[] data)
        {
            return new MessageBuffer(data, 0);
        }

        /// <summary>
        /// The whole array.
        /// </summary>
        public byte[] Buffer
        {
            get { return m_buffer; }
        }

        /// <summary>
        /// The offset of the cursor.
        /// </summary>
        public int Offset
        {
            get { return m_offset; }
        }

        /// <summary>
        /// The bytes left from the cursor.
        /// </summary>
        public int Remaining
        {
            get { return m_buffer.Length - m_offset; }
        }

        /// <summary>
        /// true at the end of the array.
        /// </summary>
        public bool AtEnd
        {
            get { return m_offset >= m_buffer.Length; }
        }

        /// <summary>
        /// The byte at the cursor, 0 at the end.
        /// </summary>
        public byte CurrentByte
        {
            // Returning 0 at the end lets scanners loop on CurrentByte without bounds checks. A
            // real 0 byte in the data looks the same to them.
            get { return AtEnd ? (byte)0 : m_buffer[m_offset]; }
        }

        /// <summary>
        /// The byte at the cursor, lower-cased.
        /// </summary>
        public byte CurrentByteLower
        {
            get { return LowerCase(CurrentByte); }
        }

        /// <summary>
        /// Writes a byte at the cursor.
        /// </summary>
        public void WriteByte(byte value)
        {
            // There is no bounds check here; writing at the end throws.
            m_buffer[m_offset] = value;
        }

        /// <summary>
        /// true when the array holds no data.
        /// </summary>
        public bool IsEmpty()
        {
            // This tests the whole array, not the bytes left after the cursor.
            return m_buffer.Length == 0;
        }

        /// <summary>
        /// A new cursor at the same place.
        /// </summary>
        public MessageBuffer Copy()
        {
            return new MessageBuffer(m_buffer, m_offset);
        }

        /// <summary>
        /// The next occurrence of value from the cursor on, null when none.
        /// </summary>
        public MessageBuffer IndexOf(byte value)
        {
            int pos = Array.IndexOf(m_buffer, value, m_offset);
            // A start index equal to the length is allowed by Array.IndexOf and gives -1, so a
            // cursor at the end yields null.
            return (pos == -1) ? null : new MessageBuffer(m_buffer, pos);
        }

        /// <summary>
        /// The rest of the array as text.
        /// </summary>
        public override string ToString()
        {
            // Latin-1 maps each byte to one char, so string lengths from these methods can be used
            // as byte distances.
            return s_textEncoding.GetString(m_buffer, m_offset, Remaining);
        }

        /// <summary>
        /// count bytes from the cursor as text.
        /// </summary>
        public string ToString(int count)
        {
            return s_textEncoding.GetString(m_buffer, m_offset, Math.Min(count, Remaining));
        }

        /// <summary>
        /// The start of the next line, null when no line follows.
        /// </summary>
        public MessageBuffer NextLine()
        {
            MessageBuffer lf = IndexOf((byte)10);
            // When the LF is the last byte, the result is a cursor at the end, not null.
            return (lf == null) ? null : Next(lf);
        }

        /// <summary>
        /// The blank line that ends a header block, null when none.
        /// </summary>
        public MessageBuffer FindHeaderEnd()
        {
            MessageBuffer line = NextLine();
            while (line != null)
            {
                // A blank line is a bare LF or CR LF. The returned cursor stands at its first
                // byte. The line the cursor starts on is never tested.
                if (line.CurrentByte == 10 || (line.CurrentByte == 13 && Next(line).CurrentByte == 10))
                {
                    return line;
                }
                line = line.NextLine();
            }
            return null;
        }

        /// <summary>
        /// One byte on.
        /// </summary>
        public static MessageBuffer Next(MessageBuffer b)
        {
            return new MessageBuffer(b.m_buffer, b.m_offset + 1);
        }

        /// <summary>
        /// count bytes on.
        /// </summary>
        public static MessageBuffer Advance(MessageBuffer b, int count)
        {
            return new MessageBuffer(b.m_buffer, b.m_offset + count);
        }

        /// <summary>
        /// The distance from b to a.
        /// </summary>
        public static int Distance(MessageBuffer a, MessageBuffer b)
        {
            // The result is positive when a is further on. For example, a at 10 and b at 4 gives
            // 6.
            return a.m_offset - b.m_offset;
        }

        /// <summary>
        /// true when a stands before b.
        /// </summary>
        public static bool IsBefore(MessageBuffer a, MessageBuffer b)
        {
            return a.m_offset < b.m_offset;
        }

        /// <summary>
        /// The next occurrence of text from b on, null when none.
        /// </summary>
        public static MessageBuffer Find(MessageBuffer b, string text)
        {
            MessageBuffer pos = b;
            // The first character of text is used as a byte to jump ahead, so text must not be
            // empty.
            while ((pos = pos.IndexOf((byte)text[0])) != null)
            {
                if (pos.Remaining >= text.Length && s_textEncoding.GetString(pos.m_buffer, pos.m_offset, text.Length) == text)
                {
                    return pos;
                }
                pos = Next(pos);
            }
            return null;
        }

        /// <summary>
        /// Compares count bytes at b with text, ignoring case; 0 when equal.
        /// </summary>
        public static int CompareNoCase(MessageBuffer b, string text, int count)
        {
            if (b.Remaining < count || text.Length < count)
            {
                // Too few bytes counts as unequal, so 0 is returned only for a full match.
                return 1;
            }
            for (int i = 0; i < count; i++)
            {
                int diff = LowerCase(b.m_buffer[b.m_offset + i]) - LowerCase((byte)text[i]);
                if (diff != 0)
                {
                    return diff;
                }
            }
            return 0;
        }

        private static byte LowerCase(byte value)
        {
            // Only ASCII A-Z are folded; other bytes compare as they are.
            return (value >= 65 && value <= 90) ? (byte)(value + 32) : value;
        }
    }
}
