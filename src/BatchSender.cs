using System;
using System.Net;
using System.Threading;

namespace EASendMail
{
    /// <summary>
    /// Sends many mails on a number of threads for SmtpClient.BatchSendMail.
    /// </summary>
    internal sealed class BatchSender
    {
        /// <summary>
        /// Reports the result of one mail; set cancel to stop the batch.
        /// </summary>
        public delegate void OnBatchSendMailEventHandler(
            object sender, SmtpServer server, SmtpMail mail,
            Exception ep, ref bool cancel);

        /// <summary>
        /// Occurs when a mail is sent or failed; sender is the SmtpClient that sent it.
        /// </summary>
        public event OnBatchSendMailEventHandler OnBatchSendMail;

        /// <summary>
        /// The local end point the connections bind to.
        /// </summary>
        public EndPoint BindEndPoint = null;

        /// <summary>
        /// m_next and m_cancel are read and written only under lock(this), which every worker
        /// shares.
        /// </summary>
        private int m_maxThreads;
        private SmtpServer[] m_servers;
        private SmtpMail[] m_mails;
        private int m_next = 0;
        private bool m_cancel = false;

        /// <summary>
        /// mails[i] goes through servers[i], or through the MX hosts of its first recipient when there is none.
        /// </summary>
        public BatchSender(int maxThreads, SmtpServer[] servers, SmtpMail[] mails)
        {
            m_maxThreads = maxThreads;
            m_servers = servers;
            m_mails = mails;
        }

        /// <summary>
        /// Sends every mail and returns when all are done or the batch is cancelled.
        /// </summary>
        public void Send()
        {
            // There are never more threads than mails. With no mails or a maxThreads of 0 no
            // thread starts and nothing is sent. A negative maxThreads makes the array size
            // negative, and the allocation throws.
            Thread[] threads = new Thread[Math.Min(m_maxThreads, m_mails.Length)];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(new ThreadStart(ThreadProc));
                threads[i].Start();
            }
            foreach (Thread thread in threads)
            {
                // Send blocks until every worker has left its loop, whether the mails ran out or
                // the batch was cancelled.
                thread.Join();
            }
        }

        private void ThreadProc()
        {
            while (true)
            {
                int index;
                // Taking the index under the lock hands each mail to exactly one worker.
                lock (this)
                {
                    // Cancellation is checked only before a new mail is taken, so mails already
                    // being sent on other threads still finish and still raise the event.
                    if (m_cancel || m_next >= m_mails.Length)
                    {
                        return;
                    }
                    index = m_next++;
                }

                // When servers is null or shorter than mails, the remaining mails get a null
                // server.
                SmtpServer server = (m_servers != null && index < m_servers.Length) ? m_servers[index] : null;
                // Each mail gets its own SmtpClient, so the event's sender identifies the
                // connection that carried that mail.
                SmtpClient smtp = new SmtpClient();
                smtp.BindEndPoint = BindEndPoint;
                Exception ep = null;
                try
                {
                    smtp.SendMail(server, m_mails[index]);
                }
                catch (Exception e)
                {
                    ep = e;
                    // Only a failed send is closed here.
                    smtp.Close();
                }

                bool cancel = false;
                if (OnBatchSendMail != null)
                {
                    // The handler runs on the worker thread, possibly at the same time as other
                    // workers. It is raised for successes with ep null and for failures with the
                    // exception.
                    OnBatchSendMail(smtp, server, m_mails[index], ep, ref cancel);
                }
                if (cancel)
                {
                    lock (this)
                    {
                        // Setting the flag under the same lock lets the other workers see it on
                        // their next check.
                        m_cancel = true;
                    }
                }
            }
        }
    }
}
