/*
 * Checks how SmtpClient hands mail to a queue folder instead of a server. Each test starts a
 * QueueStandIn over a fresh temporary folder with one instance name, calls SendMailToQueue,
 * SendMailToQueueEx or CancelMailInQueue, and then reads back the files found in that folder. A
 * stored file is expected to start with X- delivery lines for server, sender, recipients and bind
 * address, followed by a MIME message that MimeKit can still parse. Sender, recipient and body
 * come from the SendMailTests helpers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using MimeKit;
using QueueService;
using Xunit;

namespace EASendMail.Tests
{
    public class QueueTests
    {
        private static QueueStandIn Start(out string folder)
        {
            // A Guid in "N" form is 32 hex digits with no dashes, so every test gets its own
            // folder and Directory.GetFiles sees only that test's mail.
            folder = Path.Combine(Path.GetTempPath(), "queue-" + Guid.NewGuid().ToString("N"));
            return new QueueStandIn(folder, new[] { "instance1" });
        }

        private static SmtpMail Mail(string subject)
        {
            SmtpMail mail = SendMailTests.NewMail();
            // Bcc is added so the queued envelope can be checked for a recipient that only Bcc
            // names.
            mail.Bcc = new AddressCollection("hidden@example.com", false);
            mail.Subject = subject;
            return mail;
        }

        [Fact]
        public void SendMailToQueueStoresDeliveryLinesAndMime()
        {
            using QueueStandIn queue = Start(out string folder);
            SmtpServer server = new SmtpServer("smtp.example.com", 587);
            server.User = "relay";
            SmtpMail mail = Mail("queued");
            SmtpClient smtp = SendMailTests.NewClient();
            // The port in the bind end point is 0; only the address is expected in the X-Bind-IP
            // line.
            smtp.BindEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.5"), 0);

            smtp.SendMailToQueue(server, mail);

            string stored = File.ReadAllText(Directory.GetFiles(folder).Single());
            // The server line holds quoted host, port and user parameters, each ending in ';'.
            // Every parameter after the first is continued on a new line that starts with a tab.
            Assert.StartsWith("X-Delivery-Server:;host=\"smtp.example.com\";\r\n\tport=\"587\";\r\n\tuser=\"relay\";", stored);
            Assert.Contains("\r\nX-Sender:sender@example.com\r\n", stored);
            Assert.Contains("\r\nX-Rcpt-To:to@example.com,\r\n\thidden@example.com\r\n", stored);
            Assert.Contains("\r\nX-Bind-IP: 127.0.0.5\r\n", stored);
            // SearchKey returning -1 shows X-Bind-IP went only into the stored file and was not
            // added to the mail's own header list.
            Assert.Equal(-1, mail.Headers.SearchKey("X-Bind-IP"));
            MimeMessage parsed = SendMailTests.Parse(File.ReadAllBytes(Directory.GetFiles(folder).Single()));
            Assert.Equal("queued", parsed.Subject);
            Assert.Equal("Hello", parsed.TextBody.TrimEnd('\r', '\n'));

            // Disposing before the using block ends turns the queue off, so the next send must
            // fail with a Win32Exception. The using block still calls Dispose again at its end.
            queue.Dispose();
            Assert.ThrowsAny<Win32Exception>(() => smtp.SendMailToQueue(server, Mail("no service")));
        }

        [Fact]
        public void SendMailToQueueExChoosesAKnownInstance()
        {
            using QueueStandIn queue = Start(out string folder);

            SendMailTests.NewClient().SendMailToQueueEx("instance1", null, Mail("by instance"));

            // The file name is the instance name plus a counter, so the first mail for instance1
            // is stored as instance1-1.eml.
            Assert.Equal("instance1-1.eml", Path.GetFileName(Directory.GetFiles(folder).Single()));
            Assert.Equal("Invalid instance name", Assert.ThrowsAny<Exception>(() => SendMailTests.NewClient().SendMailToQueueEx("unknown", null, Mail("lost"))).Message);
            // The refused call for an unknown instance wrote nothing, so the folder still holds
            // only one file.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void CancelMailInQueueRemovesTheMailWithThatMessageId()
        {
            using QueueStandIn queue = Start(out string folder);
            SmtpClient smtp = SendMailTests.NewClient();
            smtp.SendMailToQueue(null, Mail("first"));
            smtp.SendMailToQueue(null, Mail("second"));
            string first = Directory.GetFiles(folder).Single(f => SendMailTests.Parse(File.ReadAllBytes(f)).Subject == "first");

            smtp.CancelMailInQueue(SendMailTests.Parse(File.ReadAllBytes(first)).MessageId);
            // No queued file carries this Message-ID, so the call is expected to remove nothing
            // and not throw.
            smtp.CancelMailInQueue("<unknown@example.com>");

            Assert.Equal("second", SendMailTests.Parse(File.ReadAllBytes(Directory.GetFiles(folder).Single())).Subject);
        }
    }
}
