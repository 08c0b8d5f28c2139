/*
 * Tests that the mail client sets up TLS with an in-process fake SMTP server in three connection
 * modes. Every server built by TlsServer shares one lazily created self-signed certificate and
 * advertises AUTH LOGIN, and a flag picks TLS from connect or plain until STARTTLS. SendLargeMail
 * runs one authenticated send of a large body and checks that the last session was encrypted,
 * logged in and got the body whole. Each test then checks the session's command lines for
 * STARTTLS.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class TlsTests
    {
        /// <summary>
        /// Built once for all tests. The certificate is valid from a day before now to a day after.
        /// </summary>
        private static readonly Lazy<X509Certificate2> s_certificate = new Lazy<X509Certificate2>(() =>
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=fake.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The certificate is exported with its key as PFX and loaded back, so the returned
            // copy stays usable after the RSA key and the temporary certificate are disposed.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        });

        internal static FakeSmtpServer TlsServer(bool direct, string address = "127.0.0.1", int port = 0)
        {
            FakeSmtpServer server = new FakeSmtpServer(address, port);
            server.Certificate = s_certificate.Value;
            server.DirectTls = direct;
            server.Extensions.Add("AUTH LOGIN");
            return server;
        }

        // sends a mail larger than one TLS record with AUTH LOGIN, and checks it arrived whole over TLS
        private static FakeSmtpServer.Session SendLargeMail(FakeSmtpServer server, SmtpServer smtpServer, SmtpConnectType connectType)
        {
            smtpServer.ConnectType = connectType;
            smtpServer.AuthType = SmtpAuthType.AuthLogin;
            smtpServer.User = "user";
            smtpServer.Password = "secret";
            SmtpMail mail = SendMailTests.NewMail();
            // 3000 lines of about 20 characters come to well over 40000 bytes, more than one 16 KB
            // TLS record.
            mail.TextBody = String.Join("\r\n", Enumerable.Range(0, 3000).Select(i => String.Format("line {0} of the body", i)));
            int securing = 0;
            SmtpClient smtp = SendMailTests.NewClient();
            // The handler must run exactly once per send, which the assertion below checks.
            smtp.OnSecuring += (object sender, ref bool cancel) => securing++;

            smtp.SendMail(smtpServer, mail);

            FakeSmtpServer.Session session = server.Sessions.Last();
            Assert.Equal(1, securing);
            Assert.True(session.Encrypted);
            Assert.Equal("user", session.AuthUser);
            Assert.True(session.Messages.Single().Data.Length > 40000);
            // The parsed body is expected with LF line breaks and no trailing line break, so the
            // sent text is normalized the same way.
            Assert.Equal(mail.TextBody.Replace("\r\n", "\n"), SendMailTests.Parse(session.Messages.Single().Data).TextBody.TrimEnd('\r', '\n'));
            return session;
        }

        [Fact]
        public void DirectSslFromTheFirstByte()
        {
            using FakeSmtpServer server = TlsServer(true);

            FakeSmtpServer.Session session = SendLargeMail(server, server.Server(), SmtpConnectType.ConnectDirectSSL);

            Assert.DoesNotContain("STARTTLS", session.Lines);
        }

        [Fact]
        public void StartTlsThenEhloAgainThenAuth()
        {
            using FakeSmtpServer server = TlsServer(false);

            FakeSmtpServer.Session session = SendLargeMail(server, server.Server(), SmtpConnectType.ConnectSTARTTLS);

            // After STARTTLS the client must send EHLO again before AUTH.
            Assert.Equal(new[] { "EHLO", "STARTTLS", "EHLO", "AUTH" }, session.Lines.Take(4).Select(l => l.Split(' ')[0]));

            using FakeSmtpServer plain = new FakeSmtpServer();
            SmtpServer smtpServer = plain.Server();
            smtpServer.ConnectType = SmtpConnectType.ConnectSTARTTLS;
            // A server without these TLS settings rejects STARTTLS with 502, which surfaces as
            // SmtpServerException, and no message may be stored.
            Assert.Equal("502", Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail())).ErrorCode);
            Assert.Empty(plain.Messages);
        }

        [Fact]
        public void SslAutoUsesStartTlsOnPort25AndDirectSslElsewhere()
        {
            using FakeSmtpServer port25 = TlsServer(false, "127.0.0.13", 25);
            using FakeSmtpServer direct = TlsServer(true);

            // ConnectSSLAuto chooses STARTTLS on port 25, and TLS from connect on the other
            // server's port.
            Assert.Contains("STARTTLS", SendLargeMail(port25, port25.Server(), SmtpConnectType.ConnectSSLAuto).Lines);
            Assert.DoesNotContain("STARTTLS", SendLargeMail(direct, direct.Server(), SmtpConnectType.ConnectSSLAuto).Lines);
        }
    }
}
