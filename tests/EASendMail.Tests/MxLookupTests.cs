using System;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace EASendMail.Tests
{
    public class MxLookupTests
    {
        // MX hosts of mx.test: down.mx.test (preference 10, nothing listens) and up.mx.test (20)
        private static DnsResponder Responder()
        {
            DnsResponder dns = new DnsResponder("127.0.0.10");
            // The records are listed in reverse preference order, with the unreachable host
            // holding the lower preference value.
            dns.Mx["mx.test"] = new[] { Tuple.Create((ushort)20, "up.mx.test"), Tuple.Create((ushort)10, "down.mx.test") }.ToList();
            dns.A["down.mx.test"] = "127.0.0.11";
            dns.A["up.mx.test"] = "127.0.0.12";
            // nomx.test has an A record but no MX.
            dns.A["nomx.test"] = "127.0.0.12";
            return dns;
        }

        private static SmtpClient Client()
        {
            SmtpClient smtp = SendMailTests.NewClient();
            smtp.DnsServerIP = "127.0.0.10";
            return smtp;
        }

        [Fact]
        public void SendsThroughTheMxHostThatAnswers()
        {
            using DnsResponder dns = Responder();
            using FakeSmtpServer server = new FakeSmtpServer("127.0.0.12", 25);

            Client().SendMail(null, SendMailTests.NewMail("user@mx.test"));
            // An empty address still routes by MX while the SmtpServer supplies the HeloDomain.
            SmtpServer noHost = new SmtpServer("");
            noHost.HeloDomain = "client.test";
            Client().SendMail(noHost, SendMailTests.NewMail("user@mx.test"));
            Client().SendRawMail(null, Encoding.ASCII.GetBytes("From: raw@example.com\r\nTo: raw@mx.test\r\n\r\nraw\r\n"), null, null);
            SmtpClient smtp = Client();
            SmtpClientAsyncResult ar = smtp.BeginSendMail(null, SendMailTests.NewMail("async@mx.test"), null, null);
            Assert.True(ar.AsyncWaitHandle.WaitOne(10000));
            smtp.EndSendMail(ar);

            // One message per send, in send order: sync, empty-address server, raw, async.
            Assert.Equal(new[] { "TO:<user@mx.test>", "TO:<user@mx.test>", "TO:<raw@mx.test>", "TO:<async@mx.test>" }, server.Messages.Select(m => m.Rcpt.Single()));
            // The second session is the one that used noHost, and its first command carries the
            // configured HeloDomain.
            Assert.Equal("HELO client.test", server.Sessions[1].Lines[0]);
        }

        [Fact]
        public void DomainWithoutMxReceivesItselfAndUnknownDomainFails()
        {
            using DnsResponder dns = Responder();
            using FakeSmtpServer server = new FakeSmtpServer("127.0.0.12", 25);

            Client().SendMail(null, SendMailTests.NewMail("user@nomx.test"));
            Assert.Equal("TO:<user@nomx.test>", server.Messages.Single().Rcpt.Single());

            // A domain with neither an MX nor an A record fails with a message naming it, and
            // nothing is delivered.
            Exception ep = Assert.ThrowsAny<Exception>(() => Client().SendMail(null, SendMailTests.NewMail("user@missing.test")));
            Assert.Contains("missing.test", ep.Message);
            Assert.Single(server.Messages);
        }
    }
}
