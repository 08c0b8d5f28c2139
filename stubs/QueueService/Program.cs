/*
 * Stand-in for the Windows queue service that SmtpClient.SendMailToQueue, SendMailToQueueEx
 * and CancelMailInQueue reach over the named pipe {60D44363-67D1-48ba-96A2-600D04F4F228}.
 * It listens on the Unix-domain socket the kernel32 stand-in maps that pipe to (/tmp/NAME).
 * Frames both ways: magic 61185, kind, total length, payload length, payload (big-endian).
 * On connect it greets; "inst: NAME" (kind 8) is answered "inst: yes" or "inst: no" against the
 * instances it was started with; a mail (kind 1) is stored as one file in its queue folder and
 * acknowledged; a cancel (kind 6, "Message-ID: <id>") removes the queued mail with that
 * Message-ID; the goodbye (kind 2) ends the connection. It does not deliver mail onward.
 * Usage: QueueService folder [instance ...]
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QueueService
{
    /// <summary>
    /// The queue service stand-in.
    /// </summary>
    public class QueueStandIn : IDisposable
    {
        /// <summary>
        /// Where the kernel32 stand-in finds the queue service's pipe.
        /// </summary>
        public const string SocketPath = "/tmp/{60D44363-67D1-48ba-96A2-600D04F4F228}";
        private const int MagicNumber = 61185;
        private const int KindGreeting = 0;
        private const int KindMail = 1;
        private const int KindGoodbye = 2;
        private const int KindCancel = 6;
        private const int KindInstance = 8;

        private Socket m_listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        private string m_folder;
        private string[] m_instances;
        private int m_count = 0;

        /// <summary>
        /// Listens on the pipe's socket and queues mails into folder.
        /// </summary>
        public QueueStandIn(string folder, string[] instances)
        {
            m_folder = folder;
            m_instances = instances;
            Directory.CreateDirectory(folder);
            File.Delete(SocketPath);
            m_listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            m_listener.Listen(8);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and removes the socket.
        /// </summary>
        public void Dispose()
        {
            m_listener.Close();
            File.Delete(SocketPath);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = m_listener.Accept();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static int ReadInt(Stream stream)
        {
            byte[] data = new byte[4];
            stream.ReadExactly(data, 0, 4);
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 0));
        }

        private static void WriteFrame(Stream stream, int kind, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            MemoryStream frame = new MemoryStream();
            foreach (int value in new int[] { MagicNumber, kind, 4 + payload.Length, payload.Length })
            {
                frame.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 4);
            }
            frame.Write(payload, 0, payload.Length);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        private void Serve(Socket client)
        {
            using (NetworkStream stream = new NetworkStream(client, true))
            {
                try
                {
                    WriteFrame(stream, KindGreeting, "EASendMail queue stand-in ready");
                    string instance = "queue";
                    while (true)
                    {
                        if (ReadInt(stream) != MagicNumber)
                        {
                            return;
                        }
                        int kind = ReadInt(stream);
                        byte[] data = new byte[ReadInt(stream)];
                        stream.ReadExactly(data, 0, data.Length);
                        byte[] payload = data.AsSpan(4).ToArray();
                        string text = Encoding.UTF8.GetString(payload);
                        switch (kind)
                        {
                            case KindInstance:
                                string name = text.Substring(text.IndexOf(':') + 1).Trim();
                                bool known = Array.IndexOf(m_instances, name) != -1;
                                instance = known ? name : instance;
                                WriteFrame(stream, KindInstance, known ? "inst: yes" : "inst: no");
                                break;
                            case KindMail:
                                string file = String.Format("{0}-{1}.eml", instance, Interlocked.Increment(ref m_count));
                                File.WriteAllBytes(Path.Combine(m_folder, file), payload);
                                Console.WriteLine(String.Format("queued {0}", file));
                                WriteFrame(stream, KindMail, String.Format("queued: {0}", file));
                                break;
                            case KindCancel:
                                string id = text.Substring(text.IndexOf(':') + 1).Trim();
                                bool removed = Cancel(id);
                                Console.WriteLine(String.Format("cancel {0}: {1}", id, removed ? "removed" : "not found"));
                                WriteFrame(stream, KindCancel, removed ? "cancel: yes" : "cancel: no");
                                break;
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // removes the queued mail whose Message-ID header is id
        private bool Cancel(string id)
        {
            foreach (string file in Directory.GetFiles(m_folder, "*.eml"))
            {
                string mail = "\r\n" + File.ReadAllText(file);
                int end = mail.IndexOf("\r\n\r\n");
                if (mail.Substring(0, end == -1 ? mail.Length : end).IndexOf("\r\nMessage-ID: " + id + "\r\n", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    File.Delete(file);
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Runs the stand-in until it is killed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: QueueService folder [instance ...]");
                return 1;
            }
            new QueueStandIn(args[0], args.AsSpan(1).ToArray());
            Console.WriteLine(String.Format("Queue stand-in on {0}, queueing into {1}", QueueStandIn.SocketPath, args[0]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
