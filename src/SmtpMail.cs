using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Represents an e-mail message to send with SmtpClient.
    /// </summary>
    public class SmtpMail
    {
        private MailAddress m_from = new MailAddress("");
        private MailAddress m_returnPath = new MailAddress("");
        private AddressCollection m_to = new AddressCollection();
        private AddressCollection m_cc = new AddressCollection();
        private AddressCollection m_bcc = new AddressCollection();
        private HeaderCollection m_headers = new HeaderCollection();
        private ArrayList m_attachments = new ArrayList();
        private string m_subject = "";
        private string m_textBody = "";
        private string m_htmlBody = "";
        private string m_charset = MimeCodec.GetDefaultCharset();
        private HeaderEncodingType m_headerEncoding = HeaderEncodingType.EncodingDefault;
        private DeliveryNotificationOptions m_deliveryNotification = DeliveryNotificationOptions.None;
        private static int s_sequence = 0;

        /// <summary>
        /// Creates a mail; licenseCode is the license key, or "TryIt" in the trial period.
        /// </summary>
        /// <param name="licenseCode">The license code.</param>
        public SmtpMail(string licenseCode)
        {
            if (!MimeCodec.IsKeyFormatValid(licenseCode, "", true))
            {
                MimeCodec.CheckEvaluationPeriod(licenseCode, typeof(SmtpMail));
            }
        }

        /// <summary>
        /// Gets or sets the sender.
        /// </summary>
        public MailAddress From
        {
            get { return m_from; }
            set { m_from = value; }
        }

        /// <summary>
        /// Gets or sets the envelope sender; an empty address sends from From.
        /// </summary>
        public MailAddress ReturnPath
        {
            get { return m_returnPath; }
            set { m_returnPath = value; }
        }

        /// <summary>
        /// Gets or sets the To recipients.
        /// </summary>
        public AddressCollection To
        {
            get { return m_to; }
            set { m_to = value; }
        }

        /// <summary>
        /// Gets or sets the Cc recipients.
        /// </summary>
        public AddressCollection Cc
        {
            get { return m_cc; }
            set { m_cc = value; }
        }

        /// <summary>
        /// Gets or sets the Bcc recipients.
        /// </summary>
        public AddressCollection Bcc
        {
            get { return m_bcc; }
            set { m_bcc = value; }
        }

        /// <summary>
        /// Gets all recipients: To, Cc and Bcc.
        /// </summary>
        public AddressCollection Recipients
        {
            get
            {
                // A new collection is built on each call, so adding to it does not change the
                // mail. An address listed in both To and Cc appears twice.
                AddressCollection recipients = new AddressCollection();
                recipients.AddRange(m_to);
                recipients.AddRange(m_cc);
                recipients.AddRange(m_bcc);
                return recipients;
            }
        }

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        public string Subject
        {
            get { return m_subject; }
            // Null is stored as "" so that the Length checks in GetEncodedContent never see null.
            set { m_subject = (value == null) ? "" : value; }
        }

        /// <summary>
        /// Gets or sets the plain text body.
        /// </summary>
        public string TextBody
        {
            get { return m_textBody; }
            set { m_textBody = (value == null) ? "" : value; }
        }

        /// <summary>
        /// Gets or sets the html body.
        /// </summary>
        public string HtmlBody
        {
            get { return m_htmlBody; }
            set { m_htmlBody = (value == null) ? "" : value; }
        }

        /// <summary>
        /// Gets the headers written before the standard ones.
        /// </summary>
        public HeaderCollection Headers
        {
            get { return m_headers; }
        }

        /// <summary>
        /// Gets or sets the charset of the headers and the bodies.
        /// </summary>
        public string Charset
        {
            get { return m_charset; }
            set { m_charset = value; }
        }

        /// <summary>
        /// Gets or sets how non-ASCII header values are encoded.
        /// </summary>
        public HeaderEncodingType HeaderEncoding
        {
            get { return m_headerEncoding; }
            set { m_headerEncoding = value; }
        }

        /// <summary>
        /// Gets or sets the delivery status notification requested for the recipients.
        /// </summary>
        public DeliveryNotificationOptions DeliveryNotification
        {
            get { return m_deliveryNotification; }
            set { m_deliveryNotification = value; }
        }

        /// <summary>
        /// Attaches a file.
        /// </summary>
        /// <param name="fileName">The path of the file.</param>
        public void AddAttachment(string fileName)
        {
            // The file is read when it is added. Changes to the file made later are not sent, and
            // only the file name part of the path is kept.
            m_attachments.Add(new object[] { MimeCodec.GetFileNameFromPath(fileName), File.ReadAllBytes(fileName) });
        }

        /// <summary>
        /// Gets the MIME text of the mail.
        /// </summary>
        public byte[] EncodedContent
        {
            get { return GetEncodedContent(ServerProtocol.SMTP); }
        }

        internal byte[] GetEncodedContent(ServerProtocol protocol)
        {
            StringBuilder sb = new StringBuilder();
            string domain = MimeCodec.GetLocalHostDomain();
            // Interlocked gives concurrent builds distinct numbers. The number seeds the
            // Message-ID and both boundaries: sequence 5 gives 10 for the alternative boundary and
            // 11 for the mixed one, so the two never match within one message.
            int sequence = System.Threading.Interlocked.Increment(ref s_sequence);

            // Custom headers come before the standard ones. Every entry must be a HeaderItem, or
            // the cast gives null and reading HeaderValue throws.
            for (int i = 0; i < m_headers.Count; i++)
            {
                HeaderItem item = m_headers[i] as HeaderItem;
                // An empty value, such as one parsed from text with no colon, is skipped instead
                // of writing "Key: ".
                if (item.HeaderValue.Length > 0)
                {
                    sb.Append(String.Format("{0}: {1}\r\n", item.HeaderKey, item.HeaderValue));
                }
            }

            sb.Append(String.Format("From: {0}\r\n", m_from.ToEncodedString(m_headerEncoding, m_charset)));
            AppendAddressHeader(sb, "To", m_to);
            AppendAddressHeader(sb, "Cc", m_cc);
            // Over SMTP, Bcc recipients get the message only through RCPT TO, so the header is
            // left out and the other recipients cannot see them.
            if (protocol != ServerProtocol.SMTP)
            {
                AppendAddressHeader(sb, "Bcc", m_bcc);
            }
            sb.Append(String.Format("Subject: {0}\r\n", EncodeHeaderText(m_subject, m_headerEncoding, m_charset)));

            // A Date or Message-ID given in Headers, matched ignoring case, suppresses the
            // generated one, so it is never written twice.
            if (m_headers.SearchKey("Date") == -1)
            {
                // The en-US culture keeps the day and month names in English whatever the thread
                // culture is.
                string date = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                // "zzz" yields an offset such as "+02:00". Removing the character three from the
                // end drops the colon and gives "+0200", the zone form a Date header uses.
                sb.Append(String.Format("Date: {0}\r\n", date.Remove(date.Length - 3, 1)));
            }
            if (m_headers.SearchKey("Message-ID") == -1)
            {
                sb.Append(String.Format("Message-ID: {0}\r\n",
                    MimeCodec.BuildMessageId(domain, MailStyle.Default, DateTime.Now.Ticks, sequence)));
            }
            sb.Append("MIME-Version: 1.0\r\n");

            string body;
            // With both bodies, plain text comes first and HTML last inside multipart/alternative.
            // With neither, a plain part with empty text is still written.
            if (m_textBody.Length > 0 && m_htmlBody.Length > 0)
            {
                string boundary = MimeCodec.CreateBoundary(domain, MailStyle.Default, sequence * 2);
                // Each part returned by TextPart ends in a line break, so every "--boundary"
                // delimiter starts its own line.
                body = String.Format("Content-Type: multipart/alternative;\r\n\tboundary=\"{0}\"\r\n\r\n--{0}\r\n{1}--{0}\r\n{2}--{0}--\r\n",
                    boundary, TextPart("text/plain", m_textBody), TextPart("text/html", m_htmlBody));
            }
            else if (m_htmlBody.Length > 0)
            {
                body = TextPart("text/html", m_htmlBody);
            }
            else
            {
                body = TextPart("text/plain", m_textBody);
            }

            // Attachments wrap the body built above as the first part of multipart/mixed.
            if (m_attachments.Count > 0)
            {
                string boundary = MimeCodec.CreateBoundary(domain, MailStyle.Default, sequence * 2 + 1);
                StringBuilder mixed = new StringBuilder();
                mixed.Append(String.Format("Content-Type: multipart/mixed;\r\n\tboundary=\"{0}\"\r\n\r\n--{0}\r\n{1}", boundary, body));
                foreach (object[] attachment in m_attachments)
                {
                    string name = EncodeHeaderText((string)attachment[0], m_headerEncoding, m_charset);
                    // EncodeBase64 returns bytes that are plain ASCII, so decoding them as ASCII
                    // loses nothing.
                    string data = Encoding.ASCII.GetString(MimeCodec.EncodeBase64((byte[])attachment[1], MimeCodec.LineLength, MimeCodec.NewLine));
                    mixed.Append(String.Format("--{0}\r\nContent-Type: {1};\r\n\tname=\"{2}\"\r\nContent-Transfer-Encoding: {3}\r\nContent-Disposition: attachment;\r\n\tfilename=\"{2}\"\r\n\r\n{4}",
                        boundary, MimeCodec.GetContentType((string)attachment[0]), name,
                        MimeCodec.GetTransferEncodingName(TransferEncodingType.EncodingBase64), EndLine(data)));
                }
                mixed.Append(String.Format("--{0}--\r\n", boundary));
                body = mixed.ToString();
            }

            sb.Append(body);
            // Custom header values and names that need no encoding go out raw, so the whole text
            // is converted with the message charset.
            return Encoding.GetEncoding(m_charset).GetBytes(sb.ToString());
        }

        private string TextPart(string contentType, string text)
        {
            // The text is turned into bytes in the declared charset before quoted-printable, so
            // the escapes match the charset named in the part header.
            byte[] data = Encoding.GetEncoding(m_charset).GetBytes(text);
            return String.Format("Content-Type: {0};\r\n\tcharset=\"{1}\"\r\nContent-Transfer-Encoding: {2}\r\n\r\n{3}",
                contentType, m_charset, MimeCodec.GetTransferEncodingName(TransferEncodingType.EncodingQuotedPrintable),
                EndLine(MimeCodec.EncodeQuotedPrintableText(data, MimeCodec.LineLength, MimeCodec.NewLine, QuotedPrintableEncodingType.EncodingDefault)));
        }

        private static string EndLine(string text)
        {
            // Text that already ends in "\n" is left as it is. Anything else gets CRLF so the next
            // boundary is not glued onto the data.
            return text.EndsWith("\n") ? text : text + "\r\n";
        }

        private void AppendAddressHeader(StringBuilder sb, string key, AddressCollection addresses)
        {
            if (addresses.Count > 0)
            {
                sb.Append(String.Format("{0}: {1}\r\n", key, addresses.ToEncodedString(m_headerEncoding, m_charset)));
            }
        }

        internal static string EncodeHeaderText(string text, HeaderEncodingType encoding, string charset)
        {
            // The original string is returned unchanged when no encoding is needed.
            // ToEncodedString relies on that equality to decide whether to quote the name.
            if (!MimeCodec.RequiresEncoding(text, charset))
            {
                return text;
            }
            return MimeCodec.EncodeHeaderValue(text, charset, encoding);
        }
    }

    /// <summary>
    /// Represents an e-mail address with an optional display name.
    /// </summary>
    public class MailAddress
    {
        private string m_name = "";
        private string m_address = "";
        private string m_additional = "";

        /// <summary>
        /// The server error for this recipient, set when RCPT TO fails.
        /// </summary>
        internal SmtpServerException RcptToError = null;

        /// <summary>
        /// Parses "Name &lt;a@b&gt;", "&lt;a@b&gt;" or "a@b".
        /// </summary>
        /// <param name="address">The address text.</param>
        public MailAddress(string address)
        {
            // A null address throws here.
            address = address.Trim();
            // The last '<' starts the address, so a '<' inside the display name does not cut it
            // short.
            int pos = address.LastIndexOf('<');
            if (pos == -1)
            {
                m_address = address;
                return;
            }

            // Spaces, tabs and quote marks are stripped from both ends of the display name.
            m_name = address.Substring(0, pos).Trim(" \t\"".ToCharArray());
            int end = address.IndexOf('>', pos);
            // With no closing '>', the rest of the text after '<' becomes the address.
            m_address = ((end == -1) ? address.Substring(pos + 1) : address.Substring(pos + 1, end - pos - 1)).Trim();
        }

        /// <summary>
        /// Gets the e-mail address.
        /// </summary>
        public string Address
        {
            get { return m_address; }
        }

        /// <summary>
        /// Gets or sets extra ESMTP parameters sent after the address in MAIL FROM and RCPT TO.
        /// </summary>
        public string Additional
        {
            get { return m_additional; }
            set { m_additional = (value == null) ? "" : value; }
        }

        /// <summary>
        /// Returns the RCPT TO command for this address.
        /// </summary>
        public string ToRcptToString()
        {
            if (m_additional.Length == 0)
            {
                return String.Format("RCPT TO:<{0}>\r\n", m_address);
            }
            return String.Format("RCPT TO:<{0}> {1}\r\n", m_address, m_additional);
        }

        /// <summary>
        /// Returns the address as a header value, the name encoded where it needs to be.
        /// </summary>
        public string ToEncodedString(HeaderEncodingType encoding, string charset)
        {
            if (m_name.Length == 0)
            {
                return m_address;
            }
            string name = SmtpMail.EncodeHeaderText(m_name, encoding, charset);
            // An unchanged name is plain text, so it is put in quotes to stop commas or other
            // specials from splitting the address list. An encoded name stays unquoted.
            if (name == m_name)
            {
                name = String.Format("\"{0}\"", m_name);
            }
            return String.Format("{0} <{1}>", name, m_address);
        }

        /// <summary>
        /// Returns a copy of this address.
        /// </summary>
        public MailAddress Copy()
        {
            // RcptToError is not carried over to the copy.
            MailAddress address = new MailAddress("");
            address.m_name = m_name;
            address.m_address = m_address;
            address.m_additional = m_additional;
            return address;
        }
    }

    /// <summary>
    /// A list of MailAddress.
    /// </summary>
    public class AddressCollection : ArrayList
    {
        /// <summary>
        /// Creates an empty list.
        /// </summary>
        public AddressCollection()
        {
        }

        /// <summary>
        /// Parses a list of addresses separated by commas or semicolons.
        /// </summary>
        /// <param name="addresses">The address list, as in a To header.</param>
        /// <param name="decode">true to decode RFC 2047 encoded names.</param>
        public AddressCollection(string addresses, bool decode)
        {
            bool quoted = false;
            bool angled = false;
            int start = 0;
            // The loop runs one step past the end and treats that step as a ','. This flushes the
            // last item without a trailing separator.
            for (int i = 0; i <= addresses.Length; i++)
            {
                char c = (i < addresses.Length) ? addresses[i] : ',';
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == '<' || c == '>')
                {
                    // '<' turns angle mode on and '>' turns it off. A separator inside quotes or
                    // angle brackets does not split the item.
                    angled = (c == '<');
                }
                else if ((c == ',' || c == ';') && !quoted && !angled)
                {
                    string item = addresses.Substring(start, i - start).Trim();
                    start = i + 1;
                    // Empty items, as in "a@b;;c@d" or a trailing ';', are dropped.
                    if (item.Length == 0)
                    {
                        continue;
                    }
                    if (decode)
                    {
                        string lastCharset = "";
                        // Latin1 maps each character up to U+00FF to one byte of the same value,
                        // so the text reaches the decoder as its raw header bytes.
                        item = MimeCodec.DecodeHeaderText((MessageBuffer)Encoding.Latin1.GetBytes(item), MimeCodec.GetDefaultCharset(), ref lastCharset);
                    }
                    Add(new MailAddress(item));
                }
            }
        }

        /// <summary>
        /// Returns a copy of the list and its addresses.
        /// </summary>
        public AddressCollection Copy()
        {
            AddressCollection addresses = new AddressCollection();
            foreach (MailAddress address in this)
            {
                addresses.Add(address.Copy());
            }
            return addresses;
        }

        /// <summary>
        /// Returns the list as a header value.
        /// </summary>
        public string ToEncodedString(HeaderEncodingType encoding, string charset)
        {
            StringBuilder sb = new StringBuilder();
            foreach (MailAddress address in this)
            {
                if (sb.Length > 0)
                {
                    // Each further address goes on a folded continuation line, which keeps long
                    // lists within header line limits.
                    sb.Append(",\r\n\t");
                }
                sb.Append(address.ToEncodedString(encoding, charset));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A mail header: key and value.
    /// </summary>
    public class HeaderItem
    {
        private string m_key = "";
        private string m_value = "";

        /// <summary>
        /// Parses "Key: value".
        /// </summary>
        public HeaderItem(string header)
        {
            // The split is at the first colon only, so a value may itself contain colons. With no
            // colon, the whole text becomes the key and the value is "".
            int pos = header.IndexOf(':');
            m_key = ((pos == -1) ? header : header.Substring(0, pos)).Trim();
            m_value = (pos == -1) ? "" : header.Substring(pos + 1).Trim();
        }

        /// <summary>
        /// Creates a header from its key and value.
        /// </summary>
        public HeaderItem(string key, string value)
        {
            m_key = key;
            m_value = value;
        }

        /// <summary>
        /// Gets the header key.
        /// </summary>
        public string HeaderKey
        {
            get { return m_key; }
        }

        /// <summary>
        /// Gets the header value.
        /// </summary>
        public string HeaderValue
        {
            get { return m_value; }
        }
    }

    /// <summary>
    /// A list of HeaderItem.
    /// </summary>
    public class HeaderCollection : ArrayList
    {
        /// <summary>
        /// Returns the index of the first header with this key, ignoring case; -1 when none.
        /// </summary>
        public int SearchKey(string key)
        {
            for (int i = 0; i < Count; i++)
            {
                if (String.Compare((this[i] as HeaderItem).HeaderKey, key, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the value of the first header with this key, "" when none.
        /// </summary>
        public string GetValueOfKey(string key)
        {
            int index = SearchKey(key);
            return (index == -1) ? "" : (this[index] as HeaderItem).HeaderValue;
        }

        /// <summary>
        /// Sets the value of the header with this key, adding the header when none.
        /// </summary>
        public void ReplaceHeader(string key, string value)
        {
            int index = SearchKey(key);
            if (index == -1)
            {
                Add(new HeaderItem(key, value));
            }
            else
            {
                // Replacing in place keeps the header in the same position in the output order.
                this[index] = new HeaderItem(key, value);
            }
        }

        /// <summary>
        /// Removes every header with this key.
        /// </summary>
        public void RemoveKey(string key)
        {
            int index;
            // Keys may repeat, so the search runs again until no match is left.
            while ((index = SearchKey(key)) != -1)
            {
                RemoveAt(index);
            }
        }
    }
}
