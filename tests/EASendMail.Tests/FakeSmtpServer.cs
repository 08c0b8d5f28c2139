/*
 * A scripted SMTP server on loopback that tests drive and then inspect. One background thread
 * accepts connections and starts a thread per connection. Each connection's Serve registers a
 * Session and runs Converse, which reads one line at a time, dispatches on the verb and replies at
 * once. Sessions doubles as the lock for every shared list, because the test thread reads them
 * while sessions still run. Options such as Extensions, RejectedRcpt, User and Password are read
 * only when a command needs them, so a test may change them between sends. Authenticate is virtual
 * so a subclass can replace how credentials are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EASendMail.Tests
{
    /// <summary>
    /// A fake SMTP server on loopback: it answers each command as it reads it and records what it received.
    /// </summary>
    public class FakeSmtpServer : IDisposable
    {
        /// <summary>One mail transaction: envelope and data.</summary>
        public class Message
        {
            public string MailFrom;
            public List<string> Rcpt = new List<string>();
            /// <summary>
            /// The bytes received after 354, without the CRLF "." CRLF terminator.
            /// </summary>
            public byte[] Data;
        }

        /// <summary>One connection: every line the client sent and the mails it delivered.</summary>
        public class Session
        {
            /// <summary>
            /// Command lines only; lines read during AUTH go to AuthLines, and DATA content is not
            /// recorded here.
            /// </summary>
            public List<string> Lines = new List<string>();
            public List<Message> Messages = new List<Message>();
            public string AuthMechanism;
            public string AuthUser;
            public List<string> AuthLines = new List<string>();
            /// <summary>
            /// Set at MAIL when PIPELINING is offered: true if more commands had arrived before the
            /// MAIL reply was sent.
            /// </summary>
            public bool CommandsAhead;
            public bool Encrypted;
            /// <summary>
            /// Marks that the session was already counted out of m_active, so QUIT and the finally
            /// block together decrement it only once.
            /// </summary>
            public bool Left;
        }

        private readonly TcpListener m_listener;
        /// <summary>
        /// Also the lock object for session state, MaxActive and m_active.
        /// </summary>
        public readonly List<Session> Sessions = new List<Session>();

        /// <summary>EHLO extension lines, such as "PIPELINING".</summary>
        public List<string> Extensions = new List<string>();

        /// <summary>Recipients answered 550 at RCPT TO.</summary>
        public HashSet<string> RejectedRcpt = new HashSet<string>();

        /// <summary>With a certificate the server offers STARTTLS, or speaks TLS from the start when DirectTls.</summary>
        public X509Certificate2 Certificate;
        public bool DirectTls;

        /// <summary>Milliseconds to wait before the greeting; the most sessions open at once.</summary>
        public int GreetingDelay = 0;
        /// <summary>
        /// The peak of m_active, updated under the Sessions lock at each new connection.
        /// </summary>
        public int MaxActive = 0;
        private int m_active = 0;

        /// <summary>The credentials AUTH accepts.</summary>
        public string User = "user";
        public string Password = "secret";

        /// <summary>
        /// Port 0 picks a free port; the listener starts before the accept thread, so Port is valid
        /// as soon as the constructor returns.
        /// </summary>
        public FakeSmtpServer(string address = "127.0.0.1", int port = 0)
        {
            m_listener = new TcpListener(IPAddress.Parse(address), port);
            m_listener.Start();
            new Thread(() => AcceptLoop(m_listener, Serve)) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        /// <summary>Every mail received, in order.</summary>
        public List<Message> Messages
        {
            // Builds a new list under the lock, ordered by session and then by message within the
            // session, so callers can enumerate it while sessions keep running.
            get
            {
                List<Message> all = new List<Message>();
                lock (Sessions)
                {
                    Sessions.ForEach(s => all.AddRange(s.Messages));
                }
                return all;
            }
        }

        public SmtpServer Server()
        {
            return new SmtpServer(((IPEndPoint)m_listener.LocalEndpoint).Address.ToString(), Port);
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
            // AcceptLoop; session threads are background threads and do not keep the process
            // alive.
            m_listener.Stop();
        }

        /// <summary>Serves each connection on a thread of its own until the listener stops.</summary>
        public static void AcceptLoop(TcpListener listener, Action<TcpClient> serve)
        {
            // The loop ends only through the exception raised once the listener is stopped.
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session();
            lock (Sessions)
            {
                Sessions.Add(session);
            }
            // each reply in its own segment, so pipelined replies come in more than one read
            client.NoDelay = true;
            Stream stream = client.GetStream();
            lock (Sessions)
            {
                // Counted under the same lock as Leave, so MaxActive is the highest number of
                // sessions open at the same moment.
                MaxActive = Math.Max(MaxActive, ++m_active);
            }
            try
            {
                // Delays the 220 greeting by GreetingDelay milliseconds.
                Thread.Sleep(GreetingDelay);
                Converse(session, stream);
            }
            catch (IOException)
            {
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
            }
            finally
            {
                client.Close();
                // Runs after any ending, including a dropped connection; after QUIT it does
                // nothing.
                Leave(session);
            }
        }

        /// <summary>
        /// Each reply line gets CRLF and is flushed at once, so the client sees it before the next
        /// read.
        /// </summary>
        protected static void Reply(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads a byte at a time so nothing past the line is buffered; later DATA reads, the
        /// STARTTLS switch and the DataAvailable check then see exactly the bytes that follow. A
        /// closed connection throws, which Serve catches.
        /// </summary>
        protected static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    return sb.ToString().TrimEnd('\r');
                }
                sb.Append((char)b);
            }
            throw new IOException("connection closed");
        }

        /// <summary>
        /// After each byte the tail is checked for the terminator; for "Hi\r\n.\r\n" (7 bytes) the
        /// result is the 2 bytes "Hi", because the CRLF before the dot is part of the terminator.
        /// Dot-stuffing is not undone.
        /// </summary>
        private static byte[] ReadData(Stream stream)
        {
            MemoryStream data = new MemoryStream();
            byte[] end = Encoding.ASCII.GetBytes("\r\n.\r\n");
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                data.WriteByte((byte)b);
                if (data.Length >= 5 && EndsWith(data, end))
                {
                    // the data ends before the CRLF "." CRLF that terminates it
                    byte[] all = data.ToArray();
                    return all.AsSpan(0, all.Length - 5).ToArray();
                }
            }
            throw new IOException("connection closed in DATA");
        }

        private static bool EndsWith(MemoryStream data, byte[] end)
        {
            // GetBuffer may be longer than the written data, so the comparison starts at Length
            // minus the terminator length; the caller checks for at least 5 bytes first.
            byte[] buffer = data.GetBuffer();
            long start = data.Length - end.Length;
            for (int i = 0; i < end.Length; i++)
            {
                if (buffer[start + i] != end[i])
                {
                    return false;
                }
            }
            return true;
        }

        // a session stops counting as open at QUIT, before its reply lets the client go on
        private void Leave(Session session)
        {
            lock (Sessions)
            {
                // The flag makes a second call do nothing, so m_active drops only once per
                // session.
                if (!session.Left)
                {
                    session.Left = true;
                    m_active--;
                }
            }
        }

        /// <summary>
        /// The server-side handshake uses Certificate; a failed handshake throws an
        /// AuthenticationException, which Serve catches as the end of the session.
        /// </summary>
        private Stream Secure(Session session, Stream stream)
        {
            SslStream ssl = new SslStream(stream);
            ssl.AuthenticateAsServer(Certificate);
            session.Encrypted = ssl.IsEncrypted;
            return ssl;
        }

        private void Converse(Session session, Stream stream)
        {
            // Holds the open transaction from MAIL until DATA completes or RSET clears it.
            Message message = null;
            // With DirectTls the handshake comes before the greeting, so even the 220 is
            // encrypted.
            if (DirectTls)
            {
                stream = Secure(session, stream);
            }
            Reply(stream, "220 fake.test ESMTP");
            while (true)
            {
                string line = ReadLine(stream);
                lock (Sessions)
                {
                    session.Lines.Add(line);
                }
                string verb = line.Split(' ')[0].ToUpperInvariant();
                string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                switch (verb)
                {
                    case "EHLO":
                        List<string> lines = new List<string> { "fake.test" };
                        lines.AddRange(Extensions);
                        // STARTTLS is offered only when a certificate is set, TLS was not direct,
                        // and the session is not yet encrypted.
                        if (Certificate != null && !DirectTls && !session.Encrypted)
                        {
                            lines.Add("STARTTLS");
                        }
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // Every line but the last uses "250-" and the last "250 ": with
                            // PIPELINING set the reply is "250-fake.test" then "250 PIPELINING".
                            Reply(stream, String.Format("250{0}{1}", i == lines.Count - 1 ? " " : "-", lines[i]));
                        }
                        break;
                    case "HELO":
                        Reply(stream, "250 fake.test");
                        break;
                    case "AUTH":
                        Authenticate(session, stream, arg);
                        break;
                    case "MAIL":
                        // with PIPELINING, see whether the next commands came before this reply
                        if (Extensions.Contains("PIPELINING") && stream is NetworkStream network)
                        {
                            // Waits up to 2 seconds for further bytes; only a plain NetworkStream
                            // is checked, so a session under TLS leaves the flag false.
                            session.CommandsAhead = SpinWait.SpinUntil(() => network.DataAvailable, 2000);
                        }
                        // A new MAIL discards any unfinished transaction.
                        message = new Message { MailFrom = arg };
                        Reply(stream, "250 sender ok");
                        break;
                    case "RCPT":
                        string address = arg.Substring(arg.IndexOf('<') + 1, arg.IndexOf('>') - arg.IndexOf('<') - 1);
                        if (RejectedRcpt.Contains(address))
                        {
                            Reply(stream, "550 5.1.1 no such user");
                            break;
                        }
                        message.Rcpt.Add(arg);
                        Reply(stream, "250 recipient ok");
                        break;
                    case "DATA":
                        // DATA without MAIL, or after every recipient was rejected, is refused
                        // with 554 and reads no data.
                        if (message == null || message.Rcpt.Count == 0)
                        {
                            Reply(stream, "554 no valid recipients");
                            break;
                        }
                        Thread.Sleep(20);
                        Reply(stream, "354 go ahead");
                        message.Data = ReadData(stream);
                        lock (Sessions)
                        {
                            session.Messages.Add(message);
                        }
                        // Cleared after storing, so the next mail on the same connection needs its
                        // own MAIL.
                        message = null;
                        Reply(stream, "250 queued");
                        break;
                    case "STARTTLS":
                        if (Certificate == null || session.Encrypted)
                        {
                            Reply(stream, "502 not implemented");
                            break;
                        }
                        // The 220 goes out in clear before the handshake; from then on every read
                        // and reply of this session uses the encrypted stream.
                        Reply(stream, "220 ready to start TLS");
                        stream = Secure(session, stream);
                        break;
                    case "RSET":
                        message = null;
                        Reply(stream, "250 reset");
                        break;
                    case "NOOP":
                        Reply(stream, "250 OK");
                        break;
                    case "QUIT":
                        Leave(session);
                        Reply(stream, "221 bye");
                        return;
                    default:
                        // Unknown verbs, VRFY among them, get 502 and the session continues.
                        Reply(stream, "502 not implemented");
                        break;
                }
            }
        }
    
        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// AUTH lines are kept apart from Lines, so tests can count the rounds of a mechanism.
        /// </summary>
        private string ReadAuthLine(Session session, Stream stream)
        {
            string line = ReadLine(stream);
            lock (Sessions)
            {
                session.AuthLines.Add(line);
            }
            return line;
        }

        // verifies the credentials by the mechanism: 235 when right, 535 when wrong
        protected virtual void Authenticate(Session session, Stream stream, string arg)
        {
            // Only the mechanism name is used; any initial response after it is ignored, and the
            // server always prompts with 334 and reads the answer on its own line.
            session.AuthMechanism = arg.Split(' ')[0].ToUpperInvariant();
            string user;
            bool accepted;
            switch (session.AuthMechanism)
            {
                case "LOGIN":
                    Reply(stream, "334 VXNlcm5hbWU6");
                    user = Decode(ReadAuthLine(session, stream));
                    Reply(stream, "334 UGFzc3dvcmQ6");
                    accepted = user == User && Decode(ReadAuthLine(session, stream)) == Password;
                    break;
                case "PLAIN":
                    Reply(stream, "334 ");
                    // The decoded text is authzid, user and password separated by NUL:
                    // "\0user\0secret" gives ["", "user", "secret"], and only an empty authzid is
                    // accepted.
                    string[] fields = Decode(ReadAuthLine(session, stream)).Split('\0');
                    user = fields[1];
                    accepted = fields.Length == 3 && fields[0] == "" && user == User && fields[2] == Password;
                    break;
                case "CRAM-MD5":
                    // The challenge is unique per attempt; the client answers in base64 with "user
                    // hexdigest", and the digest is checked as the lowercase hex of HMAC-MD5 over
                    // the challenge, keyed by Password.
                    string challenge = String.Format("<{0}@fake.test>", Guid.NewGuid().ToString("N"));
                    Reply(stream, "334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes(challenge)));
                    string[] answer = Decode(ReadAuthLine(session, stream)).Split(' ');
                    byte[] digest = new HMACMD5(Encoding.UTF8.GetBytes(Password)).ComputeHash(Encoding.ASCII.GetBytes(challenge));
                    user = answer[0];
                    accepted = user == User && answer[1] == Convert.ToHexString(digest).ToLowerInvariant();
                    break;
                case "NTLM":
                case "MSN":
                    Reply(stream, "334 ");
                    bool negotiated = Ntlm.IsMessage(Convert.FromBase64String(ReadAuthLine(session, stream)), 1);
                    Reply(stream, "334 " + Convert.ToBase64String(Ntlm.Challenge()));
                    user = Ntlm.UserOf(Convert.FromBase64String(ReadAuthLine(session, stream)));
                    accepted = negotiated && user == User;
                    break;
                default:
                    // An unknown mechanism gets 504 and leaves AuthUser unset.
                    Reply(stream, "504 mechanism not supported");
                    return;
            }
            if (!accepted)
            {
                Reply(stream, "535 5.7.8 authentication failed");
                return;
            }
            // AuthUser is set only on success, so tests can tell an accepted login from a refused
            // one.
            session.AuthUser = user;
            Reply(stream, "235 authenticated");
        }
    }
}
