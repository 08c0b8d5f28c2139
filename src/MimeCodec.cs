/*
 * Encodes and decodes MIME data (Base64, quoted-printable, uuencode and RFC 2047 header words),
 * parses and locates header fields through MessageBuffer cursors, wraps text, builds message IDs
 * and boundaries, and checks key strings. Most byte codecs run twice: a first call with a null
 * output array only counts, the caller sizes an array from that count, and a second call fills it.
 * DecodeHeaderText unfolds a header and feeds encoded words to DecodeQuotedPrintable and
 * DecodeBase64Bytes, while EncodeHeaderValue goes the other way through EncodeBase64 or
 * EncodeQuotedPrintableText. LineLength, NewLine and FoldedNewLine are public mutable statics that
 * every caller shares.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace EASendMail
{
    /// <summary>
    /// All members are static, so every method here depends only on its arguments and the static
    /// fields below.
    /// </summary>
    internal sealed class MimeCodec
    {
        /// <summary>
        /// Maximum encoded line length used by EncodeHeaderValue for Q-encoded words; 76 is the RFC
        /// 2045 limit for encoded lines. Assigning it changes every later call.
        /// </summary>
        public static int LineLength = 76;
        public static string NewLine = "\r\n";
        /// <summary>
        /// CRLF followed by a tab, so a line that starts after it counts as a folded continuation
        /// of the same header rather than a new field.
        /// </summary>
        public static string FoldedNewLine = "\r\n\t";
        /// <summary>
        /// Indexed by a 6-bit value in EncodeBase64Quad; every character is ASCII, so
        /// Encoding.Default yields one byte per character.
        /// </summary>
        private static byte[] Base64Alphabet = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
        /// <summary>
        /// Interleaved into the key body before hashing in ValidateKeyFormat.
        /// </summary>
        private static string KeySalt = "KEY_SALT_PLACEHOLDER";
        /// <summary>
        /// Decoded once during type initialization and used as the salt for keys of the 'B' format
        /// in ValidateKeyFormat.
        /// </summary>
        private static string ChecksumSalt = DecodeBase64String("");
        /// <summary>
        /// Rows pair a charset name with its Windows code page as decimal text. GetCharsetName
        /// scans top-down and takes the first match, so for a code page listed twice (51949, 52936)
        /// the earlier row's name wins, and the second iso-2022-jp row (50220) is never returned
        /// for 50222.
        /// </summary>
        private static string[,] CharsetTable = new string[48, 2]
                                          {
                                              { "DIN_66003", "20106" }, { "NS_4551-1", "20108" },
                                              { "SEN_850200_B", "20107" }, { "_autodetect", "50932" },
                                              { "_autodetect_kr", "50949" }, { "big5", "950" },
                                              { "csISO2022JP", "50221" }, { "euc-kr", "51949" },
                                              { "gb2312", "936" }, { "hz-gb-2312", "52936" },
                                              { "ibm852", "852" }, { "ibm866", "866" }, { "irv", "20105" },
                                              { "iso-2022-jp", "50222" }, { "iso-2022-jp", "50220" },
                                              { "iso-2022-kr", "50225" }, { "euc-kr", "51949" },
                                              { "iso-8859-1", "28591" }, { "iso-8859-2", "28592" },
                                              { "iso-8859-3", "28593" }, { "iso-8859-4", "28594" },
                                              { "iso-8859-5", "28595" }, { "iso-8859-6", "28596" },
                                              { "iso-8859-7", "28597" }, { "iso-8859-8", "28598" },
                                              { "iso-8859-9", "28599" }, { "iso-8859-15", "28605" },
                                              { "koi8-r", "20866" }, { "ks_c_5601", "949" },
                                              { "ks_c_5601-1987", "949" }, { "shift-jis", "932" },
                                              { "unicode", "1200" }, { "unicodeFEFF", "1201" },
                                              { "utf-7", "65000" }, { "utf-8", "65001" },
                                              { "windows-1250", "1250" }, { "windows-1251", "1251" },
                                              { "windows-1252", "1252" }, { "windows-1253", "1253" },
                                              { "windows-1254", "1254" }, { "windows-1255", "1255" },
                                              { "windows-1256", "1256" }, { "windows-1257", "1257" },
                                              { "windows-1258", "1258" }, { "windows-874", "874" },
                                              { "GB18030", "54936" }, { "hz-gb-2312", "52936" },
                                              { "x-euc", "51932" }
                                          };

        /// <summary>
        /// Win32 call used by GetLocalHostDomain; size is passed in as the buffer capacity and
        /// comes back as the number of characters written, not counting the terminator.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetComputerNameW(IntPtr buffer, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetComputerNameExW(int nameType, IntPtr buffer, ref uint size);

        /// <summary>
        /// Turns Base64 text into bytes and reads them with Encoding.Default;
        /// Convert.FromBase64String throws FormatException on malformed input.
        /// </summary>
        internal static string DecodeBase64String(string encoded)
        {
            var bytes = Convert.FromBase64String(encoded);
            return Encoding.Default.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Accepts only when enabled is true and the key length is from 1 to 2006 characters; the
        /// length tests run before ValidateKeyFormat, so an empty key never reaches the parsing
        /// that would throw.
        /// </summary>
        internal static bool IsKeyFormatValid(string key, string salt, bool enabled)
        {
            if (!enabled)
                return false;
            return key.Length <= 2006 && key.Length != 0 && ValidateKeyFormat(key, salt, enabled);
        }

        /// <summary>
        /// Checks a key of the 'B' format: reads a five-digit code at index 15, rejects the listed
        /// codes, then hashes the first 21 characters mixed with salt and compares that to
        /// everything after index 21. Needs at least 21 characters and digits at 15..19, or
        /// Substring or int.Parse throws; ValidateKeyFormat guarantees the 54-character length.
        /// </summary>
        internal static bool VerifyChecksumCode(string key, string salt)
        {
            string codeText = key.Substring(15, 5);
            int code = int.Parse(codeText);
            if (code == 101)
                return false;
            if (code == 422)
                return false;
            if (code == 424)
                return false;
            if (code == 432)
                return false;
            if (code == 461)
                return false;
            if (code == 471)
                return false;
            if (code == 295)
                return false;
            if (code == 338)
                return false;
            if (code == 376)
                return false;
            // The checked part is the first 21 characters, so the code field at 15..19 also feeds
            // into the hash.
            string checksum = key.Substring(21);
            string prefix = key.Substring(0, 21);
            var sb = new StringBuilder();
            int keyIndex = 0;
            int saltIndex = 0;
            // Appends one salt character after each prefix character until the salt runs out; salt
            // characters beyond the prefix length are ignored. Example: prefix "AB" with salt
            // "xyz" gives "AxBy".
            while (keyIndex < prefix.Length) {
                sb.Append(prefix[keyIndex]);
                keyIndex++;
                if (saltIndex < salt.Length) {
                    sb.Append(salt[saltIndex]);
                    saltIndex++;
                }
            }
            Encoding @default = Encoding.Default;
            byte[] bytes = @default.GetBytes(sb.ToString());
            // The hex text below is what the key's tail is compared against.
            byte[] hash = NativeCrypto.ComputeHash(0, bytes, null);
            var hexBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                byte hashByte = hash[i];
                hexBuilder.Append(hashByte.ToString("X2"));
                // Puts a dash after the eighth byte, so the expected text is sixteen uppercase hex
                // digits, a dash, then the remaining bytes' digits.
                if (i == 7)
                    hexBuilder.Append("-");
            }
            string expected = hexBuilder.ToString();
            // Only the supplied checksum is normalized: each U, V or T counts as the digit 0
            // before the case-insensitive comparison.
            checksum = checksum.Replace('U', '0');
            checksum = checksum.Replace('V', '0');
            checksum = checksum.Replace('T', '0');
            return string.Compare(checksum, expected, true) == 0;
        }

        /// <summary>
        /// Interleaves body with salt one character at a time, exactly as VerifyChecksumCode does,
        /// hashes the result and compares its plain uppercase hex (no dash) to expectedHash
        /// ignoring case.
        /// </summary>
        internal static bool MatchHashedKey(string body, string salt, string expectedHash)
        {
            var sb = new StringBuilder();
            int bodyIndex = 0;
            int saltIndex = 0;
            while (bodyIndex < body.Length) {
                sb.Append(body[bodyIndex]);
                bodyIndex++;
                if (saltIndex < salt.Length) {
                    sb.Append(salt[saltIndex]);
                    saltIndex++;
                }
            }
            Encoding @default = Encoding.Default;
            byte[] bytes = @default.GetBytes(sb.ToString());
            byte[] hash = NativeCrypto.ComputeHash(0, bytes, null);
            var hexBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                byte hashByte = hash[i];
                hexBuilder.Append(hashByte.ToString("X2"));
            }
            string test = hexBuilder.ToString();
            return string.Compare(expectedHash, test, true) == 0;
        }

        /// <summary>
        /// Two key layouts: a 'B' at index 3 selects the checksum form, which must be exactly 54
        /// characters long. Any other key is split at its last dash into a body and a hash, with a
        /// five-digit serial just before the dash.
        /// </summary>
        internal static bool ValidateKeyFormat(string key, string salt, bool enabled)
        {
            if (key.Length > 4 && key[3] == 'B') {
                if (key.Length != 54)
                    return false;
                string checksumSalt = ChecksumSalt;
                return VerifyChecksumCode(key, checksumSalt);
            }
            // Keys without a dash fail at once and never reach the parsing that would throw.
            int dashIndex = key.LastIndexOf('-');
            if (dashIndex == -1)
                return false;
            // Takes the five characters just before the last dash; a dash within the first five
            // characters makes Substring throw ArgumentOutOfRangeException, and non-digits make
            // int.Parse throw FormatException, and neither is caught here.
            string serialText = key.Substring(dashIndex - 5, 5);
            int serial = int.Parse(serialText);
            // Serials outside 0..1000 and every listed value or range fail the check before any
            // hashing is done.
            if (serial < 0 || serial > 1000)
                return false;
            if (serial >= 1 && serial <= 121)
                return false;
            if (serial >= 153 && serial <= 247)
                return false;
            if (serial >= 288 && serial <= 325)
                return false;
            if (serial == 345)
                return false;
            if (serial >= 395 && serial <= 397)
                return false;
            if (serial >= 404 && serial <= 576)
                return false;
            if (serial == 586)
                return false;
            if (serial == 602)
                return false;
            if (serial == 605)
                return false;
            if (serial == 626)
                return false;
            if (serial == 650)
                return false;
            if (serial >= 662 && serial <= 722)
                return false;
            if (serial == 724)
                return false;
            if (serial == 758)
                return false;
            if (serial == 762)
                return false;
            if (serial == 763)
                return false;
            if (serial >= 773 && serial <= 774)
                return false;
            if (serial == 826)
                return false;
            if (serial == 830)
                return false;
            if (serial >= 855 && serial <= 899)
                return false;
            if (serial == 916)
                return false;
            if (serial == 926)
                return false;
            if (serial == 943)
                return false;
            if (serial == 944)
                return false;
            if (serial == 976)
                return false;
            // The body keeps the dash itself, and the hash text is everything after it; both must
            // be non-empty and the hash is made with KeySalt.
            string body = key.Substring(0, dashIndex + 1);
            string test = key.Substring(dashIndex + 1);
            salt = KeySalt;
            return test.Length != 0 && body.Length != 0 && MatchHashedKey(body, salt, test);
        }

        /// <summary>
        /// Throws unless mode matches a fixed decoded string ignoring case, then judges the age of
        /// the file that holds type's assembly. It throws when that file's time is more than two
        /// days ahead of now or more than 36 days behind; otherwise it returns false.
        /// </summary>
        internal static bool CheckEvaluationPeriod(string mode, Type type)
        {
            if (string.Compare(mode, DecodeBase64String("VHJ5SXQ="), true) != 0)
                throw new Exception(DecodeBase64String(""));
            bool expired = false;
            try {
                Assembly assembly = Assembly.GetAssembly(type);
                string location = assembly.Location;
                // Any failure locating the assembly or its file lands in the outer catch and
                // leaves expired false.
                var fileInfo = new FileInfo(location);
                try {
                    DateTime lastWriteTime = fileInfo.LastWriteTime;
                    // Example: a file last written 40 days ago gives lastWriteTime + 36 days still
                    // in the past, so expired becomes true; one written 10 days ago passes both
                    // tests.
                    if (lastWriteTime.Ticks > DateTime.Now.AddDays(2.0).Ticks)
                        expired = true;
                    lastWriteTime = lastWriteTime.AddDays(36.0);
                    if (lastWriteTime.Ticks < DateTime.Now.Ticks)
                        expired = true;
                }
                catch (Exception) {
                    // Used only if reading LastWriteTime throws; the same two-day and 36-day
                    // window is applied to the creation time.
                    DateTime creationTime = fileInfo.CreationTime;
                    if (creationTime.Ticks > DateTime.Now.AddDays(2.0).Ticks)
                        expired = true;
                    creationTime = creationTime.AddDays(36.0);
                    if (creationTime.Ticks < DateTime.Now.Ticks)
                        expired = true;
                }
            }
            catch (Exception) {
            }
            if (expired)
                throw new Exception(DecodeBase64String(""));
            return false;
        }

        /// <summary>
        /// Unfolds a raw header value, then decodes RFC 2047 encoded words of the form
        /// =?charset?B|Q?text?=, joining them with plain text between. lastCharset reports the last
        /// charset that Encoding.GetEncoding accepted. Consecutive Base64 words are collected as
        /// raw bytes and decoded together, so a multibyte character split across two words comes
        /// out whole.
        /// </summary>
        public static string DecodeHeaderText(MessageBuffer source, string charset, ref string lastCharset)
        {
            // An empty source returns "" and leaves lastCharset unchanged.
            if (source.Remaining == 0)
                return "";
            lastCharset = charset;
            MessageBuffer cursor = source.Copy();
            // Sized to the whole input, which is always enough because unfolding only removes
            // bytes or turns a fold into one space.
            byte[] unfolded = new byte[cursor.Remaining];
            int length = 0;
            // Decides what a fold becomes: with no "=?" a fold turns into one space, but when
            // encoded words exist the fold vanishes, since whitespace between adjacent encoded
            // words is not part of the text.
            bool hasEncodedWords = true;
            if (MessageBuffer.Find(cursor, "=?") == null)
                hasEncodedWords = false;
            // Drops every CR and LF; a space or tab right after a line break is also consumed as
            // part of the fold. Example without encoded words: "Hello\r\n World" becomes "Hello
            // World".
            while (!cursor.AtEnd)
                if (cursor.CurrentByte == 13) {
                    cursor = MessageBuffer.Next(cursor);
                    if (cursor.CurrentByte == 10) {
                        cursor = MessageBuffer.Next(cursor);
                        if (cursor.CurrentByte == 32 || cursor.CurrentByte == 9) {
                            cursor = MessageBuffer.Next(cursor);
                            if (!hasEncodedWords) {
                                unfolded[length] = 32;
                                length++;
                            }
                        }
                    }
                }
                else if (cursor.CurrentByte == 10) {
                    cursor = MessageBuffer.Next(cursor);
                    if (cursor.CurrentByte == 32 || cursor.CurrentByte == 9) {
                        cursor = MessageBuffer.Next(cursor);
                        if (!hasEncodedWords) {
                            unfolded[length] = 32;
                            length++;
                        }
                    }
                }
                else {
                    unfolded[length] = cursor.CurrentByte;
                    length++;
                    cursor = MessageBuffer.Next(cursor);
                }
            // An unknown charset name makes GetEncoding throw; the catch leaves encoding null and
            // Encoding.Default is used instead.
            Encoding encoding = null;
            try {
                encoding = Encoding.GetEncoding(charset);
            }
            catch (Exception) {
            }
            if (encoding == null)
                encoding = Encoding.Default;
            if (!hasEncodedWords)
                return encoding.GetString(unfolded, 0, length);
            // Trims the buffer so the scan below sees only the unfolded bytes and no zero bytes
            // left over at the end.
            if (length < unfolded.Length) {
                var trimmed = new byte[length];
                Buffer.BlockCopy(unfolded, 0, trimmed, 0, length);
                unfolded = trimmed;
            }
            cursor = (MessageBuffer)unfolded;
            MessageBuffer rest = cursor;
            var sb = new StringBuilder();
            // Holds decoded Base64 bytes not yet turned into text; it is flushed before plain
            // text, before a Q word, when the charset changes, and at the end.
            byte[] pending = null;
            MessageBuffer wordStart;
            while ((wordStart = MessageBuffer.Find(rest, "=?")) != null) {
                // Bytes between the previous word and this one; text that is only spaces or tabs
                // is dropped, anything else is appended untrimmed after flushing pending bytes.
                int gap = MessageBuffer.Distance(wordStart, rest);
                if (gap > 0) {
                    string plainText = encoding.GetString(rest.Buffer, rest.Offset, gap);
                    string trimmedText = plainText.Trim(" \t".ToCharArray());
                    if (trimmedText.Length > 0) {
                        if (pending != null) {
                            sb.Append(encoding.GetString(pending, 0, pending.Length));
                            pending = null;
                        }
                        sb.Append(plainText);
                    }
                }
                wordStart = MessageBuffer.Advance(wordStart, "=?".Length);
                // The charset name runs from after "=?" up to the first '?'; with no '?' the loop
                // stops and the rest is handled as trailing text.
                MessageBuffer marker = wordStart.IndexOf((byte)63);
                if (marker == null)
                    break;
                string wordCharset = encoding.GetString(wordStart.Buffer, wordStart.Offset, MessageBuffer.Distance(marker, wordStart));
                marker = MessageBuffer.Next(marker);
                // Pending bytes belong to the previous charset, so they are decoded with the old
                // encoding here, before encoding is switched to the new word's charset.
                if (lastCharset.Length > 0 && pending != null && string.Compare(lastCharset, wordCharset, true) != 0) {
                    sb.Append(encoding.GetString(pending, 0, pending.Length));
                    pending = null;
                }
                // If the word's charset is unknown the previous encoding and lastCharset stay in
                // effect.
                try {
                    encoding = Encoding.GetEncoding(wordCharset);
                    lastCharset = wordCharset;
                }
                catch (Exception) {
                }
                if (encoding == null)
                    encoding = Encoding.Default;
                bool isQuotedPrintable;
                // Compares the lowercased encoding letter with 'b' (98) and 'q' (113); any other
                // letter, a missing '?' after it, or a missing "?=" ends decoding, and the text
                // from rest is handled as trailing text.
                if (marker.CurrentByteLower == 98)
                    isQuotedPrintable = false;
                else {
                    if (marker.CurrentByteLower != 113)
                        break;
                    isQuotedPrintable = true;
                }
                marker = MessageBuffer.Next(marker);
                if (marker.CurrentByte != 63)
                    break;
                marker = MessageBuffer.Next(marker);
                wordStart = marker.Copy();
                marker = MessageBuffer.Find(wordStart, "?=");
                if (marker == null)
                    break;
                if (MessageBuffer.Distance(marker, wordStart) > 0) {
                    byte[] encoded = new byte[MessageBuffer.Distance(marker, wordStart)];
                    Buffer.BlockCopy(wordStart.Buffer, wordStart.Offset, encoded, 0, MessageBuffer.Distance(marker, wordStart));
                    // Q text is turned into characters at once, so pending Base64 bytes are
                    // flushed first to keep the original order.
                    if (isQuotedPrintable) {
                        if (pending != null) {
                            sb.Append(encoding.GetString(pending, 0, pending.Length));
                            pending = null;
                        }
                        // In an encoded word '_' (95) stands for a space (32), so it is replaced
                        // before the =XX escapes are decoded.
                        for (int i = 0; i < encoded.Length; i++) {
                            if (encoded[i] == 95)
                                encoded[i] = 32;
                        }
                        byte[] decoded = null;
                        // The first call with a null output only counts the decoded bytes; the
                        // second fills an array of exactly that size.
                        int decodedLength = DecodeQuotedPrintable(encoded, ref decoded);
                        decoded = new byte[decodedLength];
                        DecodeQuotedPrintable(encoded, ref decoded);
                        sb.Append(encoding.GetString(decoded, 0, decoded.Length));
                    }
                    else {
                        byte[] decoded = null;
                        int decodedLength = DecodeBase64Bytes(encoded, ref decoded);
                        decoded = new byte[decodedLength];
                        DecodeBase64Bytes(encoded, ref decoded);
                        // Base64 bytes are appended to pending rather than decoded now, so a
                        // character whose bytes span two adjacent words can still be decoded
                        // whole.
                        if (pending == null)
                            pending = decoded;
                        else {
                            var combined = new byte[decoded.Length + pending.Length];
                            Buffer.BlockCopy(pending, 0, combined, 0, pending.Length);
                            Buffer.BlockCopy(decoded, 0, combined, pending.Length, decoded.Length);
                            pending = combined;
                        }
                    }
                }
                // Moves past "?=" so the next search and the gap measurement start right after
                // this word.
                marker = MessageBuffer.Advance(marker, "?=".Length);
                rest = marker.Copy();
            }
            // Remaining bytes are decoded with the last word's encoding.
            if (pending != null) {
                sb.Append(encoding.GetString(pending, 0, pending.Length));
                pending = null;
            }
            // Text after the last word is appended untrimmed unless it is only spaces or tabs.
            if (!rest.AtEnd) {
                string tail = encoding.GetString(rest.Buffer, rest.Offset, rest.Remaining);
                string trimmedTail = tail.Trim(" \t".ToCharArray());
                if (trimmedTail.Length > 0)
                    sb.Append(tail);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts the bytes that are Base64 letters, digits, '+', '/' or '=', and when output is
        /// not null copies them in order; CR, LF, spaces and other bytes are skipped. With output
        /// null it only counts, which DecodeBase64Bytes uses to size its buffer.
        /// </summary>
        public static int CountBase64Chars(byte[] data, ref byte[] output)
        {
            int length = data.Length;
            int count = 0;
            for (int i = 0; i < length; i++) {
                byte value = data[i];
                // Bytes outside A-Z, a-z and 0-9 reach the switch: '+' (43), '/' (47) and '=' (61)
                // are kept, and every other byte goes to the next one through continue.
                if ((value < 65 || value > 90) && (value < 97 || value > 122) && (value < 48 || value > 57)) {
                    switch (value) {
                        case 43:
                        case 47:
                            break;
                        default:
                            if (value != 61)
                                continue;
                            break;
                    }
                }
                if (output != null)
                    output[count] = value;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Decodes uuencoded text in data[offset..offset+count): each character minus 32 gives six
        /// bits, the first character of a line is its length byte, and four six-bit values form
        /// three bytes. With output null it only counts, adding 3 per group, including a last group
        /// that is short.
        /// </summary>
        public static int DecodeUuencodedBlock(byte[] data, int offset, int count, ref byte[] output)
        {
            int written = 0;
            if (count == 0)
                return written;
            int lineLength = 0;
            int quadIndex = 0;
            MessageBuffer cursor = (MessageBuffer)data;
            cursor = MessageBuffer.Advance(cursor, offset);
            MessageBuffer end = cursor.Copy();
            end = MessageBuffer.Advance(end, count);
            while (cursor.Offset != end.Offset) {
                var quad = new byte[4];
                quadIndex = 0;
                byte value;
                do {
                    value = cursor.CurrentByte;
                    cursor = MessageBuffer.Next(cursor);
                    if (value == 96)
                        value = 32;
                    else if (value == 13 || value == 10) {
                        cursor = MessageBuffer.Next(cursor);
                        if (cursor.CurrentByte == 0)
                            break;
                        lineLength = 0;
                    }
                    else if (value == 0)
                        break;
                    // Spaces and control bytes before a line's length character are skipped.
                    if (value <= 32 && lineLength <= 0)
                        continue;
                    value -= 32;
                    if (lineLength == 0)
                        lineLength = value;
                    else {
                        // A group cut short by the end of the range keeps zeros in its unfilled
                        // slots, since quad is a new array for each group.
                        quad[quadIndex] = value;
                        quadIndex++;
                    }
                } while (MessageBuffer.IsBefore(cursor, end) && quadIndex < 4);
                if (output != null) {
                    // Example: values 16, 54, 5, 52 (text "0V%T") give 64+3=67, (864+1)&255=97 and
                    // (320+52)&255=116, which is "Cat"; the byte casts drop the high bits.
                    output[written] = (byte)((quad[0] << 2) + (quad[1] >> 4));
                    output[written + 1] = (byte)((quad[1] << 4) + (quad[2] >> 2));
                    output[written + 2] = (byte)((quad[2] << 6) + quad[3]);
                }
                written += 3;
            }
            return written;
        }

        /// <summary>
        /// Decodes Base64 after filtering out every non-alphabet byte, returning the decoded
        /// length; with output null only the length is computed. Fewer than three input bytes or
        /// three alphabet characters gives 0.
        /// </summary>
        public static int DecodeBase64Bytes(byte[] data, ref byte[] output)
        {
            int count = 0;
            int padding = 0;
            int index = 0;
            if (data.Length < 3)
                return 0;
            byte[] filtered = null;
            count = CountBase64Chars(data, ref filtered);
            if (count < 3)
                return 0;
            filtered = new byte[count];
            count = CountBase64Chars(data, ref filtered);
            // Counts '=' padding from the end of the filtered text.
            while (filtered[count - padding - 1] == 61)
                padding++;
            // Example: "TWE=" has count 4 and padding 1, so 4*3/4 - 1 = 2 bytes.
            int decodedLength = count * 3 / 4 - padding;
            if (output == null)
                return decodedLength;
            int readOffset = 0;
            int writeOffset = 0;
            byte[] quad = new byte[4];
            var triple = new byte[3];
            // Decodes every quad except the last into whole triples.
            for (index = 0; index < count / 4 - 1; index++) {
                Buffer.BlockCopy(filtered, readOffset, quad, 0, 4);
                DecodeBase64Quad(quad, triple);
                readOffset += 4;
                Buffer.BlockCopy(triple, 0, output, writeOffset, 3);
                writeOffset += 3;
            }
            // The last quad is handled on its own so that only 3 - padding of its bytes are
            // written, keeping the output exactly decodedLength long.
            quad = new byte[4];
            Buffer.BlockCopy(filtered, readOffset, quad, 0, 4);
            var lastTriple = new byte[3];
            DecodeBase64Quad(quad, lastTriple);
            for (index = 0; index < 3 - padding; index++)
                output[index + writeOffset] = lastTriple[index];
            return decodedLength;
        }

        /// <summary>
        /// Packs four characters into 24 bits, six bits each with A-Z = 0..25, a-z = 26..51, 0-9 =
        /// 52..61, '+' = 62 and '/' = 63; '=' and any other byte add zero. Example: "TWE=" gives
        /// 19, 22, 4, 0, which is 0x4D6100, so the bytes are 'M', 'a', 0.
        /// </summary>
        private static void DecodeBase64Quad(byte[] quad, byte[] triple)
        {
            uint bits = 0u;
            for (int i = 0; i < 4; i++) {
                bits <<= 6;
                if (quad[i] >= 65 && quad[i] <= 90)
                    bits += quad[i] - 65u;
                else if (quad[i] >= 97 && quad[i] <= 122)
                    bits += (quad[i] - 97u) + 26u;
                else if (quad[i] >= 48 && quad[i] <= 57)
                    bits += (quad[i] - 48u) + 52u;
                else if (quad[i] == 43)
                    bits += 62u;
                else if (quad[i] == 47)
                    bits += 63u;
            }
            triple[2] = (byte)(bits & 255u);
            bits >>= 8;
            triple[1] = (byte)(bits & 255u);
            bits >>= 8;
            triple[0] = (byte)(bits & 255u);
        }

        /// <summary>
        /// Keeps letters, digits, '.', '-' and '_' and replaces every other character with four
        /// lowercase hex digits of its UTF-16 code. Example: "my pc" becomes "my0020pc".
        /// Convert.ToInt16 throws OverflowException for characters above U+7FFF.
        /// </summary>
        public static string EncodeIdentifier(string value)
        {
            var sb = new StringBuilder();
            int index = 0;
            int length = value.Length;
            string allowed = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            index = 0;
            while (index < length) {
                char c = value[index];
                if (allowed.IndexOf(c) != -1)
                    sb.Append(c);
                else {
                    short code = Convert.ToInt16(c);
                    sb.Append(code.ToString("x4"));
                }
                index++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes quoted-printable text: =XX becomes one byte, '=' before CR or LF is a soft line
        /// break that yields nothing, and other bytes pass through. Escapes with non-hex digits are
        /// copied as their three raw bytes. With output null it only counts, as callers do before
        /// allocating. Example: "caf=E9" yields 'c', 'a', 'f', 0xE9.
        /// </summary>
        public static int DecodeQuotedPrintable(byte[] data, ref byte[] output)
        {
            int written = 0;
            int length = data.Length;
            int i = 0;
            while (i < length) {
                byte value = data[i++];
                if (value == 61) {
                    // A '=' that is the last byte, or is followed by only one byte, ends decoding
                    // and produces nothing for itself.
                    if (i >= length)
                        break;
                    value = data[i++];
                    if (i >= length)
                        break;
                    if (value == 13 || value == 10) {
                        // A soft break may be CRLF or LF alone; the LF bytes after it are skipped.
                        while (i < length && data[i] == 10)
                            i++;
                        // When at least four bytes follow the soft break and the next two are
                        // dots, one dot is dropped, undoing the dot doubling added at line starts
                        // for SMTP.
                        if (i + 3 >= length || data[i] != 46 || data[i + 1] != 46)
                            continue;
                        i++;
                        continue;
                    }
                    byte high = HexDigitValue(value);
                    if (i >= length)
                        break;
                    value = data[i++];
                    if (i > length)
                        break;
                    byte low = HexDigitValue(value);
                    // HexDigitValue marks a non-hex character with 255.
                    if (high == 255 || low == 255) {
                        if (output != null) {
                            output[written++] = 61;
                            output[written++] = data[i - 2];
                            output[written++] = data[i - 1];
                        }
                        else
                            written += 3;
                    }
                    else {
                        high = (byte)(high << 4);
                        if (output != null)
                            output[written] = (byte)(high | low);
                        written++;
                    }
                }
                else {
                    if (output != null)
                        output[written] = value;
                    written++;
                }
            }
            return written;
        }

        /// <summary>
        /// Maps '0'-'9', 'A'-'F' and 'a'-'f' to 0..15 and returns 255 for anything else, which
        /// DecodeQuotedPrintable treats as an invalid escape.
        /// </summary>
        private static byte HexDigitValue(byte value)
        {
            if (value >= 48 && value <= 57)
                return (byte)(value - 48);
            if (value >= 65 && value <= 70)
                return (byte)((value - 65) + 10);
            if (value >= 97 && value <= 102)
                return (byte)((value - 97) + 10);
            return byte.MaxValue;
        }

        /// <summary>
        /// Reads the bytes as big-endian UTF-16 pairs; an odd last byte becomes the high byte with
        /// a zero low byte. Example: { 0x00, 0x41 } gives "A".
        /// </summary>
        public static string BytesToUnicodeString(byte[] data)
        {
            var sb = new StringBuilder();
            int index = 0;
            int length = data.Length;
            while (index < length) {
                int high = data[index];
                int low = 0;
                index++;
                if (index < length) {
                    low = data[index];
                    index++;
                }
                high <<= 8;
                high += low;
                sb.Append(Convert.ToChar(high));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads text from an http or https address (prefix checked ignoring case) through
        /// WebRequest, or otherwise from a local file, decoding with the given encoding.
        /// </summary>
        public static string ReadFile(string fileName, Encoding encoding)
        {
            if (string.Compare(fileName, 0, "http://", 0, "http://".Length, true) == 0 || string.Compare(fileName, 0, "https://", 0, "https://".Length, true) == 0) {
                WebRequest webRequest = WebRequest.Create(fileName);
                using WebResponse response = webRequest.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                var sb = new StringBuilder();
                var buffer = new byte[512];
                // a character cut at the chunk's end waits in the decoder for the next chunk
                Decoder decoder = encoding.GetDecoder();
                var chars = new char[encoding.GetMaxCharCount(buffer.Length)];
                int count;
                // Each chunk of up to 512 bytes is decoded into chars, which GetMaxCharCount sized
                // to hold any chunk of that length.
                while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    sb.Append(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                return sb.ToString();
            }
            // The file is opened read-only with FileShare.Read, so other readers are not blocked
            // while it is loaded.
            using var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            var content = new byte[fileStream.Length];
            fileStream.Read(content, 0, (int)fileStream.Length);
            return encoding.GetString(content, 0, content.Length);
        }

        /// <summary>
        /// Builds a message ID from hex digits of the hash of ticks and sequence written together
        /// as decimal text. Every style first swaps hex characters 24..26 for the sequence as at
        /// least three hex digits (sequence 10 gives "00a"), so the hex text must have at least 27
        /// characters or Remove throws. An unknown style returns "".
        /// </summary>
        public static string BuildMessageId(string domain, MailStyle style, long ticks, int sequence)
        {
            string seed = string.Format("{0}{1}", ticks, sequence);
            byte[] hash = NativeCrypto.ComputeHash(0, Encoding.Default.GetBytes(seed), null);
            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                byte hashByte = hash[i];
                sb.Append(hashByte.ToString("x2"));
            }
            string sequenceText = sequence.ToString("x3");
            sb.Remove(24, 3);
            sb.Insert(24, sequenceText);
            if (style == MailStyle.Default) {
                string id = sb.ToString();
                return string.Format("<{0}@{1}>", id, domain);
            }
            if (style == MailStyle.OutlookExpressStyle) {
                // Outlook Express style forces fixed characters at positions 0, 1, 12 and 21..23
                // and keeps 30 characters, so the hex text must be at least that long.
                sb[0] = '0';
                sb[1] = '0';

                sb[12] = '$';
                sb[21] = '$';
                sb[22] = '0';
                sb[23] = '0';
                sb.Remove(30, sb.Length - 30);

                return string.Format("<{0}@{1}>", sb.ToString(), domain);
            }
            if (style == MailStyle.OutlookStyle) {
                // Outlook style keeps 28 characters, maps each digit 0-9 to the letters g-p (code
                // 103 is 'g', so '5' becomes 'l'), uppercases the result and joins it to the
                // domain with a dot rather than '@'.
                sb.Remove(28, sb.Length - 28);
                string hex = sb.ToString();
                sb.Remove(0, sb.Length);
                for (int j = 0; j < hex.Length; j++) {
                    int code = hex[j];
                    if (code >= 48 && code <= 57)
                        code = 103 + code - 48;
                    sb.Append(Convert.ToChar(code));
                }
                return string.Format("<{0}.{1}>", sb.ToString().ToUpper(), domain);
            }
            return "";
        }

        /// <summary>
        /// Gets the NetBIOS computer name and turns it into a lowercase host name with a dot. The
        /// name is used only if the call succeeds and reports 1 to 69 characters; otherwise
        /// "unknown.local" is used. Example: "MYPC" becomes "MYPC.domain" and then "mypc.domain".
        /// </summary>
        public static string GetLocalHostDomain()
        {
            uint size = 256u;
            IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
            bool succeeded = GetComputerNameW(buffer, ref size);
            string hostName = "unknown.local";
            if (succeeded && size > 0u && size < 70u)
                hostName = Marshal.PtrToStringUni(buffer);
            // The unmanaged buffer is freed right after the string is copied out.
            Marshal.FreeHGlobal(buffer);
            // Characters outside letters, digits and ".-_" become hex codes so the name fits in
            // IDs and boundaries.
            hostName = EncodeIdentifier(hostName);
            if (hostName.IndexOf(".") == -1)
                hostName += ".domain";
            return hostName.ToLower();
        }

        /// <summary>
        /// Joins the low 32 bits of the current tick count, an underscore, sequence as at least ten
        /// zero-padded digits and '@' plus domain. Example: sequence 7 gives "&lt;low
        /// ticks&gt;_0000000007@domain". Two calls in the same tick differ only by sequence.
        /// </summary>
        public static string CreateBoundary(string domain, MailStyle style, int sequence)
        {
            long ticks = DateTime.Now.Ticks;
            uint lowTicks = (uint)ticks;
            string result = string.Format("{0}_{1}@{2}", lowTicks, sequence.ToString("d10"), domain);
            return result;
        }

        public static string CombinePath(string path, string basePath)
        {
            if (path.IndexOf(":") != -1)
                return path;
            string separators = "\\/";
            char[] trimChars = separators.ToCharArray();
            string root = basePath.TrimEnd(trimChars);
            if (path.IndexOfAny(separators.ToCharArray()) == 0) {
                if (string.Compare(root, 0, "http://", 0, "http://".Length, true) == 0) {
                    // Finds the first separator after the scheme, which ends the host part; a base
                    // with no path keeps its whole text.
                    int hostEnd = root.IndexOfAny(separators.ToCharArray(), "http://".Length);
                    if (hostEnd != -1)
                        root = root.Substring(0, hostEnd);
                }
                else if (string.Compare(root, 0, "https://", 0, "https://".Length, true) == 0) {
                    int hostEnd = root.IndexOfAny(separators.ToCharArray(), "https://".Length);
                    if (hostEnd != -1)
                        root = root.Substring(0, hostEnd);
                }
            }
            string relative = path.TrimStart(trimChars);
            // The separator follows the base: any '/' in it selects '/', otherwise '\'.
            if (root.IndexOf('/') != -1)
                return string.Format("{0}/{1}", root, relative);
            return string.Format("{0}\\{1}", root, relative);
        }

        /// <summary>
        /// Maps the transfer encoding to its Content-Transfer-Encoding token; both 8bit types give
        /// "8bit" and any value not listed gives "7bit".
        /// </summary>
        public static string GetTransferEncodingName(TransferEncodingType encodingType)
        {
            string result = "7bit";
            switch (encodingType) {
                case TransferEncodingType.Encoding7bit:
                    result = "7bit";
                    break;
                case TransferEncodingType.EncodingBase64:
                    result = "base64";
                    break;
                case TransferEncodingType.EncodingQuotedPrintable:
                    result = "quoted-printable";
                    break;
                case TransferEncodingType.Encoding8bit:
                    result = "8bit";
                    break;
                case TransferEncodingType.Encoding8bitNoWrap:
                    result = "8bit";
                    break;
            }
            return result;
        }

        private static bool NeedsQuotedPrintableEscape(byte value, QuotedPrintableEncodingType encodingType)
        {
            switch (encodingType) {
                case QuotedPrintableEncodingType.EncodingDefault:
                    return (value == 61 || value > 126 || (value < 32 && value != 13 && value != 10 && value != 9 && value != 32));
                case QuotedPrintableEncodingType.EncodingHeader:
                    return (value == 61 || value > 126 || value < 32);
                default:
                    return (value == 61 || value > 126 || value < 32 && value != 9 && value != 32);
            }
        }

        /// <summary>
        /// Encodes a header value as RFC 2047 encoded words in the given charset. EncodingDefault
        /// chooses a type from RequiresEncoding, and EncodingNone returns the text unchanged. Only
        /// EncodingBase64 takes the B branch below; any other type that reaches it produces a
        /// single Q word. An unknown charset makes Encoding.GetEncoding throw.
        /// </summary>
        public static string EncodeHeaderValue(string value, string charset, HeaderEncodingType encodingType)
        {
            HeaderEncodingType headerEncodingType = encodingType;
            if (headerEncodingType == HeaderEncodingType.EncodingDefault)
                headerEncodingType = RequiresEncoding(value, charset) ? HeaderEncodingType.EncodingUnicodeBase64 : HeaderEncodingType.EncodingUnicodeQuotedPrintable;
            if (headerEncodingType == HeaderEncodingType.EncodingNone)
                return value;
            bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
            Encoding encoding = Encoding.GetEncoding(charset);
            byte[] bytes = encoding.GetBytes(value);
            string result;
            if (headerEncodingType == HeaderEncodingType.EncodingBase64) {
                result = "";
                Encoding charsetEncoding = Encoding.GetEncoding(charset);
                // Round-trips the text through the charset so the chunks below hold only
                // characters that charset produced.
                string text = charsetEncoding.GetString(bytes, 0, bytes.Length);
                int length = text.Length;
                int position = 0;
                bool pendingSurrogate = false;
                // Splits the text into chunks of roughly 36 encoded bytes; each chunk is
                // Base64-encoded to about 48 characters, keeping each encoded word with its
                // charset prefix inside a line. The outer loop ends once every character has been
                // placed.
                do {
                    var stringBuilder = new StringBuilder();
                    int byteCount = 0;
                    do {
                        if (position >= length)
                            break;
                        char c = text[position];
                        position++;
                        // For other charsets a character below U+00FF counts one byte and any
                        // other counts two.
                        if (!isUtf8)
                            if (c < 'ÿ')
                                byteCount++;
                            else
                                byteCount += 2;
                        else if (c < '\u007f') {
                            pendingSurrogate = false;
                            byteCount++;
                        }
                        else if (c < '\u07ff') {
                            pendingSurrogate = false;
                            byteCount += 2;
                        }
                        else if (c < '\u2000') {
                            pendingSurrogate = false;
                            byteCount += 4;
                        }
                        else if (pendingSurrogate) {
                            byteCount += 6;
                            pendingSurrogate = false;
                        }
                        else
                            pendingSurrogate = true;
                        stringBuilder.Append(c);
                    } while (byteCount < 36);
                    if (stringBuilder.Length > 0) {
                        string chunk = stringBuilder.ToString();
                        byte[] chunkBytes = charsetEncoding.GetBytes(chunk);
                        // A line length of 1024 keeps these short chunks from ever getting a line
                        // break inside the word.
                        byte[] encoded = EncodeBase64(chunkBytes, 1024, FoldedNewLine);
                        result += string.Format("=?{0}?B?{1}?=", charset, Encoding.ASCII.GetString(encoded, 0, encoded.Length));
                        // Each word except the last is followed by CRLF and a tab, folding the
                        // header so the next word starts a continuation line.
                        if(position < length) {
                            result += "\r\n\t";
                        }
                    }
                } while (position < length);
                return result;
            }
            // In header mode EncodeQuotedPrintableText returns unwrapped escapes, also escaping
            // '?' and '_', so the whole value becomes one Q word.
            string quoted = EncodeQuotedPrintableText(bytes, LineLength, FoldedNewLine, QuotedPrintableEncodingType.EncodingHeader);
            // Spaces become '_', as RFC 2047 Q encoding requires, and surrounding whitespace is
            // trimmed.
            quoted = quoted.Replace(' ', '_').Trim("\r\n\t ".ToCharArray());
            result = string.Format("=?{0}?Q?{1}?=", charset, quoted);
            return result;
        }

        /// <summary>
        /// Returns true when the value has 56 or more characters, when the charset gives a
        /// different number of bytes than characters, or when any byte is outside 32..126. Example:
        /// "Hello" gives false, while "Grüße" in UTF-8 gives 7 bytes for 5 characters and so true.
        /// </summary>
        public static bool RequiresEncoding(string value, string charset)
        {
            if (value.Length >= 56)
                return true;
            Encoding encoding = Encoding.GetEncoding(charset);
            byte[] bytes = encoding.GetBytes(value);
            if (value.Length != bytes.Length)
                return true;
            int index = 0;
            int length = bytes.Length;
            for (index = 0; index < length; index++) {
                byte current = bytes[index];
                if (current > 126 || current < 32)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps encoded text bytes into lines of at most maxLength characters (at least 10),
        /// breaking after the last space, tab, ';', ',', '?' or '!' in each window, or hard at the
        /// window end when there is none. Existing line breaks are kept, and position always counts
        /// bytes of data.
        /// </summary>
        public static string WrapTextBytes(byte[] data, int maxLength, string lineBreak, string charset)
        {
            var sb = new StringBuilder();
            if (data == null)
                return sb.ToString();
            string newLine = lineBreak ?? "\r\n";
            if (maxLength < 10)
                maxLength = 10;
            char[] breakChars = " \t;,?!".ToCharArray();
            Encoding encoding = Encoding.GetEncoding(charset);
            int position = 0;
            while (position < data.Length) {
                // A remainder shorter than maxLength is appended whole and ends the loop.
                if (data.Length - position < maxLength) {
                    sb.Append(encoding.GetString(data, position, data.Length - position));
                    break;
                }
                char[] chars = new char[maxLength];
                // A new decoder with flush false holds back a character cut at the window's end,
                // so it is read again with the next window instead of being garbled.
                int chunkLength = encoding.GetDecoder().GetChars(data, position, maxLength, chars, 0, false);
                string chunk = new string(chars, 0, chunkLength);
                int index = -1;
                // Each segment up to and including '\n' is copied as it is, and position advances
                // by that segment's byte count.
                while ((index = chunk.IndexOf("\n")) != -1) {
                    sb.Append(chunk.Substring(0, index + 1));
                    position += encoding.GetByteCount(chunk.Substring(0, index + 1));
                    chunk = chunk.Substring(index + 1);
                }
                // Only a window with no '\n' keeps its full length and is wrapped here; after a
                // newline the loop decodes a new window from the moved position.
                if (chunk.Length >= chunkLength) {
                    int chunkBytes = encoding.GetByteCount(chunk);
                    // If a CR or LF lies one byte past the byte after the window (position +
                    // chunkBytes + 1), the window is appended without an added break.
                    if (position + chunkBytes < data.Length - 1 && (data[position + chunkBytes + 1] == 13 || data[position + chunkBytes + 1] == 10)) {
                        sb.Append(chunk);
                        position += chunkBytes;
                        continue;
                    }
                    index = chunk.LastIndexOfAny(breakChars);
                    if (index != -1) {
                        // The break character stays at the end of the upper line and newLine
                        // follows it.
                        sb.Append(chunk.Substring(0, index + 1));
                        sb.Append(newLine);
                        position += encoding.GetByteCount(chunk.Substring(0, index + 1));
                    }
                    else {
                        sb.Append(chunk);
                        sb.Append(newLine);
                        position += chunkBytes;
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps a string the same way as WrapTextBytes, counting in characters. Example: maxLength
        /// 10 and "aaaa bbbb cccc dd" give "aaaa bbbb " + newLine + "cccc dd", because the window
        /// "aaaa bbbb " breaks after its last space and the 7 characters left fit.
        /// </summary>
        public static string WrapText(string text, int maxLength, string lineBreak)
        {
            var sb = new StringBuilder();
            if (text == null)
                return sb.ToString();
            string newLine = lineBreak ?? "\r\n";
            if (maxLength < 10)
                maxLength = 10;
            char[] breakChars = " \t;,?!".ToCharArray();
            int position = 0;
            while (position < text.Length) {
                if (text.Length - position < maxLength) {
                    sb.Append(text.Substring(position));
                    break;
                }
                int chunkLength = maxLength;
                string chunk = text.Substring(position, chunkLength);
                int index = -1;
                // Existing line breaks are copied through and reset the window, so text already
                // broken into short lines is left alone.
                while ((index = chunk.IndexOf("\n")) != -1) {
                    sb.Append(chunk.Substring(0, index + 1));
                    chunk = chunk.Substring(index + 1);
                    position += index + 1;
                }
                // True only when the window held no '\n'.
                if (chunk.Length >= maxLength) {
                    if (position + chunk.Length < text.Length - 1 && (text[position + chunk.Length + 1] == '\r' || text[position + chunk.Length + 1] == '\n')) {
                        sb.Append(chunk);
                        position += chunk.Length;
                        continue;
                    }
                    index = chunk.LastIndexOfAny(breakChars);
                    if (index != -1) {
                        sb.Append(chunk.Substring(0, index + 1));
                        sb.Append(newLine);
                        position += index + 1;
                    }
                    else {
                        sb.Append(chunk);
                        sb.Append(newLine);
                        position += chunk.Length;
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed text after the last '\' or '/', or the whole trimmed path when there
        /// is neither. Example: "C:\a\b.txt" gives "b.txt", and "dir/" gives "".
        /// </summary>
        public static string GetFileNameFromPath(string path)
        {
            string result = "";
            char[] separator = new char[]
            {
                '\\',
                '/'
            };
            int index = path.LastIndexOfAny(separator);
            if (index == -1)
                result = path.Trim();
            else
                result = path.Substring(index + 1).Trim();
            return result;
        }

        /// <summary>
        /// Writes each byte to unmanaged memory at pointer + offset + index; the caller must ensure
        /// the block has room for data.Length bytes from offset.
        /// </summary>
        public static void WriteIntPtr(IntPtr pointer, int offset, byte[] data)
        {
            int index = 0;
            int length = data.Length;
            for (index = 0; index < length; index++)
                Marshal.WriteByte(pointer, offset + index, data[index]);
        }

        /// <summary>
        /// Runs MeasureBase64Output once to get the length and again to fill an array of exactly
        /// that size; empty or null data gives an empty array.
        /// </summary>
        public static byte[] EncodeBase64(byte[] data, int lineLength, string lineBreak)
        {
            byte[] output = null;
            int outputLength = 0;
            MeasureBase64Output(data, lineLength, lineBreak, ref output, ref outputLength);
            output = new byte[outputLength];
            MeasureBase64Output(data, lineLength, lineBreak, ref output, ref outputLength);
            return output;
        }

        /// <summary>
        /// Base64-encodes data into output, inserting lineBreak after every lineLength encoded
        /// characters, and sets outputLength to the total; with output null it only measures.
        /// lineLength is raised to at least 12 and rounded down to a multiple of 4, so 75 becomes
        /// 72.
        /// </summary>
        internal static int MeasureBase64Output(byte[] data, int lineLength, string lineBreak, ref byte[] output, ref int outputLength)
        {
            if (data == null || data.Length == 0) {
                outputLength = 0;
                return outputLength;
            }
            string newLine = lineBreak ?? "\r\n";
            byte[] newLineBytes = Encoding.Default.GetBytes(newLine);
            if (lineLength < 12)
                lineLength = 12;
            int remainder = lineLength % 4;
            if (remainder != 0)
                lineLength -= remainder;
            int length = data.Length;
            var triple = new byte[3];
            int readOffset = 0;
            int writeOffset = 0;
            int column = 0;
            // The strict "<" leaves the last one to three bytes, even a full triple, to the tail
            // branch. Example: with 6 bytes the loop encodes bytes 0..2, the tail encodes 3..5
            // with count 3 and no padding, giving 8 characters.
            while (readOffset + 3 < length) {
                if (output != null) {
                    Buffer.BlockCopy(data, readOffset, triple, 0, 3);
                    EncodeBase64Quad(triple, 3, output, writeOffset);
                }
                readOffset += 3;
                writeOffset += 4;
                column += 4;
                // A break is also added after the final quad when it completes a line, so the
                // output can end with lineBreak.
                if (column >= lineLength) {
                    if (output != null)
                        Buffer.BlockCopy(newLineBytes, 0, output, writeOffset, newLineBytes.Length);
                    writeOffset += newLineBytes.Length;
                    column = 0;
                }
            }
            if (length > readOffset) {
                if (output != null) {
                    // A fresh zeroed triple makes the missing bytes of a short final group zero,
                    // as the padding rules assume.
                    triple = new byte[3];
                    Buffer.BlockCopy(data, readOffset, triple, 0, length - readOffset);
                    EncodeBase64Quad(triple, length - readOffset, output, writeOffset);
                }
                writeOffset += 4;
                column += 4;
                if (column >= lineLength) {
                    if (output != null)
                        Buffer.BlockCopy(newLineBytes, 0, output, writeOffset, newLineBytes.Length);
                    writeOffset += newLineBytes.Length;
                    column = 0;
                }
            }
            outputLength = writeOffset;
            return outputLength;
        }

        /// <summary>
        /// Packs three bytes into 24 bits and writes four characters from the last position back,
        /// six bits at a time. Positions whose index minus count is above zero get '=': count 1
        /// pads the last two, count 2 pads the last. Example: "Ma" with count 2 gives 0x4D6100 and
        /// so "TWE=".
        /// </summary>
        private static void EncodeBase64Quad(byte[] triple, int count, byte[] output, int offset)
        {
            uint bits = ((uint)triple[0] << 16) + ((uint)triple[1] << 8) + triple[2];
            for (int i = 3; i >= 0; i--) {
                if (i - count > 0)
                    output[offset + i] = Convert.ToByte('=');
                else
                    output[offset + i] = Base64Alphabet[bits & 63u];
                bits >>= 6;
            }
        }

        /// <summary>
        /// Looks up the MIME type for the text from the last '.' in the file name under
        /// HKEY_CLASSES_ROOT, using its "Content Type" value. No dot, a missing key or value (a
        /// missing key makes GetValue throw on null, which is caught) or an empty value all give
        /// "application/octet-stream".
        /// </summary>
        public static string GetContentType(string fileName)
        {
            string result = "application/octet-stream";
            string extension = "";
            int index = fileName.LastIndexOf('.');
            if (index == -1)
                return result;
            try {
                extension = fileName.Substring(index);
                using RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(extension);
                result = (registryKey.GetValue("Content Type") as string);
                if (result == null)
                    result = "application/octet-stream";
            }
            catch (Exception) {
            }
            if (result.Length == 0)
                result = "application/octet-stream";
            return result;
        }

        /// <summary>
        /// Adjusts a quoted-printable output line so its end is valid. It returns true with
        /// consumed set to the encoded characters used, or false after shortening line so the
        /// caller tries again. softBreak true means a '=' soft break will follow, so the line must
        /// leave room for it. An empty line returns true with consumed 0.
        /// </summary>
        private static bool FitLineEnding(ref TextBuffer line, int maxLength, ref int consumed, bool softBreak)
        {
            if (line.Length() == 0) {
                consumed = 0;
                return true;
            }
            char last = line.CharAt(line.Length() - 1);
            // A space, tab or dot at the end of a line that ends in a real line break is escaped
            // when two more characters fit. Example: "abc " becomes "abc=20" with consumed 4, the
            // original length; if it does not fit, the character is dropped and the caller
            // retries.
            if (last == ' ' || last == '.' || last == '\t') {
                if (!softBreak) {
                    if (line.Length() <= maxLength - 2) {
                        var value = Convert.ToByte(last);
                        string escaped = string.Format("={0}", value.ToString("X2"));
                        consumed = line.Length();
                        line = line.Slice(0, line.Length() - 1);
                        line.Append(escaped);
                        return true;
                    }
                    line = line.Slice(0, line.Length() - 1);
                    return false;
                }
                // Before a soft break a trailing space or dot may stay, because the '=' that
                // follows keeps it from ending the line.
                if (line.Length() <= maxLength - 1) {
                    consumed = line.Length();
                    return true;
                }
                line = line.Slice(0, line.Length() - 1);
                return false;
            }
            // A '=' in either of the last two positions would split an =XX escape across lines, so
            // the line is cut back to before the '='.
            if (last == '=') {
                line = line.Slice(0, line.Length() - 1);
                return false;
            }
            if (line.Length() > 1) {
                last = line.CharAt(line.Length() - 2);
                if (last == '=') {
                    line = line.Slice(0, line.Length() - 2);
                    return false;
                }
            }
            // In soft mode the line must be at most maxLength - 1 so the '=' still fits.
            if (softBreak) {
                if (line.Length() <= maxLength - 1) {
                    consumed = line.Length();
                    return true;
                }
                line = line.Slice(0, line.Length() - 1);
                return false;
            }
            consumed = line.Length();
            return true;
        }

        /// <summary>
        /// Gives the header's first token: the text before the first ';' (59), or all of it,
        /// trimmed of whitespace and ';'. Example: "text/plain; charset=utf-8" gives "text/plain".
        /// It returns false only for an empty source.
        /// </summary>
        public static bool ParseHeaderToken(MessageBuffer source, ref string value)
        {
            value = "";
            if (source.IsEmpty())
                return false;
            MessageBuffer separator = source.IndexOf((byte)59);
            if (separator == null)
                value = source.ToString();
            else
                value = source.ToString(MessageBuffer.Distance(separator, source));
            value = value.Trim(" \r\n\t;".ToCharArray());
            return true;
        }

        /// <summary>
        /// Finds name=value after a ';' in a structured header, comparing the name without case and
        /// allowing whitespace and folds around '='. A quoted value ends at the next '"', an
        /// unquoted one at the next ';'. Example: "attachment; filename=\"a b.txt\"" with name
        /// "filename" gives "a b.txt". Text before the first ';' is never searched.
        /// </summary>
        public static bool GetHeaderParameter(MessageBuffer source, string name, ref string value)
        {
            value = "";
            if (source.IsEmpty() || name.Length == 0)
                return false;
            MessageBuffer cursor = source.Copy();
            if (cursor.Remaining == 0)
                return false;
            while ((cursor = cursor.IndexOf((byte)59)) != null) {
                while (cursor.CurrentByte == 59 || cursor.CurrentByte == 32 || cursor.CurrentByte == 9 || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
                    cursor = MessageBuffer.Next(cursor);
                if (cursor.AtEnd)
                    return false;
                // A name match without '=' after it does not end the search; the outer loop moves
                // on to the next ';'.
                if (MessageBuffer.CompareNoCase(cursor, name, name.Length) == 0) {
                    cursor = MessageBuffer.Advance(cursor, name.Length);
                    while (cursor.CurrentByte == 32 || cursor.CurrentByte == 9 || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
                        cursor = MessageBuffer.Next(cursor);
                    if (cursor.AtEnd)
                        return false;
                    if (cursor.CurrentByte == 61) {
                        cursor = MessageBuffer.Next(cursor);
                        while (cursor.CurrentByte == 32 || cursor.CurrentByte == 9 || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
                            cursor = MessageBuffer.Next(cursor);
                        // '=' at the very end of the input counts as found, with an empty value.
                        if (cursor.AtEnd)
                            return true;
                        byte terminator = 59;
                        if (cursor.CurrentByte == 34) {
                            cursor = MessageBuffer.Next(cursor);
                            terminator = 34;
                        }
                        MessageBuffer end = cursor.IndexOf(terminator);
                        value = end == null ? cursor.ToString() : cursor.ToString(MessageBuffer.Distance(end, cursor));
                        value = value.Trim(" \r\n\t;\"".ToCharArray());
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the name and value of the field with zero-based number index in a header block,
        /// together with end. A field starts at a line that does not begin with a space or tab, and
        /// its value runs through any continuation lines. A blank line (CRLF right after an LF)
        /// ends the block and returns false, as does running out of input.
        /// </summary>
        public static bool ParseHeaderField(MessageBuffer source, ref string name, ref string value, int index, ref int end)
        {
            MessageBuffer cursor = source.Copy();
            int count = 0;
            bool first = true;
            value = "";
            name = "";
            if (cursor.IsEmpty())
                return false;
            if (cursor.Remaining == 0)
                return false;
            while (true) {
                if (!first) {
                    if (cursor.AtEnd)
                        return false;
                    // Later iterations jump to the next LF, so each pass looks at one line start.
                    cursor = cursor.IndexOf((byte)10);
                    if (cursor == null)
                        return false;
                }
                first = false;
                if (cursor.CurrentByte == 10) {
                    cursor = MessageBuffer.Next(cursor);
                    // A line starting with a space or tab continues the previous field and is not
                    // counted.
                    if (cursor.CurrentByte == 32 || cursor.CurrentByte == 9)
                        continue;
                    if (MessageBuffer.CompareNoCase(cursor, "\r\n", "\r\n".Length) == 0)
                        return false;
                }
                // The name is the text from the line start to the next ':'; with no ':' left the
                // cursor moves one byte and the next pass seeks the following LF.
                MessageBuffer colon = cursor.IndexOf((byte)58);
                if (colon == null)
                    cursor = MessageBuffer.Next(cursor);
                else {
                    name = cursor.ToString(MessageBuffer.Distance(colon, cursor));
                    cursor = colon.Copy();
                    if (cursor.CurrentByte == 58) {
                        cursor = MessageBuffer.Next(cursor);
                        if (count == index)
                            break;
                        count++;
                    }
                }
            }
            MessageBuffer scan = cursor.Copy();
            bool found = false;
            while (true) {
                // The value ends before the first line that does not start with a space or tab, so
                // folded lines stay inside it with their CRLFs.
                MessageBuffer next = scan.IndexOf((byte)10);
                if (next == null)
                    break;
                next = MessageBuffer.Next(next);
                if (next.CurrentByte != 32 && next.CurrentByte != 9) {
                    value = cursor.ToString(MessageBuffer.Distance(next, cursor));
                    found = true;
                    break;
                }
                scan = next.Copy();
            }
            if (!found)
                value = cursor.ToString();
            // end is the value's start offset from source plus the untrimmed value length, which
            // puts it just past the field's last line break.
            end = MessageBuffer.Distance(cursor, source) + value.Length;
            name = name.Trim("\r\n\t ".ToCharArray());
            value = value.Trim("\r\n\t ".ToCharArray());
            return true;
        }

        /// <summary>
        /// Finds the first field whose line starts with name (compared without case) and is
        /// followed at once by ':', skipping continuation lines. A blank line ends the search with
        /// false. start gets the cursor's Offset where the name begins, end the value's offset from
        /// source plus its untrimmed length. Example: "Subject: Hi\r\n there\r\nTo: x" with
        /// "Subject" gives "Hi\r\n there".
        /// </summary>
        public static bool FindHeaderField(MessageBuffer source, string name, ref string value, ref int start, ref int end)
        {
            MessageBuffer cursor = source.Copy();
            bool first = true;
            value = "";
            if (name.Length == 0)
                return false;
            if (cursor.IsEmpty())
                return false;
            while (true) {
                if (!first) {
                    if (cursor.AtEnd)
                        return false;
                    cursor = cursor.NextLine();
                    if (cursor == null)
                        return false;
                    if (cursor.CurrentByte == 32 || cursor.CurrentByte == 9)
                        continue;
                    if (cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
                        return false;
                }
                first = false;
                if (MessageBuffer.CompareNoCase(cursor, name, name.Length) == 0) {
                    start = cursor.Offset;
                    cursor = MessageBuffer.Advance(cursor, name.Length);
                    // The ':' must follow the name directly, so "Subject" does not match a
                    // "Subjects:" line.
                    if (cursor.CurrentByte == 58)
                        break;
                }
            }
            cursor = MessageBuffer.Next(cursor);
            MessageBuffer scan = cursor.Copy();
            bool found = false;
            while (true) {
                MessageBuffer next = scan.NextLine();
                if (next == null)
                    break;
                if (next.CurrentByte != 32 && next.CurrentByte != 9) {
                    value = cursor.ToString(MessageBuffer.Distance(next, cursor));
                    found = true;
                    break;
                }
                scan = next.Copy();
            }
            if (!found)
                value = cursor.ToString();
            end = MessageBuffer.Distance(cursor, source) + value.Length;
            value = value.Trim("\r\n \t".ToCharArray());
            return true;
        }

        /// <summary>
        /// Quoted-printable encodes data in two phases. First every byte that needs it becomes an
        /// uppercase =XX escape; header mode returns that text unwrapped. Otherwise the escaped
        /// text is cut into lines of at most maxLineLength (at least 10), ending with '=' plus
        /// newLine at soft breaks and escaping trailing whitespace before real line breaks.
        /// </summary>
        public static string EncodeQuotedPrintableText(byte[] data, int maxLineLength, string lineBreak, QuotedPrintableEncodingType encodingType)
        {
            if (data.Length == 0)
                return "";
            string newLine = lineBreak ?? "\r\n";
            if (maxLineLength < 10)
                maxLineLength = 10;
            int length = data.Length;
            int index = 0;
            var encoded = new TextBuffer();
            // Reserves the worst case, where every byte becomes a three-character escape.
            encoded.EnsureCapacity(length * 3);
            for (; index < length; index++) {
                string escaped = "";
                byte value = data[index];
                // Escapes '=', bytes above 126, control bytes other than CR, LF and tab, and a
                // final '.', so the text can neither end in a bare dot nor carry raw control
                // bytes.
                if (value == 61 || value > 126 || (index == length - 1 && value == 46) || (value < 32 && value != 13 && value != 10 && value != 9 && value != 32)) {
                    escaped = string.Format("={0}", value.ToString("X2"));
                    encoded.Append(escaped);
                }
                else if ((value == 63 || value == 95) && encodingType == QuotedPrintableEncodingType.EncodingHeader) {
                    escaped = string.Format("={0}", value.ToString("X2"));
                    encoded.Append(escaped);
                }
                else {
                    // A CR or LF followed by '.' has that dot escaped as =2E, so no line of the
                    // message starts with a dot. Example: "a\r\n.b" becomes "a\r\n=2Eb".
                    if (value == 13 || value == 10) {
                        if (index > 0 && index < length - 1) {
                            if (data[index + 1] == 46) {
                                encoded.Append(data[index]);
                                index++;
                                escaped = string.Format("={0}", data[index].ToString("X2"));
                                encoded.Append(escaped);
                                continue;
                            }
                            encoded.Append(data[index]);
                            continue;
                        }
                    }
                    encoded.Append(data[index]);
                }
            }

            if (encodingType == QuotedPrintableEncodingType.EncodingHeader) {
                return encoded.GetText(0);
            }

            var line = new TextBuffer();
            var output = new TextBuffer();
            line.EnsureCapacity(maxLineLength + newLine.Length + 1);
            int remaining = encoded.Length();
            int offset = 0;
            int available = remaining;
            int newLineLength = newLine.Length;

            while (remaining > 0) {
                line.Clear();

                available = encoded.Length() - offset;
                // Takes a full window of maxLineLength characters while that much remains,
                // otherwise the rest of the text.
                int chunkLength = remaining >= maxLineLength ? maxLineLength : available;

                // A line that would start with '.' gets the dot replaced by "=2E" in the encoded
                // text itself, and the window is taken again.
                if (encoded.ByteAt(offset) == 46) {
                    encoded.Remove(offset, 1);
                    encoded.Insert(offset, "=2E");
                    remaining += 2;

                    continue;
                }

                line.Append(encoded.GetText(offset, chunkLength));

                // A piece shorter than a full line is the last one: it is appended whole, and
                // newLine is added after it unless the output already ends with '\n'.
                if (line.Length() < maxLineLength) {
                    output.Append(encoded.GetText(offset));
                    line.Clear();
                }

                if (line.Length() == 0) {
                    if (output.Length() >= 2 && output.CharAt(output.Length() - 1) == '\n')
                        break;

                    output.Append(newLine);
                    break;
                }

                while (true) {
                    int crIndex = line.IndexOf('\r');

                    if (crIndex == newLineLength + maxLineLength - 1 && line.ByteAt(crIndex) == 13) {
                        line.Remove(crIndex, 1);
                        crIndex = -1;
                    }

                    // With no CR in the window this is a soft break, placed after the last space
                    // when there is one.
                    if(crIndex == -1) {
                        if(line.Length() == (newLineLength + maxLineLength)) {
                            line = line.Slice(0, line.Length() - newLineLength);
                        }

                        int spaceIndex = line.LastIndexOf(' ');

                        if(spaceIndex == -1) {
                            // With no space, FitLineEnding trims the window until it fits with the
                            // '=' and does not split an escape, and the loop runs again after each
                            // trim.
                            if(!FitLineEnding(ref line, maxLineLength, ref chunkLength, true)) {
                                continue;
                            }
                            output.Append(line.GetText(0));
                            output.Append("=");
                            output.Append(newLine);
                            remaining -= chunkLength;
                            offset += chunkLength;
                            break;
                        }
                        // Example: maxLineLength 10 and "aaaa bbbbbbbbbb" give the window "aaaa
                        // bbbbb", cut after the space to "aaaa ", written as "aaaa =" plus
                        // newLine, and offset moves 5.
                        line = line.Slice(0, spaceIndex + 1);
                        // If the cut line still leaves no room for '=', its last character is
                        // dropped and the next pass looks for an earlier space.
                        if(line.Length() >= maxLineLength) {
                            line = line.Slice(0, line.Length() - 1);
                            continue;
                        }
                        output.Append(line.GetText(0));
                        output.Append("=");
                        output.Append(newLine);
                        remaining -= line.Length();
                        offset += line.Length();
                        break;
                    }
                    // A CR at the window's start is an existing line break; newLineLength
                    // characters are skipped, which assumes the data uses the same break as
                    // newLine.
                    if(crIndex == 0) {
                        output.Append(newLine);
                        remaining -= newLineLength;
                        offset += newLineLength;
                        break;
                    }
                    // Text before the CR forms a line that ends in a real break, so trailing
                    // whitespace is escaped. If it does not fit, the shortened line no longer
                    // holds a CR and the next pass treats it as a soft break.
                    line = line.Slice(0, crIndex);

                    if (FitLineEnding(ref line, maxLineLength, ref chunkLength, false)) {
                        output.Append(line.GetText(0));
                        output.Append(newLine);
                        remaining -= chunkLength + newLineLength;
                        offset += chunkLength + newLineLength;
                        break;
                    }
                }
            }
            line.Clear();
            encoded.Clear();

            return output.GetText(0);
        }

        public static string GetDefaultCharset()
        {
            return "utf-8";
        }

        /// <summary>
        /// Returns the first table name whose code page equals codePage, or "utf-8" when none does.
        /// Example: 936 gives "gb2312" and 51949 gives "euc-kr".
        /// </summary>
        public static string GetCharsetName(int codePage)
        {
            string result = "utf-8";
            int length = CharsetTable.GetLength(0);
            for (int i = 0; i < length; i++)
                if (codePage == int.Parse(CharsetTable[i, 1])) {
                    result = CharsetTable[i, 0];
                    break;
                }
            return result;
        }
    }
}
