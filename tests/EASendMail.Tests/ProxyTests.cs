/*
 * Routes mail through TestProxy as SOCKS4, SOCKS5 and HTTP CONNECT. Each test compares the exact
 * bytes the proxy recorded for each request, then checks whether the mail reached the
 * FakeSmtpServer. Rejected or badly authenticated routes must leave the message count unchanged.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class ProxyTests
    {
        /// <summary>
        /// The port in network byte order: port 2525 gives {9, 221}.
        /// </summary>
        private static byte[] Port(FakeSmtpServer server)
        {
            return new[] { (byte)(server.Port >> 8), (byte)server.Port };
        }

        [Fact]
        public void Socks4ConnectsByAddressAndUserId()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            using TestProxy proxy = new TestProxy(SocksProxyProtocol.Socks4);

            SendMailTests.NewClient().SendMail(proxy.Route(server.Server(), "proxyuser"), SendMailTests.NewMail());

            // SOCKS4 CONNECT as recorded: version 4, command 1, port, IPv4 address, then the user
            // id.
            byte[] expected = new byte[] { 4, 1 }.Concat(Port(server)).Concat(new byte[] { 127, 0, 0, 1 }).Concat(Encoding.ASCII.GetBytes("proxyuser")).ToArray();
            Assert.Equal(expected, proxy.Requests.Single());
            Assert.Single(server.Messages);

            proxy.Reject = true;
            ProxyServerException ep = Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(proxy.Route(server.Server()), SendMailTests.NewMail()));
            // 91 is the SOCKS4 "request rejected or failed" reply code.
            Assert.Equal(91, ep.ErrorCode);
            Assert.Single(server.Messages);
        }

        [Fact]
        public void Socks5WithoutAndWithPassword()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            using TestProxy open = new TestProxy(SocksProxyProtocol.Socks5);

            SendMailTests.NewClient().SendMail(open.Route(server.Server()), SendMailTests.NewMail());

            // Greeting: version 5, one method offered, method 0 meaning no authentication.
            Assert.Equal(new byte[] { 5, 1, 0 }, open.Requests[0]);
            // CONNECT: version 5, command 1, reserved 0, address type 1 (IPv4), then address and
            // port.
            Assert.Equal(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1 }.Concat(Port(server)), open.Requests[1]);

            // With BindIPv6 set on the proxy, the same route must still deliver.
            open.BindIPv6 = true;
            SendMailTests.NewClient().SendMail(open.Route(server.Server()), SendMailTests.NewMail());
            Assert.Equal(2, server.Messages.Count);

            using TestProxy guarded = new TestProxy(SocksProxyProtocol.Socks5);
            guarded.User = "pu";
            guarded.Password = "pw";
            SmtpServer byName = new SmtpServer("localhost", server.Port);
            SendMailTests.NewClient().SendMail(guarded.Route(byName, "pu", "pw"), SendMailTests.NewMail());

            // With credentials the client offers two methods: 0 (none) and 2 (user name and
            // password).
            Assert.Equal(new byte[] { 5, 2, 0, 2 }, guarded.Requests[0]);
            // The user name and password sub-negotiation: version 1, then each of user and
            // password preceded by its length.
            Assert.Equal(new byte[] { 1, 2, (byte)'p', (byte)'u', 2, (byte)'p', (byte)'w' }, guarded.Requests[1]);
            // The host name goes to the proxy unresolved, as address type 3 with length 9 for
            // "localhost".
            Assert.Equal(new byte[] { 5, 1, 0, 3, 9 }.Concat(Encoding.ASCII.GetBytes("localhost")).Concat(Port(server)), guarded.Requests[2]);
            Assert.Equal(3, server.Messages.Count);

            // A wrong password, and no credentials at all, both fail at the proxy with nothing
            // delivered.
            Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(guarded.Route(server.Server(), "pu", "bad"), SendMailTests.NewMail()));
            Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(guarded.Route(server.Server()), SendMailTests.NewMail()));
            Assert.Equal(3, server.Messages.Count);
        }

        [Fact]
        public void HttpConnectOpenAndWithBasicAuthentication()
        {
            using FakeSmtpServer server = new FakeSmtpServer();
            using TestProxy open = new TestProxy(SocksProxyProtocol.Http);

            SendMailTests.NewClient().SendMail(open.Route(server.Server()), SendMailTests.NewMail());
            // The CONNECT target is the server's address and port, sent as an HTTP/1.1 request
            // line.
            Assert.StartsWith(String.Format("CONNECT 127.0.0.1:{0} HTTP/1.1\r\n", server.Port), Encoding.ASCII.GetString(open.Requests.Single()));

            using TestProxy guarded = new TestProxy(SocksProxyProtocol.Http);
            guarded.User = "pu";
            guarded.Password = "pw";
            SmtpClient smtp = SendMailTests.NewClient();
            smtp.SendMail(guarded.Route(server.Server(), "pu", "pw"), SendMailTests.NewMail());

            // The first request goes out without credentials and is challenged; the second carries
            // them.
            Assert.Equal(2, guarded.Requests.Count);
            Assert.DoesNotContain("Proxy-Authorization", Encoding.ASCII.GetString(guarded.Requests[0]));
            // The Basic value is the base64 of "pu:pw".
            Assert.Contains("Proxy-Authorization: Basic cHU6cHc=\r\n", Encoding.ASCII.GetString(guarded.Requests[1]));
            // Proxy credentials do not appear in the client's SMTP conversation log.
            Assert.DoesNotContain("cHU6cHc=", smtp.SmtpConversation);
            Assert.Equal(2, server.Messages.Count);

            // A wrong password, and missing credentials, both end in 407, and the message count
            // stays at two.
            Assert.Equal(407, Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(guarded.Route(server.Server(), "pu", "bad"), SendMailTests.NewMail())).ErrorCode);
            Assert.Equal(407, Assert.Throws<ProxyServerException>(() => SendMailTests.NewClient().SendMail(guarded.Route(server.Server()), SendMailTests.NewMail())).ErrorCode);
            Assert.Equal(2, server.Messages.Count);
        }
    }
}
