/*
 * Checks NTLM authentication in two places: SMTP AUTH against FakeSmtpServer, and an HTTP proxy
 * through TestProxy. Each case first succeeds, then changes the expected user so that the same
 * credentials are refused, and confirms that the refused send delivered nothing.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class NtlmTests
    {
        [Theory]
        [InlineData(SmtpAuthType.AuthNTLM, "NTLM", @"FAKEDOM\user", "FAKEDOM\\user")]
        [InlineData(SmtpAuthType.AuthMSN, "MSN", "user@dom.test", "dom.test\\user")]
        [InlineData(SmtpAuthType.AuthAuto, "NTLM", "CORP/user", "CORP\\user")]
        public void SmtpNtlmCarriesUserAndDomain(SmtpAuthType authType, string mechanism, string user, string received)
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            server.Extensions.Add("AUTH " + mechanism);
            server.User = received;
            SmtpServer smtpServer = server.Server();
            smtpServer.AuthType = authType;
            smtpServer.User = user;
            smtpServer.Password = "secret";

            SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail());

            FakeSmtpServer.Session session = server.Sessions.Single();
            Assert.Equal(mechanism, session.AuthMechanism);
            Assert.Equal(received, session.AuthUser);
            // Two AUTH lines: the type 1 message and then the type 3.
            Assert.Equal(2, session.AuthLines.Count);
            Assert.Single(session.Messages);

            // Changing the expected user makes the same client settings fail with 535, and no
            // second mail is stored.
            server.User = "OTHER\\user";
            Assert.Equal("535", Assert.Throws<SmtpServerException>(() => SendMailTests.NewClient().SendMail(smtpServer, SendMailTests.NewMail())).ErrorCode);
            Assert.Single(server.Messages);
        }

        [Fact]
        public void HttpProxyNtlmAuthentication()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            using TestProxy proxy = new TestProxy(SocksProxyProtocol.Http);
            proxy.UseNtlm = true;
            proxy.User = "FAKEDOM\\pu";

            SendMailTests.NewClient().SendMail(proxy.Route(server.Server(), "FAKEDOM\\pu", "pw"), SendMailTests.NewMail());

            // Three requests reach the proxy, and the third carries the NTLM Proxy-Authorization
            // header.
            Assert.Equal(3, proxy.Requests.Count);
            Assert.Contains("Proxy-Authorization: NTLM ", Encoding.ASCII.GetString(proxy.Requests[2]));
            Assert.Single(server.Messages);

            // A different user is refused with the proxy's 407.
            Assert.Equal(407, Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(proxy.Route(server.Server(), "OTHER\\pu", "pw"), SendMailTests.NewMail())).ErrorCode);
            Assert.Single(server.Messages);
        }
    }
}
