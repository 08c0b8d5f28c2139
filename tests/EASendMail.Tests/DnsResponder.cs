/*
 * Answers DNS queries over UDP on a loopback address, port 53, from the Mx and A tables filled in
 * by the test. A background thread takes each datagram, reads the first question's name and type,
 * and sends back a response built by Answer; Dispose closes the socket, which ends that loop
 * through the exception it causes.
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
    /// A DNS responder on a loopback address, port 53: answers MX and A queries from its tables,
    /// NXDOMAIN for names it does not hold.
    /// </summary>
    public class DnsResponder : IDisposable
    {
        /// <summary>
        /// Keys are lowercase names without a trailing dot, matching how Answer builds the name;
        /// values are preference and host.
        /// </summary>
        public readonly Dictionary<string, List<Tuple<ushort, string>>> Mx = new Dictionary<string, List<Tuple<ushort, string>>>();
        public readonly Dictionary<string, string> A = new Dictionary<string, string>();
        private readonly UdpClient m_udp;

        public DnsResponder(string address)
        {
            m_udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 53));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_udp.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint client = null;
                    byte[] query = m_udp.Receive(ref client);
                    // 17 bytes is the 12-byte header plus the smallest question: a zero byte for
                    // the root name, then 4 bytes of type and class.
                    if (query.Length < 17)
                    {
                        continue;
                    }
                    byte[] answer = Answer(query);
                    m_udp.Send(answer, answer.Length, client);
                }
            }
            catch (Exception)
            {
                // closed
            }
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            foreach (string label in name.TrimEnd('.').Split('.'))
            {
                writer.Write((byte)label.Length);
                writer.Write(Encoding.ASCII.GetBytes(label));
            }
            writer.Write((byte)0);
        }

        private static void WriteShort(BinaryWriter writer, int value)
        {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        private byte[] Answer(byte[] query)
        {
            // the question: labels from offset 12, then type and class
            int pos = 12;
            List<string> labels = new List<string>();
            // Each label is a length byte and that many characters, up to the zero byte.
            while (query[pos] != 0)
            {
                labels.Add(Encoding.ASCII.GetString(query, pos + 1, query[pos]));
                pos += query[pos] + 1;
            }
            string name = String.Join(".", labels).ToLowerInvariant();
            // For "a.b" the labels fill offsets 12 to 15 and the zero byte sits at 16, so type is
            // read from 17 and 18 and questionEnd is 21, after the class.
            int type = (query[pos + 1] << 8) | query[pos + 2];
            int questionEnd = pos + 5;

            List<byte[]> records = new List<byte[]>();
            // Type 15 is MX and type 1 is A.
            if (type == 15 && Mx.ContainsKey(name))
            {
                foreach (Tuple<ushort, string> mx in Mx[name])
                {
                    MemoryStream data = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(data);
                    WriteShort(writer, mx.Item1);
                    WriteName(writer, mx.Item2);
                    records.Add(data.ToArray());
                }
            }
            else if (type == 1 && A.ContainsKey(name))
            {
                records.Add(IPAddress.Parse(A[name]).GetAddressBytes());
            }
            // A name held in either table gets NOERROR, even with no record of the asked type;
            // only unknown names get NXDOMAIN.
            bool known = Mx.ContainsKey(name) || A.ContainsKey(name);

            MemoryStream response = new MemoryStream();
            BinaryWriter output = new BinaryWriter(response);
            output.Write(query, 0, 2);
            // 0x8180 marks a response with recursion desired and available and code 0; 0x8183 is
            // the same with code 3, NXDOMAIN.
            WriteShort(output, known ? 0x8180 : 0x8183);
            WriteShort(output, 1);
            WriteShort(output, records.Count);
            WriteShort(output, 0);
            WriteShort(output, 0);
            // The question is echoed back, as the header's question count of 1 requires.
            output.Write(query, 12, questionEnd - 12);
            foreach (byte[] record in records)
            {
                // 0xC00C points back to the name at offset 12, so it need not be written again.
                WriteShort(output, 0xC00C);
                WriteShort(output, type);
                WriteShort(output, 1);
                // Each record has a TTL of 60 seconds, followed by the length of its data.
                output.Write(new byte[] { 0, 0, 0, 60 });
                WriteShort(output, record.Length);
                output.Write(record);
            }
            return response.ToArray();
        }
    }
}
