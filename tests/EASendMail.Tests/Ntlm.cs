using System;
using System.IO;
using System.Text;

namespace EASendMail.Tests
{
    /// <summary>
    /// NTLM messages for the test servers: the type 2 challenge they send and the fields of the type 3 they check.
    /// </summary>
    internal static class Ntlm
    {
        /// <summary>
        /// True only for the NTLMSSP signature and the given type. The 12-byte minimum covers the
        /// signature and the type field read at offset 8.
        /// </summary>
        public static bool IsMessage(byte[] message, int type)
        {
            return message.Length >= 12 && Encoding.ASCII.GetString(message, 0, 8) == "NTLMSSP\0" && BitConverter.ToInt32(message, 8) == type;
        }

        // type 2: target FAKEDOM, Unicode and NTLM flags, an 8-byte challenge, no target info
        public static byte[] Challenge()
        {
            byte[] target = Encoding.Unicode.GetBytes("FAKEDOM");
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            writer.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            writer.Write(2);
            writer.Write((short)target.Length);
            writer.Write((short)target.Length);
            // The fixed part is 48 bytes (8 signature, 4 type, 8 target name, 4 flags, 8
            // challenge, 8 reserved, 8 target info), so the name starts at 48.
            writer.Write(48);
            writer.Write(0x00008205);
            writer.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            writer.Write(new byte[8]);
            writer.Write(0);
            // The empty target info points just past the name.
            writer.Write(48 + target.Length);
            writer.Write(target);
            return data.ToArray();
        }

        // a string of a type 3: length at offset, its position at offset + 4, Unicode by the flags
        private static string Field(byte[] message, int offset)
        {
            // Offset + 2 holds the maximum length, which is skipped.
            int length = BitConverter.ToUInt16(message, offset);
            int start = BitConverter.ToInt32(message, offset + 4);
            // Bit 0 of the type 3 flags at offset 60 selects Unicode over ASCII.
            bool unicode = (BitConverter.ToInt32(message, 60) & 1) != 0;
            return unicode ? Encoding.Unicode.GetString(message, start, length) : Encoding.ASCII.GetString(message, start, length);
        }

        /// <summary>"DOMAIN\user" of a type 3 with a 24-byte NT response, else null.</summary>
        public static string UserOf(byte[] authenticate)
        {
            // Offset 20 holds the NT response length, and any length other than 24 gives null.
            if (!IsMessage(authenticate, 3) || BitConverter.ToUInt16(authenticate, 20) != 24)
            {
                return null;
            }
            // The domain field is at 28 and the user field at 36.
            return Field(authenticate, 28) + "\\" + Field(authenticate, 36);
        }
    }
}
