/*
 * Exercises SmtpClient's asynchronous Begin/End calls and BatchSendMail against a FakeSmtpServer
 * on loopback. Each test starts a server, sends through a client from SendMailTests.NewClient,
 * waits for both the async handle and its own callback signal, then checks what the server
 * recorded. A server refusal does not surface at Begin time; it comes out of the matching End call
 * as an SmtpServerException, whose ErrorCode the tests compare with the server's reply code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace EASendMail.Tests
{
    public class AsyncTests
    {
        /// <summary>
        /// The completion handle and the callback are separate signals, so results are read only
        /// after both have fired; each wait fails the test after 10 seconds instead of hanging.
        /// </summary>
        private static void Wait(SmtpClientAsyncResult ar, ManualResetEvent called)
        {
            Assert.True(ar.AsyncWaitHandle.WaitOne(10000));
            Assert.True(called.WaitOne(10000));
        }

        [Fact]
        public void BeginSendMailDeliversAndCallsBackOnce()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.RejectedRcpt.Add("bad@example.com");
            object state = new object();
            int callbacks = 0;
            int connected = 0;
            ManualResetEvent called = new ManualResetEvent(false);
            SmtpClient smtp = SendMailTests.NewClient();
            // Counts connections so the first send can be shown to open exactly one session.
            smtp.OnConnected += (object sender, ref bool cancel) => Interlocked.Increment(ref connected);

            SmtpClientAsyncResult ar = smtp.BeginSendMail(server.Server(), SendMailTests.NewMail(), r =>
            {
                // The callback must get back the same state object that was passed to
                // BeginSendMail.
                Assert.Same(state, r.AsyncState);
                Interlocked.Increment(ref callbacks);
                called.Set();
            }, state);
            Wait(ar, called);
            smtp.EndSendMail(ar);

            Assert.Equal(1, callbacks);
            Assert.Equal(1, connected);
            Assert.True(ar.IsCompleted);
            Assert.Equal(new[] { "TO:<to@example.com>" }, server.Messages.Single().Rcpt);
            Assert.Contains("250 queued", ar.SmtpClientInstance.SmtpConversation);

            // Reset so the second wait cannot pass on the first send's signal.
            called.Reset();
            ar = smtp.BeginSendMail(server.Server(), SendMailTests.NewMail("bad@example.com"), r => called.Set(), null);
            Wait(ar, called);
            Assert.Equal("550", Assert.Throws<SmtpServerException>(() => smtp.EndSendMail(ar)).ErrorCode);
        }

        [Fact]
        public void BeginSendRawMailWithAndWithoutEnvelope()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            byte[] raw = Encoding.ASCII.GetBytes("From: raw@example.com\r\nTo: a@example.com\r\nCc: b@example.com\r\nBcc: c@example.com\r\nSubject: raw\r\n\r\nbody\r\n");
            SmtpClient smtp = SendMailTests.NewClient();
            ManualResetEvent called = new ManualResetEvent(false);

            // With no sender or recipients given, the envelope comes from the From, To, Cc and Bcc
            // headers, and the bytes are sent unchanged, Bcc line included.
            SmtpClientAsyncResult ar = smtp.BeginSendRawMail(server.Server(), raw, null, null, r => called.Set(), null);
            Wait(ar, called);
            smtp.EndSendMail(ar);
            Assert.Equal("FROM:<raw@example.com>", server.Messages[0].MailFrom);
            Assert.Equal(new[] { "TO:<a@example.com>", "TO:<b@example.com>", "TO:<c@example.com>" }, server.Messages[0].Rcpt);
            Assert.Equal(raw, server.Messages[0].Data);

            called.Reset();
            ar = smtp.BeginSendRawMail(server.Server(), raw, new MailAddress("env@example.com"), new AddressCollection("x@example.com", false), r => called.Set(), null);
            Wait(ar, called);
            smtp.EndSendMail(ar);
            Assert.Equal("FROM:<env@example.com>", server.Messages[1].MailFrom);
            Assert.Equal(new[] { "TO:<x@example.com>" }, server.Messages[1].Rcpt);
        }

        [Fact]
        public void BeginTestRecipientsReportsRefusal()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.RejectedRcpt.Add("bad@example.com");
            SmtpClient smtp = SendMailTests.NewClient();
            ManualResetEvent called = new ManualResetEvent(false);

            SmtpClientAsyncResult ar = smtp.BeginTestRecipients(server.Server(), SendMailTests.NewMail("a@example.com"), r => called.Set(), null);
            Wait(ar, called);
            smtp.EndTestRecipients(ar);

            called.Reset();
            ar = smtp.BeginTestRecipients(server.Server(), SendMailTests.NewMail("bad@example.com"), r => called.Set(), null);
            Wait(ar, called);
            Assert.Equal("550", Assert.Throws<SmtpServerException>(() => smtp.EndTestRecipients(ar)).ErrorCode);
            // The accepted recipient was tried in the first session, yet no message was stored,
            // because testing recipients sends no mail data.
            Assert.Contains("RCPT TO:<a@example.com>", server.Sessions[0].Lines);
            Assert.Empty(server.Messages);
        }

        /// <summary>
        /// One record of the arguments of each OnBatchSendMail call.
        /// </summary>
        private class Report
        {
            public object Sender;
            public SmtpServer Server;
            public SmtpMail Mail;
            public Exception Error;
        }

        [Fact]
        public void BatchSendMailSendsEachMailThroughItsServer()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            // Holding each session at the greeting makes the sessions overlap, so MaxActive can
            // reach the concurrency limit.
            server.GreetingDelay = 100;
            // the failing mail is the last, so no session opens after its client drops the connection
            server.RejectedRcpt.Add("r5@example.com");
            SmtpServer[] servers = new SmtpServer[6];
            SmtpMail[] mails = new SmtpMail[6];
            for (int i = 0; i < 6; i++)
            {
                servers[i] = server.Server();
                servers[i].HeloDomain = "helo" + i;
                mails[i] = SendMailTests.NewMail(String.Format("r{0}@example.com", i));
            }
            string log = Path.GetTempFileName();
            List<Report> reports = new List<Report>();
            SmtpClient smtp = SendMailTests.NewClient();
            smtp.LogFileName = log;
            smtp.OnBatchSendMail += (object sender, SmtpServer s, SmtpMail mail, Exception ep, ref bool cancel) =>
                reports.Add(new Report { Sender = sender, Server = s, Mail = mail, Error = ep });

            // At most 2 mails are in flight at once; each mail i goes through servers[i].
            smtp.BatchSendMail(2, servers, mails);

            Assert.Equal(6, reports.Count);
            Assert.Equal(2, server.MaxActive);
            foreach (Report report in reports)
            {
                int i = Array.IndexOf(mails, report.Mail);
                Assert.Same(servers[i], report.Server);
                // The event's sender is the client that handled that mail, identified by its HELO
                // domain.
                Assert.Contains(String.Format("HELO helo{0}", i), ((SmtpClient)report.Sender).SmtpConversation);
                Assert.Equal(i == 5, report.Error is SmtpServerException);
            }
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, server.Messages.Select(m => int.Parse(m.Rcpt.Single().Substring(5, 1))).OrderBy(i => i));
            string written = File.ReadAllText(log);
            File.Delete(log);
            // The log records all six RCPT commands, the refused one included.
            Assert.All(Enumerable.Range(0, 6), i => Assert.Contains(String.Format("RCPT TO:<r{0}@example.com>", i), written));

            reports.Clear();
            smtp = SendMailTests.NewClient();
            smtp.OnBatchSendMail += (object sender, SmtpServer s, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                reports.Add(new Report());
                // Cancelling in the first report stops the batch: only one more mail arrives, 5 +
                // 1 = 6.
                cancel = true;
            };
            smtp.BatchSendMail(1, servers, mails);
            Assert.Single(reports);
            Assert.Equal(6, server.Messages.Count);
        }
    }
}
