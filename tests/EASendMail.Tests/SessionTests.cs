/*
 * Drives SMTP sessions against FakeSmtpServer and then checks what the server saw through its
 * Sessions, Lines and Messages lists. The tests cover the AUTH mechanism chosen and credentials
 * kept out of logs, and DSN and custom envelope parameters. They also cover pipelining, refused
 * recipients handled through RcptToErrorContinue or OnRcptToError, raw mail whose envelope comes
 * from its headers, and recipient tests that never reach DATA. The rest cover a session run by
 * hand over one connection and the order and cancel behaviour of the client events.
 * Server.Messages gathers messages across all sessions of one FakeSmtpServer, so counts include
 * earlier sends in the same test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Each row gives the configured type, the AUTH line the server advertises and the
        /// mechanism expected on the wire. In the AuthAuto row CRAM-MD5 is expected out of the two
        /// advertised.
        /// </summary>
        [Theory]
        [InlineData(SmtpAuthType.AuthLogin, "AUTH LOGIN PLAIN CRAM-MD5", "LOGIN")]
        [InlineData(SmtpAuthType.AuthPlain, "AUTH LOGIN PLAIN CRAM-MD5", "PLAIN")]
        [InlineData(SmtpAuthType.AuthCRAM5, "AUTH LOGIN PLAIN CRAM-MD5", "CRAM-MD5")]
        [InlineData(SmtpAuthType.AuthAuto, "AUTH CRAM-MD5 PLAIN", "CRAM-MD5")]
        public void AuthenticatesAndHidesCredentials(SmtpAuthType authType, string advertised, string mechanism)
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.Extensions.Add(advertised);
            // GetTempFileName creates an empty file, and the client writes its conversation log
            // into it.
            string log = Path.GetTempFileName();
            SmtpServer smtpServer = server.Server();
            smtpServer.AuthType = authType;
            smtpServer.User = "user";
            smtpServer.Password = "secret";
            SmtpClient smtp = SendMailTests.NewClient();
            smtp.LogFileName = log;

            smtp.SendMail(smtpServer, SendMailTests.NewMail());

            FakeSmtpServer.Session session = server.Sessions.Single();
            Assert.Equal(mechanism, session.AuthMechanism);
            Assert.Equal("user", session.AuthUser);
            Assert.Single(session.Messages);
            string written = File.ReadAllText(log);
            File.Delete(log);
            Assert.Contains("AUTH " + mechanism, written);
            // CRAM-MD5 sends only a keyed hash. The hiding checks therefore apply to LOGIN and
            // PLAIN, whose AUTH lines carry the user and password in base64.
            if (mechanism != "CRAM-MD5")
            {
                Assert.Contains("[credentials hidden]", written);
                // No line the server received during AUTH may show up in the log file or in
                // SmtpConversation.
                foreach (string credential in session.AuthLines)
                {
                    Assert.DoesNotContain(credential, written);
                    Assert.DoesNotContain(credential, smtp.SmtpConversation);
                }
            }

            // The same server with a wrong password must reply 535. The stored message count stays
            // at one, from the first send.
            smtpServer.Password = "wrong";
            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail()));
            Assert.Equal("535", ep.ErrorCode);
            Assert.Single(server.Messages);
        }

        [Fact]
        public void AutoAuthWithoutAdvertisedMechanismFails()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            SmtpServer smtpServer = server.Server();
            smtpServer.AuthType = SmtpAuthType.AuthAuto;
            smtpServer.User = "user";
            smtpServer.Password = "secret";

            // With AuthAuto and no AUTH extension advertised, the send must fail with code 500 and
            // store nothing.
            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail()));

            Assert.Equal("500", ep.ErrorCode);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void EnvelopeCarriesDsnMailFromAndParameters()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            SmtpServer smtpServer = server.Server();
            // MailFrom on the server changes only the envelope sender; the From header still shows
            // the mail's own From, as the last assertion checks.
            smtpServer.MailFrom = "bounces@example.com";
            SmtpMail mail = SendMailTests.NewMail("a@example.com");
            MailAddress withParameter = new MailAddress("b@example.com");
            // Additional is appended after the address in that recipient's RCPT TO.
            withParameter.Additional = "X-PARAM=1";
            mail.Cc.Add(withParameter);
            // These three flags appear on the To recipient as NOTIFY=SUCCESS,FAILURE,DELAY with
            // ORCPT=rfc822;address. The Cc recipient with its own Additional carries only
            // X-PARAM=1.
            mail.DeliveryNotification = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure | DeliveryNotificationOptions.Delay;

            SendMailTests.NewClient().SendMail(smtpServer, mail);

            FakeSmtpServer.Session session = server.Sessions.Single();
            // EHLO is expected as the first command of the session.
            Assert.StartsWith("EHLO ", session.Lines[0]);
            FakeSmtpServer.Message received = session.Messages.Single();
            Assert.Equal("FROM:<bounces@example.com>", received.MailFrom);
            Assert.Equal(new[] { "TO:<a@example.com> NOTIFY=SUCCESS,FAILURE,DELAY ORCPT=rfc822;a@example.com", "TO:<b@example.com> X-PARAM=1" }, received.Rcpt);
            Assert.Contains("From: sender@example.com", Encoding.ASCII.GetString(received.Data));
        }

        [Fact]
        public void PipeliningSendsCommandsBeforeReadingReplies()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.Extensions.Add("PIPELINING");
            SmtpServer smtpServer = server.Server();
            // The fake server advertises PIPELINING and the client is told to use it.
            // CommandsAhead must then show that commands went out before earlier replies were
            // read.
            smtpServer.PIPELINING = true;

            SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail("a@example.com, b@example.com"));

            FakeSmtpServer.Session session = server.Sessions.Single();
            Assert.True(session.CommandsAhead);
            Assert.Equal(new[] { "TO:<a@example.com>", "TO:<b@example.com>" }, session.Messages.Single().Rcpt);
        }

        [Fact]
        public void PipelinedRefusalFollowsRcptToErrorContinue()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.Extensions.Add("PIPELINING");
            server.RejectedRcpt.Add("bad@example.com");
            SmtpServer smtpServer = server.Server();
            smtpServer.PIPELINING = true;

            // Without RcptToErrorContinue, one refused recipient in the pipelined batch stops the
            // whole send with the 550.
            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail("bad@example.com, good@example.com")));
            Assert.Equal("550", ep.ErrorCode);

            SmtpClient smtp = SendMailTests.NewClient();
            // With it, the refused address is skipped and collected in RecipientsFailed, and the
            // mail still goes to the good one.
            smtp.RcptToErrorContinue = true;
            smtp.SendMail(smtpServer, SendMailTests.NewMail("bad@example.com, good@example.com"));
            Assert.Equal(new[] { "TO:<good@example.com>" }, server.Messages.Single().Rcpt);
            Assert.Equal("bad@example.com", ((MailAddress)smtp.RecipientsFailed.Cast<MailAddress>().Single()).Address);
        }

        [Fact]
        public void SendRawMailReadsEnvelopeFromHeadersAndSendsBytesUnchanged()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            // The To header is folded over two lines and then repeated. Cc has an encoded display
            // name and there is a Bcc. The "To:" line after the blank line belongs to the body and
            // must not become a recipient.
            byte[] raw = Encoding.ASCII.GetBytes("From: \"Raw Sender\" <raw@example.com>\r\nTo: a@example.com,\r\n\tb@example.com\r\nTo: c@example.com\r\n" +
                "Cc: =?utf-8?B?w5xtbGF1dA==?= <d@example.com>\r\nBcc: e@example.com\r\nSubject: raw\r\n\r\nTo: not@example.com\r\nbody\r\n");
            SmtpServer smtpServer = server.Server();
            // No envelope is passed, so the DSN option set on SmtpServer is applied to every
            // recipient taken from the headers.
            smtpServer.DeliveryNotification = DeliveryNotificationOptions.OnFailure;

            SendMailTests.NewClient().SendRawMail(smtpServer, raw, null, null);

            FakeSmtpServer.Message received = server.Messages.Single();
            Assert.Equal("FROM:<raw@example.com>", received.MailFrom);
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }.Select(r => String.Format("TO:<{0}@example.com> NOTIFY=FAILURE ORCPT=rfc822;{0}@example.com", r)), received.Rcpt);
            // The raw bytes go out unchanged, Bcc header included.
            Assert.Equal(raw, received.Data);

            // An explicit sender and recipient list replace the envelope taken from the headers.
            // The sender's Additional, BODY=8BITMIME, follows the address in MAIL FROM.
            MailAddress from = new MailAddress("other@example.com");
            from.Additional = "BODY=8BITMIME";
            SendMailTests.NewClient().SendRawMail(server.Server(), raw, from, new AddressCollection("x@example.com", false));
            Assert.Equal("FROM:<other@example.com> BODY=8BITMIME", server.Messages.Last().MailFrom);
            Assert.Equal(new[] { "TO:<x@example.com>" }, server.Messages.Last().Rcpt);
        }

        [Fact]
        public void TestRecipientsSendsNoData()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.RejectedRcpt.Add("bad@example.com");

            // TestRecipients runs only the envelope. A good address passes, and a refused one
            // throws just as SendMail would.
            SendMailTests.NewClient().TestRecipients(server.Server(), SendMailTests.NewMail("a@example.com"));
            SmtpServerException ep = Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().TestRecipients(server.Server(), SendMailTests.NewMail("bad@example.com")));

            Assert.Equal("550", ep.ErrorCode);
            // Sessions[0] is the passing run: it asked for the recipient, never sent DATA and
            // ended with QUIT. QUIT is compared upper-cased, so either case passes.
            List<string> lines = server.Sessions[0].Lines;
            Assert.Contains("RCPT TO:<a@example.com>", lines);
            Assert.DoesNotContain("DATA", lines);
            Assert.Equal("QUIT", lines.Last().ToUpperInvariant());
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void RefusedRecipientAmongGoodOnesIsReportedOrCancels()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.RejectedRcpt.Add("bad@example.com");

            SmtpClient smtp = SendMailTests.NewClient();
            smtp.RcptToErrorContinue = true;
            smtp.SendMail(server.Server(), SendMailTests.NewMail("bad@example.com, good@example.com"));
            Assert.Equal(new[] { "TO:<good@example.com>" }, server.Messages.Single().Rcpt);
            Assert.Equal("bad@example.com", smtp.RecipientsFailed.Cast<MailAddress>().Single().Address);

            List<string> reported = new List<string>();
            smtp = SendMailTests.NewClient();
            // The handler sets sendnext to carry on past the refused address. Only that address is
            // reported, and the mail to good gets through, making two stored messages.
            smtp.OnRcptToError += (object sender, string error, string rcpt, ref bool sendnext, ref bool cancel) =>
            {
                reported.Add(rcpt);
                sendnext = true;
            };
            smtp.SendMail(server.Server(), SendMailTests.NewMail("good@example.com, bad@example.com"));
            Assert.Equal(new[] { "bad@example.com" }, reported);
            Assert.Equal(2, server.Messages.Count);

            smtp = SendMailTests.NewClient();
            // Setting cancel instead ends the send with SmtpTerminatedException, and no further
            // message is stored.
            smtp.OnRcptToError += (object sender, string error, string rcpt, ref bool sendnext, ref bool cancel) => cancel = true;
            Assert.Throws<SmtpTerminatedException>(() => smtp.SendMail(server.Server(), SendMailTests.NewMail("bad@example.com, good@example.com")));
            Assert.Equal(2, server.Messages.Count);
        }

        [Fact]
        public void SessionByHandSendsTwoMailsOverOneConnection()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            SmtpClient smtp = SendMailTests.NewClient();

            // Connect opens the session once, and the SendMail overload without a server reuses it
            // for both mails.
            smtp.Connect(server.Server());
            smtp.SendMail(SendMailTests.NewMail("a@example.com"));
            // Reset sends RSET, which appears in the server's lines, between the two mails.
            smtp.Reset();
            // Send writes a raw command and ReceiveUtill reads the reply up to and including the
            // CRLF, which is returned as part of the text.
            smtp.Send("NOOP\r\n");
            Assert.Equal("250 OK\r\n", smtp.ReceiveUtill("\r\n"));
            smtp.SendMail(SendMailTests.NewMail("b@example.com"));
            smtp.Quit();
            smtp.Close();

            FakeSmtpServer.Session session = server.Sessions.Single();
            Assert.Equal(new[] { "TO:<a@example.com>", "TO:<b@example.com>" }, session.Messages.Select(m => m.Rcpt.Single()));
            Assert.Contains("RSET", session.Lines);
            Assert.Contains("NOOP", session.Lines);
        }

        /// <summary>
        /// Hooks a recorder onto all six events. Each one appends its name and sets cancel only
        /// when its name equals cancelOn, so an empty cancelOn never cancels.
        /// </summary>
        private static List<string> Subscribe(SmtpClient smtp, string cancelOn)
        {
            List<string> events = new List<string>();
            smtp.OnConnected += (object sender, ref bool cancel) => { events.Add("Connected"); cancel = cancelOn == "Connected"; };
            smtp.OnSendCommand += (object sender, byte[] data, bool dataStream, ref bool cancel) => { events.Add("SendCommand"); cancel = cancelOn == "SendCommand"; };
            smtp.OnReceiveResponse += (object sender, byte[] data, ref bool cancel) => { events.Add("ReceiveResponse"); cancel = cancelOn == "ReceiveResponse"; };
            smtp.OnAuthorized += (object sender, ref bool cancel) => { events.Add("Authorized"); cancel = cancelOn == "Authorized"; };
            smtp.OnSendingDataStream += (object sender, int sent, int total, ref bool cancel) => { events.Add("SendingDataStream"); cancel = cancelOn == "SendingDataStream"; };
            smtp.OnQuit += (object sender, ref bool cancel) => { events.Add("Quit"); cancel = cancelOn == "Quit"; };
            return events;
        }

        /// <summary>
        /// Makes the server advertise AUTH LOGIN and gives matching credentials, so an
        /// authorisation step takes place for OnAuthorized to follow.
        /// </summary>
        private static SmtpServer AuthServer(FakeSmtpServer server)
        {
            server.Extensions.Add("AUTH LOGIN");
            SmtpServer smtpServer = server.Server();
            smtpServer.AuthType = SmtpAuthType.AuthLogin;
            smtpServer.User = "user";
            smtpServer.Password = "secret";
            return smtpServer;
        }

        [Fact]
        public void EventsFireInOrder()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            SmtpClient smtp = SendMailTests.NewClient();
            List<string> events = Subscribe(smtp, "");

            smtp.SendMail(AuthServer(server), SendMailTests.NewMail());

            string[] order = { "Connected", "ReceiveResponse", "SendCommand", "Authorized", "SendingDataStream", "Quit" };
            // Events repeat, for example one ReceiveResponse per reply, so the order is checked on
            // first occurrences. Distinct keeps first-seen order, and ordering by IndexOf gives
            // the same order.
            Assert.Equal(order, events.Distinct().OrderBy(e => events.IndexOf(e)));
            // The reply to QUIT is read after OnQuit fires, so ReceiveResponse is the final event.
            Assert.Equal("ReceiveResponse", events.Last());
        }

        [Theory]
        [InlineData("Connected")]
        [InlineData("SendCommand")]
        [InlineData("ReceiveResponse")]
        [InlineData("Authorized")]
        [InlineData("SendingDataStream")]
        [InlineData("Quit")]
        public void CancelInAnEventTerminates(string cancelOn)
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            SmtpClient smtp = SendMailTests.NewClient();
            List<string> events = Subscribe(smtp, cancelOn);
            SmtpMail mail = SendMailTests.NewMail();
            // A 30000-character body gives the data-stream event a large payload while it is being
            // sent.
            mail.TextBody = new string('x', 30000);

            Assert.Throws<SmtpTerminatedException>(() => smtp.SendMail(AuthServer(server), mail));

            // The cancelling event must be the last one recorded: no event fires after a cancel.
            Assert.Equal(cancelOn, events.Last());
            // Only a cancel at Quit comes after the message was accepted, so that case alone
            // leaves one stored message.
            Assert.Equal(cancelOn == "Quit" ? 1 : 0, server.Messages.Count);
        }
    }
}
