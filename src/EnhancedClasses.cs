using System;
using System.Threading;

namespace EASendMail
{
	/// <summary>
	/// Represents asynchronous result returned by SmtpClient.BeginSendMail method.
	/// </summary>
	public class SmtpClientAsyncResult:IAsyncResult
	{		
		/// <summary>
		/// internal state
		/// </summary>
		protected internal object m_state;
		/// <summary>
		/// internal exception.
		/// </summary>
		protected internal Exception m_ep =null;
		/// <summary>
		/// internal mail content 
		/// </summary>
		protected internal byte []m_data;
		/// <summary>
		/// internal mail sender
		/// </summary>
		protected MailAddress m_from;
		/// <summary>
		/// internal recipient collection.
		/// </summary>
		protected AddressCollection m_recipients;	
		/// <summary>
		/// internal smtp server
		/// </summary>
		protected internal SmtpServer m_server = null;		
		/// <summary>
		/// internal SmtpClient instance.
		/// </summary>
		protected internal SmtpClient m_smtp = new SmtpClient();
		/// <summary>
		/// internal mail send status.
		/// </summary>
		protected bool m_completed = false;
		/// <summary>
		/// internal wait handle.
		/// </summary>
		protected internal ManualResetEvent m_waitHandle = new ManualResetEvent(false);
		/// <summary>
		/// internal raw mode
		/// </summary>
		protected internal bool m_rawMode = false;
		/// <summary>
		/// internal callback
		/// </summary>
		protected event AsyncCallback m_callback;

        /// <summary>
        /// When raw data is given, a null from is taken from the From header. A null recipients
        /// list is built from every To, then Cc, then Bcc header in that order.
        /// </summary>
        public SmtpClientAsyncResult(byte[] data, MailAddress from, AddressCollection recipients, SmtpServer server, AsyncCallback callback, object state)
        {
            // A null server becomes a server with an empty host name, which sends ThreadProc down
            // the MX route of the first recipient. A given server is copied, so later changes by
            // the caller do not reach the send.
            if ( server == null )
                m_server = new SmtpServer("");
            else
                m_server = server.Copy();
            if (data != null)
            {
                // The explicit conversion gives a cursor at offset 0 over the same bytes.
                MessageBuffer mail = (MessageBuffer)data;
                string headerValue = "";
                int headerStart = 0;
                int headerEnd = 0;
                if (from == null && MimeCodec.FindHeaderField(mail,"From",ref headerValue,ref headerStart,ref headerEnd) )
                    from = new MailAddress(headerValue);
                if (recipients == null)
                {
                    System.Text.StringBuilder strb = new System.Text.StringBuilder();
                    // Each header kind is scanned from a fresh cursor at the start, so the three
                    // scans do not affect each other.
                    MessageBuffer tmail = mail.Copy();
                    while (MimeCodec.FindHeaderField(tmail, "To", ref headerValue, ref headerStart, ref headerEnd))
                    {
                        // The end from FindHeaderField is counted from tmail, so advancing by it
                        // skips the field just read. The next call then finds the next header of
                        // the same name. With "To: a@x\r\nCc: b@y" the end is 9, the offset of
                        // "Cc".
                        tmail = MessageBuffer.Advance(tmail, headerEnd);
                        headerStart = 0;
                        headerEnd = 0;
                        strb.Append(headerValue);
                        // A trailing comma joins repeated headers into one list. For example, two
                        // To headers "a@x" and "b@y" give "a@x,b@y,".
                        strb.Append(",");
                    }
                    recipients = new AddressCollection(strb.ToString(), true);
                    strb.Remove(0, strb.Length);
                    tmail = mail.Copy();
                    while (MimeCodec.FindHeaderField(tmail, "Cc", ref headerValue, ref headerStart, ref headerEnd))
                    {
                        tmail = MessageBuffer.Advance(tmail, headerEnd);
                        headerStart = 0;
                        headerEnd = 0;
                        strb.Append(headerValue);
                        strb.Append(",");
                    }
                    AddressCollection addrCc = new AddressCollection(strb.ToString(), true);
                    // Cc and then Bcc addresses are appended after To, so recipients[0] is a To
                    // address whenever one exists.
                    for (int i = 0; i < addrCc.Count; i++)
                        recipients.Add(addrCc[i]);
                    strb.Remove(0, strb.Length);
                    tmail = mail.Copy();
                    while (MimeCodec.FindHeaderField(tmail, "Bcc", ref headerValue, ref headerStart, ref headerEnd))
                    {
                        tmail = MessageBuffer.Advance(tmail, headerEnd);
                        headerStart = 0;
                        headerEnd = 0;
                        strb.Append(headerValue);
                        strb.Append(",");
                    }
                    AddressCollection addrBcc = new AddressCollection(strb.ToString(), true);
                    for (int i = 0; i < addrBcc.Count; i++)
                        recipients.Add(addrBcc[i]);
                }
            }
            // from is copied, while the recipient collection is kept by reference.
            m_from = (from == null) ? null : from.Copy();			
			m_recipients = recipients;
			m_data = data;
			m_state = state;
			m_callback = callback;
		}
		
		/// <summary>
		/// returns internal recipients which you can use to extend checking the status for each recipient. 
		/// </summary>
		public AddressCollection Recipients
		{
			get
			{
				// A copy is returned, so callers cannot change the list used for sending.
				return m_recipients.Copy();
			}
		}

		/// <summary>
		/// Don't use this thread-proc directly, it's for internal use only.
		/// </summary>
		protected internal void ThreadProc()
		{
            // Every outcome ends the same way: m_completed is set, then the wait handle, then the
            // callback. Exceptions are stored in m_ep instead of escaping the thread.
            try
            {		
			    // An empty recipient list is reported through m_ep like any other failure.
			    if ( m_recipients.Count == 0 )
			    {
				    throw new Exception("No recipient found!");
			    }				
			    if ( m_server != null )
			    {
				    m_server.Validate();
				    // The Exchange paths send the raw data themselves and return without Connect
				    // or Quit.
				    if ( m_server.Protocol == ServerProtocol.ExchangeEWS )
				    {
					    m_smtp.SendMailEws(m_server,m_data);
					    m_completed = true;
					    m_waitHandle.Set();
					    if (m_callback != null)
						    m_callback(this);
					    return;
				    }
				    if ( m_server.Protocol == ServerProtocol.ExchangeWebDav )
				    {
					    m_smtp.SendMailWebDav(m_server,m_data);
					    m_completed = true;
					    m_waitHandle.Set();
					    if (m_callback != null)
						    m_callback(this);
					    return;
				    }
			    }
			    // With no host name the connection goes to the MX hosts of the first recipient,
			    // which is why recipient order matters.
			    if ( m_server == null || m_server.Server.Length == 0 )
			    {
				    m_smtp.ConnectByRecipient(m_recipients[0] as MailAddress,m_server);
			    }
			    else
			    {
				    m_smtp.Connect(m_server);
			    }
			    m_smtp.SendMail(m_data,m_from,m_recipients);
    				
			    m_smtp.Quit();
			
			    // m_completed is set before the handle, so a waiter woken by the handle already
			    // sees IsCompleted as true. The callback runs last.
			    m_completed = true;
			    m_waitHandle.Set();
			    if (m_callback != null)
				    m_callback(this);				
            }
            catch(Exception ep)
            {
                m_ep = ep;
			    // On failure the connection is closed rather than quit.
			    m_smtp.Close();
			    m_completed = true;
			    m_waitHandle.Set();
			    if (m_callback != null)
				    m_callback(this);				
            }
		}

		/// <summary>
		/// gets SmtpClient instance which asynchronously send mail.
		/// </summary>
		public SmtpClient SmtpClientInstance
		{
			get
			{
				return m_smtp;
			}
		}

		/// <summary>
		/// gets a user-defined object that qualifies or contains information about an asynchronous operation.
		/// </summary>
		public object AsyncState
		{
			get
			{
				return m_state;
			}
		}

		/// <summary>
		/// gets a WaitHandle that is used to wait for an asynchronous operation to complete
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return m_waitHandle;
			}
		}

		/// <summary>
		/// gets a value that indicates whether the asynchronous operation completed synchronously.
		/// </summary>
		public bool CompletedSynchronously
		{
			get
			{
				// Always false: completion is signalled only from ThreadProc.
				return false;
			}
		}

		/// <summary>
		/// returns a value that indicates whether the asynchronous operation has completed.
		/// </summary>
		public bool IsCompleted
		{
			get
			{
				return m_completed;
			}
		}
	}
	/// <summary>
	/// The SmtpTerminatedException indicates the SMTP operation has been terminated.
	/// </summary>	
	public class SmtpTerminatedException:System.Exception
	{	  
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SmtpTerminatedException():base()
		{
		} 

		/// <summary>
		/// gets exception message.
		/// </summary>
		public override string Message
		{
			get
			{
				// The message is fixed and does not depend on the constructor.
				return "Operation was cancelled!";
			}
		}
	}	
	/// <summary>
	/// The ProxyServerException indicates the proxy server returns some error with specified error code and error message.
	/// </summary>	
	public class ProxyServerException : System.Exception
	{
		/// <summary>
		/// internal error code
		/// </summary>
		protected int m_errorCode;
		/// <summary>
		/// internal error message
		/// </summary>
		protected string m_errorMessage="";
		/// <summary>
		/// encapsulate error code and error message.
		/// </summary>
		/// <param name="errorCode">proxy server error code</param>
		/// <param name="errorMessage">proxy server error message</param>
		public ProxyServerException(int errorCode, string errorMessage):base()
		{
            m_errorCode = errorCode;
			m_errorMessage = errorMessage;
		} 

		/// <summary>
		/// gets or sets a proxy server error code.
		/// </summary>
		public int ErrorCode
		{
			get
			{
				return m_errorCode;
			}

			set
			{
				m_errorCode = value;
			}
		}

		/// <summary>
		/// gets a proxy server error message.
		/// </summary>
		public override string Message
		{
			get
			{
				// Message returns the proxy's text, so setting ErrorMessage also changes Message.
				return m_errorMessage;
			}
		}

		/// <summary>
		/// Gets or sets a proxy server error message.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return m_errorMessage;
			}

			set
			{
				m_errorMessage = value;
			}
		}
	}	
	/// <summary>
	/// The SmtpServerException indicates the SMTP server returns some error with specified error code and error message.
	/// </summary>	
	public class SmtpServerException:System.Exception
	{
		/// <summary>
		/// internal SmtpServer object. 
		/// </summary>
		protected SmtpServer m_server;
		/// <summary>
		/// internal error code.
		/// </summary>
		protected string m_errorCode="";
		/// <summary>
		/// internal error message.
		/// </summary>
		protected string m_errorMessage="";
		/// <summary>
		/// internal string of previous SMTP conversation. 
		/// </summary>
		protected string m_previousCommand="";
		/// <summary>
		/// internal SMTP conversation string.
		/// </summary>
		protected string m_smtpConversation="";    
		
		/// <summary>
		/// encapsulate error code and error message.
		/// </summary>
		/// <param name="errorCode">SMTP server error code</param>
		/// <param name="errorMessage">SMTP server error message</param>
		public SmtpServerException(string errorCode, string errorMessage):base()
		{
			m_errorCode = errorCode;
			m_errorMessage = errorMessage;
		}	
		/// <summary>
		/// gets or sets the error code.
		/// </summary>
		public string ErrorCode
		{
			get
			{
				return m_errorCode;
			}

			set
			{
				m_errorCode = value;
			}
		}	  	
		/// <summary>
		/// gets exception messge.
		/// </summary>
		public override string Message
		{
			get
			{
				// Message returns the server's text, so setting ErrorMessage also changes Message.
				return m_errorMessage;
			}
		}
		/// <summary>
		/// gets or sets error message.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return m_errorMessage;
			}

			set
			{
				m_errorMessage = value;
			}
		}

		/// <summary>
		/// gets or sets the previous SMTP conversation.
		/// </summary>
		public string PreviousCommand
		{
			get
			{
				return m_previousCommand;
			}

			set
			{
				m_previousCommand = value;
			}
		}
		/// <summary>
		/// gets or sets SmtpServer object.
		/// </summary>
		public SmtpServer Server
		{
			get
			{
				return m_server;
			}

			set
			{
				m_server = value;
			}
		}	
		/// <summary>
		/// gets SMTP conversation.
		/// </summary>
		public string SmtpConversation
		{
			get
			{
				return m_smtpConversation;
			}

			set
			{
				m_smtpConversation = value;
			}
		}
	}
}
