using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExchangeServer;
using MimeKit;
using Xunit;

namespace EASendMail.Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// A raw message of three headers and 3000 numbered body lines, tens of kilobytes in all;
        /// tests compare stored files with these exact bytes.
        /// </summary>
        private static readonly byte[] s_raw = Encoding.ASCII.GetBytes("From: raw@example.com\r\nTo: a@example.com\r\nSubject: raw\r\n\r\n" + String.Concat(Enumerable.Range(0, 3000).Select(i => String.Format("raw body line {0}\r\n", i))));

        private static ExchangeStandIn Start(bool formLogin, out string folder, out SmtpServer server, ServerProtocol protocol)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A GUID in "N" format (32 hex digits, no hyphens) gives each test its own folder, so
            // file counts never see another test's files.
            folder = Path.Combine(Path.GetTempPath(), "exchange-" + Guid.NewGuid().ToString("N"));
            server = new SmtpServer(String.Format("127.0.0.1:{0}", port));
            server.Protocol = protocol;
            server.User = "user";
            server.Password = "secret";
            return new ExchangeStandIn(port, "user", "secret", folder, formLogin);
        }

        /// <summary>
        /// One address each in To, Cc and Bcc, so a test can check that the Bcc address survives
        /// into the stored message.
        /// </summary>
        private static SmtpMail FullMail()
        {
            SmtpMail mail = SendMailTests.NewMail("to@example.com");
            mail.Cc = new AddressCollection("cc@example.com", false);
            mail.Bcc = new AddressCollection("bcc@example.com", false);
            return mail;
        }

        /// <summary>
        /// Single() also fails when a header holds no mailbox or more than one.
        /// </summary>
        private static void AssertAllRecipients(MimeMessage stored)
        {
            Assert.Equal("to@example.com", stored.To.Mailboxes.Single().Address);
            Assert.Equal("cc@example.com", stored.Cc.Mailboxes.Single().Address);
            Assert.Equal("bcc@example.com", stored.Bcc.Mailboxes.Single().Address);
        }

        [Fact]
        public void EwsStoresMailRawMailAndReportsErrors()
        {
            using ExchangeStandIn exchange = Start(false, out string folder, out SmtpServer server, ServerProtocol.ExchangeEWS);
            SmtpClient smtp = SendMailTests.NewClient();

            smtp.SendMail(server, FullMail());
            smtp.SendRawMail(server, s_raw, null, null);
            SmtpClientAsyncResult ar = smtp.BeginSendMail(server, SendMailTests.NewMail("async@example.com"), null, null);
            Assert.True(ar.AsyncWaitHandle.WaitOne(10000));
            smtp.EndSendMail(ar);

            // Files are numbered in send order: sync mail, raw mail, then the async mail.
            AssertAllRecipients(SendMailTests.Parse(File.ReadAllBytes(Path.Combine(folder, "ews-1.eml"))));
            Assert.Equal(s_raw, File.ReadAllBytes(Path.Combine(folder, "ews-2.eml")));
            Assert.Equal("async@example.com", SendMailTests.Parse(File.ReadAllBytes(Path.Combine(folder, "ews-3.eml"))).To.Mailboxes.Single().Address);
            // The first POST is answered 401 before any succeeds, so the client is expected to
            // retry after the challenge.
            Assert.Equal("POST /ews/exchange.asmx 401", exchange.Log[0]);
            // Exactly three successful POSTs, one for each of the three sends.
            Assert.Equal(3, exchange.Log.Count(l => l == "POST /ews/exchange.asmx 200"));

            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => smtp.SendMail(server, SendMailTests.NewMail("")));
            Assert.Equal("ErrorInvalidRecipients", ep.ErrorCode);
            Assert.Contains("recipient", ep.ErrorMessage);

            // An empty password is refused with a message naming User and Password; a wrong one
            // fails with a WebException.
            server.Password = "";
            Assert.Contains("User and Password", Assert.ThrowsAny<Exception>(() => smtp.SendMail(server, FullMail())).Message);
            server.Password = "wrong";
            Assert.ThrowsAny<WebException>(() => smtp.SendMail(server, FullMail()));
            // Still three files, so none of the three failing sends stored anything.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void WebDavPutsDraftSetsBccAndMovesItForSubmission()
        {
            using ExchangeStandIn exchange = Start(false, out string folder, out SmtpServer server, ServerProtocol.ExchangeWebDav);
            SmtpClient smtp = SendMailTests.NewClient();

            smtp.SendMail(server, FullMail());
            smtp.SendRawMail(server, s_raw, null, null);

            // With 401 challenges filtered out, a built mail takes PUT, PROPPATCH and MOVE, while
            // raw bytes take PUT and MOVE without the PROPPATCH.
            Assert.Equal(new[] { "PUT", "PROPPATCH", "MOVE", "PUT", "MOVE" }, exchange.Log.Where(l => !l.EndsWith(" 401")).Select(l => l.Split(' ')[0]));
            // Every request, challenges included, targets the user's drafts folder.
            Assert.All(exchange.Log, l => Assert.StartsWith("/exchange/user/drafts/", l.Split(' ')[1]));
            // OrderBy on a bool puts false before true, so the built mail comes first and the raw
            // copy second.
            string[] stored = Directory.GetFiles(folder).OrderBy(f => File.ReadAllBytes(f).SequenceEqual(s_raw)).ToArray();
            Assert.Equal(2, stored.Length);
            string first = File.ReadAllText(stored[0]);
            Assert.StartsWith("X-Submitted-Bcc: bcc@example.com\r\n", first);
            // The first line, the X-Submitted-Bcc header, is cut off before the rest is parsed as
            // MIME.
            AssertAllRecipients(SendMailTests.Parse(Encoding.UTF8.GetBytes(first.Substring(first.IndexOf("\r\n") + 2))));
            Assert.Equal(s_raw, File.ReadAllBytes(stored[1]));

            server.User = "";
            Assert.Contains("User and Password", Assert.ThrowsAny<Exception>(() => smtp.SendMail(server, FullMail())).Message);
        }

        [Fact]
        public void WebDavLogsInThroughOwaFormOn440()
        {
            using ExchangeStandIn exchange = Start(true, out string folder, out SmtpServer server, ServerProtocol.ExchangeWebDav);

            SendMailTests.NewClient().SendMail(server, FullMail());

            // In form-login mode the first PUT gets 440; the client then POSTs the login form,
            // repeats the PUT (201), and continues with PROPPATCH (207) and MOVE (201).
            Assert.Equal(new[] { "PUT 440", "POST 200", "PUT 201", "PROPPATCH 207", "MOVE 201" }, exchange.Log.Select(l => l.Split(' ')[0] + " " + l.Split(' ')[2]));
            Assert.Single(Directory.GetFiles(folder));

            server.Password = "wrong";
            // A rejected form login ends the send with this message, and the folder still holds
            // only the first mail.
            Assert.Contains("Failed to login to OWA", Assert.ThrowsAny<Exception>(() => SendMailTests.NewClient().SendMail(server, FullMail())).Message);
            Assert.Single(Directory.GetFiles(folder));
        }
    }
}
