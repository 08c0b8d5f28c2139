/*
 * Runs a loopback proxy for the client's proxy tests. The constructor starts the listener and a
 * background thread whose accept loop hands each connection to Serve. Route points an SmtpServer
 * at the chosen port. Serve reads the handshake for the protocol given at construction, stores
 * each message sent before the tunnel in Requests and then copies bytes both ways to the requested
 * host. User, Password, UseNtlm, Reject and BindIPv6 are read inside Serve on each connection, so
 * they must be set before the client connects. Adds to Requests are locked because connections can
 * be served at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EASendMail.Tests
{
    /// <summary>
    /// A SOCKS4, SOCKS5 or HTTP CONNECT proxy on loopback: records what the client asks,
    /// checks its credentials, then relays the bytes to the destination.
    /// </summary>
    public class TestProxy : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Route reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SocksProxyProtocol m_protocol;

        /// <summary>When set, the credentials the proxy requires.</summary>
        public string User = "";
        public string Password = "";

        /// <summary>HTTP: ask for NTLM instead of Basic; User is then "DOMAIN\user".</summary>
        public bool UseNtlm;

        /// <summary>SOCKS4: refuse every request (91).</summary>
        public bool Reject;

        /// <summary>SOCKS5: answer with an IPv6 bound address.</summary>
        public bool BindIPv6;

        /// <summary>Every message the clients sent before the tunnel opened.</summary>
        public readonly List<byte[]> Requests = new List<byte[]>();

        public TestProxy(SocksProxyProtocol protocol)
        {
            m_protocol = protocol;
            m_listener.Start();
            // The accept loop runs on a background thread, so it does not keep the test process
            // alive.
            new Thread(() => FakeSmtpServer.AcceptLoop(m_listener, Serve)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping the listener ends new accepts; relays already running are not closed by
            // this method.
            m_listener.Stop();
        }

        /// <summary>The SMTP server reached through this proxy.</summary>
        public SmtpServer Route(SmtpServer server, string user = "", string password = "")
        {
            // Changes the given SmtpServer in place and returns the same object. User and password
            // default to empty strings.
            server.SocksProxyServer = "127.0.0.1";
            server.SocksProxyPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            server.ProxyProtocol = m_protocol;
            server.SocksProxyUser = user;
            server.SocksProxyPassword = password;
            return server;
        }

        /// <summary>
        /// Blocks until exactly count bytes have arrived. A Read returning 0 means the peer closed,
        /// and that is raised as an IOException, which Serve swallows.
        /// </summary>
        private byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                {
                    throw new IOException("closed");
                }
                read += n;
            }
            return data;
        }

        /// <summary>
        /// Returns a new copy of the stored bytes, so the caller parses the same bytes that were
        /// recorded.
        /// </summary>
        private byte[] Record(MemoryStream message)
        {
            lock (Requests)
            {
                Requests.Add(message.ToArray());
            }
            return message.ToArray();
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                string host;
                int port;
                // A SOCKS4 request has 8 fixed bytes (version, command, 2-byte port, 4-byte IPv4),
                // followed by a user id ended by a zero byte.
                if (m_protocol == SocksProxyProtocol.Socks4)
                {
                    MemoryStream request = new MemoryStream();
                    request.Write(Read(stream, 8));
                    int b;
                    // The > 0 test stops at the zero terminator and also at -1, the end of the
                    // stream.
                    while ((b = stream.ReadByte()) > 0)
                    {
                        request.WriteByte((byte)b);
                    }
                    byte[] data = Record(request);
                    // The port is big-endian, so bytes 0x00, 0x19 give 25.
                    port = (data[2] << 8) | data[3];
                    host = new IPAddress(data.AsSpan(4, 4)).ToString();
                    // Reply code 90 grants and 91 refuses; the port and address fields of the
                    // reply are left zero.
                    stream.Write(new byte[] { 0, (byte)(Reject ? 91 : 90), 0, 0, 0, 0, 0, 0 });
                    if (Reject)
                    {
                        return;
                    }
                }
                else if (m_protocol == SocksProxyProtocol.Socks5)
                {
                    // The SOCKS5 greeting is version 5 and a count n, followed by n method bytes.
                    byte[] greeting = Read(stream, 2);
                    MemoryStream methods = new MemoryStream();
                    methods.Write(greeting);
                    methods.Write(Read(stream, greeting[1]));
                    bool withAuth = User.Length > 0;
                    // Picks method 2 (user and password) when User is set, otherwise 0 (none).
                    stream.Write(new byte[] { 5, (byte)(withAuth ? 2 : 0) });
                    Record(methods);
                    if (withAuth)
                    {
                        // Username and password sub-negotiation: version, user length, user,
                        // password length, password. Reply status 0 accepts, and 1 ends the
                        // connection.
                        MemoryStream auth = new MemoryStream();
                        auth.Write(Read(stream, 2));
                        byte[] user = Read(stream, auth.ToArray()[1]);
                        auth.Write(user);
                        byte[] length = Read(stream, 1);
                        byte[] password = Read(stream, length[0]);
                        auth.Write(length);
                        auth.Write(password);
                        Record(auth);
                        bool ok = Encoding.ASCII.GetString(user) == User && Encoding.ASCII.GetString(password) == Password;
                        stream.Write(new byte[] { 1, (byte)(ok ? 0 : 1) });
                        if (!ok)
                        {
                            return;
                        }
                    }
                    MemoryStream request = new MemoryStream();
                    // The head is version, command, reserved byte and address type. Type 3 is a
                    // domain name with a length prefix, and every other type is read as a 4-byte
                    // IPv4 address.
                    byte[] head = Read(stream, 4);
                    request.Write(head);
                    byte[] address = (head[3] == 3) ? Read(stream, Read(stream, 1)[0]) : Read(stream, 4);
                    if (head[3] == 3)
                    {
                        // The length byte is written back so the recorded request matches the
                        // bytes the client sent.
                        request.WriteByte((byte)address.Length);
                    }
                    request.Write(address);
                    byte[] portData = Read(stream, 2);
                    request.Write(portData);
                    Record(request);
                    host = (head[3] == 3) ? Encoding.ASCII.GetString(address) : new IPAddress(address).ToString();
                    port = (portData[0] << 8) | portData[1];
                    // With BindIPv6 the reply carries address type 4 and the 16-byte ::1;
                    // otherwise it carries type 1 with 127.0.0.1. Both use bound port 0.
                    stream.Write(BindIPv6 ? new byte[] { 5, 0, 0, 4 }.Concat(IPAddress.IPv6Loopback.GetAddressBytes()).Concat(new byte[] { 0, 0 }).ToArray() : new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
                }
                else
                {
                    string request;
                    string challenge;
                    // Reads one header block byte by byte up to the blank line, and repeats while
                    // Authorize returns a challenge, each answered with a 407 on the same
                    // connection.
                    while (true)
                    {
                        MemoryStream header = new MemoryStream();
                        while (!Encoding.ASCII.GetString(header.ToArray()).EndsWith("\r\n\r\n"))
                        {
                            header.Write(Read(stream, 1));
                        }
                        request = Encoding.ASCII.GetString(Record(header));
                        if ((challenge = Authorize(request)) == null)
                        {
                            break;
                        }
                        stream.Write(Encoding.ASCII.GetBytes(String.Format("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: {0}\r\nContent-Length: 0\r\n\r\n", challenge)));
                    }
                    // From "CONNECT localhost:2525 HTTP/1.1", the second word is split at its last
                    // colon into host localhost and port 2525.
                    string target = request.Split(' ')[1];
                    host = target.Substring(0, target.LastIndexOf(':'));
                    port = int.Parse(target.Substring(target.LastIndexOf(':') + 1));
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                }

                // A background thread copies from the destination to the client while this thread
                // copies from the client to the destination. The destination is closed once the
                // client side ends.
                TcpClient destination = new TcpClient(host, port);
                Thread back = new Thread(() => Relay(destination.GetStream(), stream)) { IsBackground = true };
                back.Start();
                Relay(stream, destination.GetStream());
                destination.Close();
            }
            catch (IOException)
            {
            }
            finally
            {
                // The client connection is closed on every path, including refusals that return
                // early.
                client.Close();
            }
        }

        // null when the request may pass, else the Proxy-Authenticate value of the 407
        private string Authorize(string request)
        {
            // With no User set, every request passes without authentication.
            if (User.Length == 0)
            {
                return null;
            }
            if (!UseNtlm)
            {
                // Basic is checked against the exact header text, which holds User:Password in
                // base64. For example, "u:p" becomes "dTpw".
                string basic = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(User + ":" + Password)) + "\r\n";
                return request.Contains(basic) ? null : "Basic realm=\"test\"";
            }
            // NTLM takes rounds. With no header, the proxy offers bare NTLM; a type 1 message gets
            // a challenge from Ntlm.Challenge; any later message passes only if Ntlm.UserOf gives
            // User.
            string prefix = "Proxy-Authorization: NTLM ";
            int pos = request.IndexOf(prefix);
            if (pos == -1)
            {
                return "NTLM";
            }
            pos += prefix.Length;
            // The base64 token runs from after the prefix to the end of that header line.
            byte[] message = Convert.FromBase64String(request.Substring(pos, request.IndexOf("\r\n", pos) - pos));
            if (Ntlm.IsMessage(message, 1))
            {
                return "NTLM " + Convert.ToBase64String(Ntlm.Challenge());
            }
            // A user mismatch answers with a Basic challenge rather than NTLM.
            return (Ntlm.UserOf(message) == User) ? null : "Basic realm=\"test\"";
        }

        private static void Relay(Stream from, Stream to)
        {
            // CopyTo runs until the source ends. IO and disposed-object errors, raised when the
            // other side closes, end the copy quietly.
            try
            {
                from.CopyTo(to);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
