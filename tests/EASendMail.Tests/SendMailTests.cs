/*
 * Holds shared helpers and end-to-end tests of SmtpMail and SmtpClient.SendMail against
 * FakeSmtpServer, with the sent bytes parsed back through MimeKit. NewMail, NewClient and Parse
 * are internal so that QueueTests and SessionTests can build the same minimal mail and client.
 * That mail has one sender, one recipient, the subject Test and the body Hello. The tests compare
 * the envelope with the headers, since Bcc gets an RCPT but no header. They also cover non-ASCII
 * headers and bodies, attachments, EncodedContent built without a connection, licence codes the
 * constructor rejects, and a refused recipient.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;

namespace EASendMail.Tests
{
    public class SendMailTests
    {
        internal static SmtpMail NewMail(string to = "to@example.com")
        {
            SmtpMail mail = new SmtpMail("TryIt");
            mail.From = new MailAddress("sender@example.com");
            mail.To = new AddressCollection(to, false);
            mail.Subject = "Test";
            mail.TextBody = "Hello";
            return mail;
        }

        internal static SmtpClient NewClient()
        {
            SmtpClient smtp = new SmtpClient();
            // A short timeout keeps a stalled exchange with the fake server from holding up the
            // test run.
            smtp.Timeout = 5;
            return smtp;
        }

        internal static MimeMessage Parse(byte[] data)
        {
            // Parses a whole message from memory. It is used for files read from the queue folder
            // and for the data the fake server received.
            return MimeMessage.Load(new MemoryStream(data));
        }

        [Fact]
        public void SendMail_DeliversTextHtmlAttachmentAndEncodedHeaders()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            // The space in the file name checks that a name needing quoting comes back unchanged
            // as the attachment's FileName.
            string file = Path.Combine(Path.GetTempPath(), "report " + Guid.NewGuid().ToString("N") + ".bin");
            // The 3001 bytes are not a multiple of 3 long. Because 7 is odd, i*7 taken mod 256
            // runs through all 256 byte values in each stretch of 256, so every byte value is sent
            // and must decode back.
            byte[] attachment = Enumerable.Range(0, 3001).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, attachment);
            // The line starting with '.' tests dot-stuffing during DATA. The 200 x's make a line
            // far longer than 78 characters, and the umlaut forces a non-ASCII encoding, yet the
            // text must decode back the same.
            string text = "Plain text\r\n.a line with a leading dot\r\nÜmlaut " + new string('x', 200) + " end";

            SmtpMail mail = new SmtpMail("TryIt");
            mail.From = new MailAddress("Jürgen Groß <sender@example.com>");
            mail.To = new AddressCollection("to@example.com, \"Ann, Smith\" <ann@example.com>", false);
            mail.Cc = new AddressCollection("cc@example.com", false);
            mail.Bcc = new AddressCollection("hidden@example.com", false);
            mail.Subject = "Grüße aus_Köln";
            mail.TextBody = text;
            mail.HtmlBody = "<p>Hallo <b>Welt</b></p>";
            mail.AddAttachment(file);
            mail.Headers.Add(new HeaderItem("X-Test: yes"));
            // Deleting the file right after AddAttachment shows its content was read by that call
            // and not at send time.
            File.Delete(file);

            NewClient().SendMail(server.Server(), mail);

            FakeSmtpServer.Message received = server.Messages.Single();
            Assert.Equal("FROM:<sender@example.com>", received.MailFrom);
            // Cc and Bcc addresses follow the To addresses, one RCPT each. The quoted "Ann, Smith"
            // name does not split the address list at its comma.
            Assert.Equal(new[] { "TO:<to@example.com>", "TO:<ann@example.com>", "TO:<cc@example.com>", "TO:<hidden@example.com>" }, received.Rcpt);

            MimeMessage parsed = Parse(received.Data);
            Assert.Equal("Grüße aus_Köln", parsed.Subject);
            Assert.Equal("Jürgen Groß", parsed.From.Mailboxes.Single().Name);
            Assert.Equal("Ann, Smith", parsed.To.Mailboxes.Last().Name);
            Assert.Equal("cc@example.com", parsed.Cc.Mailboxes.Single().Address);
            // Bcc is in the envelope above but must be absent from the headers; the raw byte check
            // below rules it out anywhere in the data.
            Assert.Empty(parsed.Bcc);
            Assert.DoesNotContain("hidden@", Encoding.ASCII.GetString(received.Data));
            Assert.Equal("yes", parsed.Headers["X-Test"]);
            Assert.NotNull(parsed.MessageId);
            // After MimeKit decodes the body, CRLF line ends are compared as LF.
            Assert.Equal(text.Replace("\r\n", "\n"), parsed.TextBody.TrimEnd('\r', '\n'));
            Assert.Equal("<p>Hallo <b>Welt</b></p>", parsed.HtmlBody.TrimEnd('\r', '\n'));

            MimePart part = parsed.Attachments.OfType<MimePart>().Single();
            Assert.Equal(Path.GetFileName(file), part.FileName);
            MemoryStream content = new MemoryStream();
            part.Content.DecodeTo(content);
            Assert.Equal(attachment, content.ToArray());
        }

        [Fact]
        public void EncodedContentUsesCharsetAndBase64HeaderEncoding()
        {
            SmtpMail mail = new SmtpMail("TryIt");
            mail.Charset = "iso-8859-1";
            // With iso-8859-1 and Base64 header encoding, the Subject is expected as an encoded
            // word that starts with =?iso-8859-1?B?.
            mail.HeaderEncoding = HeaderEncodingType.EncodingBase64;
            // Added first so the test can show custom headers come before the generated ones at
            // the very start of EncodedContent.
            mail.Headers.Add(new HeaderItem("X-First", "1"));
            mail.From = new MailAddress("Zoë Müller <z@example.com>");
            mail.To = new AddressCollection("to@example.com", false);
            mail.Subject = "Café crème";
            mail.HtmlBody = "<p>Déjà vu</p>";

            // EncodedContent builds the full message bytes without any server or connection.
            byte[] content = mail.EncodedContent;

            string text = Encoding.ASCII.GetString(content);
            Assert.StartsWith("X-First: 1\r\n", text);
            Assert.Contains("Subject: =?iso-8859-1?B?", text);
            MimeMessage parsed = Parse(content);
            Assert.Equal("Café crème", parsed.Subject);
            Assert.Equal("Zoë Müller", parsed.From.Mailboxes.Single().Name);
            Assert.Equal("<p>Déjà vu</p>", parsed.HtmlBody.TrimEnd('\r', '\n'));
            // Only HtmlBody was set, so no text part may appear.
            Assert.Null(parsed.TextBody);
        }

        [Fact]
        public void WrongLicenceCodeThrows()
        {
            // Both strings must be refused by the constructor as licence codes.
            Assert.ThrowsAny<Exception>(() => new SmtpMail("NotALicenceCode"));
            Assert.ThrowsAny<Exception>(() => new SmtpMail("ES-B1331-12345-ABCDEF"));
        }

        [Fact]
        public void RefusedRecipientRaisesServerError()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            // RejectedRcpt makes the fake server refuse RCPT for that address. The 550 reply then
            // arrives as an SmtpServerException with the code and the text held apart.
            server.RejectedRcpt.Add("nobody@example.com");

            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => NewClient().SendMail(server.Server(), NewMail("nobody@example.com")));

            Assert.Equal("550", ep.ErrorCode);
            Assert.Contains("no such user", ep.ErrorMessage);
            // The only recipient was refused, so the send stops before any message is stored.
            Assert.Empty(server.Messages);
        }
    }
}
