/*
 * Holds the state of one HTTP-based send: the web request and response, the payload bytes, request
 * and response streams, a read buffer, the collected response text and any caught exception.
 * Waiters block on a manual-reset event exposed as AsyncWaitHandle, and ResponseText reads the
 * gathered reply.
 */
using System.Security.Authentication;
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Timers;
using System.Net;
using System.Net.Security;
using System.Threading;

namespace EASendMail
{
    /// <summary>
    /// internal HttpAsyncObj
    /// </summary>
    public class HttpAsyncObj
    {
        public const int BUFFER_SIZE = 1024;
        public HttpWebResponse m_response = null;
        public HttpWebRequest m_request = null;
        public byte[] m_data = null;
        public StringBuilder response_s = null;
        public Stream rspStream = null;
        public Stream rqstStream = null;
        public byte[] BufferRead = null;
        protected internal Exception m_ep = null;
        public SmtpClient m_smtp = null;
        public int startIndex = 0;
        public bool m_bfireevent = false;
        /// <summary>
        /// Created unsignaled, so anyone waiting through AsyncWaitHandle blocks until this event is
        /// Set.
        /// </summary>
        protected internal ManualResetEvent m_waitHandle = new ManualResetEvent(false);
        public HttpAsyncObj(SmtpClient smtp, HttpWebRequest request, byte[] data)
        {
            m_request = request;
            m_data = data;
            m_smtp = smtp;
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return m_waitHandle;
            }
        }

        public string ResponseText
        {
            get
            {
                // Before any response text has been gathered, the builder is null, so an empty
                // string is returned rather than null.
                if (response_s != null)
                    return response_s.ToString();

                return "";
            }
        }
    }    
}
