/*
 * Runs SMTP sessions over a raw socket, with HTTP and local-queue alternatives. Connect reaches
 * the server directly or through a SOCKS4, SOCKS5 or HTTP CONNECT tunnel, optionally runs a
 * Schannel TLS handshake, then greets and authenticates. SendMail issues MAIL FROM, RCPT TO and
 * DATA, pipelined when allowed, and Quit closes the session. Outgoing bytes pass through Send,
 * SendRaw and SendSocket, with EncryptAndSend once m_secure is set. Replies pass through
 * ReceiveResponse, ReceiveUtill, ReceiveData and ReceiveSocket, with Decrypt and m_bufferRecv in
 * between. Connection state and the m_smtpConversation transcript belong to one instance, so the
 * Begin methods run a separate client on a background thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Runtime.InteropServices;
using System.Net.Security;

namespace EASendMail
{
	/// <summary>
	///  Represents SMTP client to submit e-mail to the SMTP-server for delivering.
	/// </summary>
	/// <remarks>
	/// This class represents a Simple Mail Object Access Protocol client session 
	///  between a user-agent or other mail client (MUA) and a destination mail 
	///  server (MDA)[RFC2821]. It is provided to facilitate and standardize the 
	///  sending of mail to a destination server.
	/// </remarks>
	public sealed class SmtpClient
	{
        /// <summary>
		///  SendCommand event fires when the SMTP client sends a SMTP command 
        ///  to the SMTP server.
		/// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="data">The data send to SMTP server.</param>
        /// <param name="dataStream">Indicate this is SMTP data stream.</param>
        /// <param name="cancel">true to cancel the sending operation; 
        ///     otherwise, false. The default is false.</param>
		/// <remarks>
		/// You can determine what is the SMTP command ready to sent to server.
		/// </remarks>
        public delegate void OnSendCommandEventHandler(
            object sender, byte[] data, 
            bool dataStream,
            ref bool cancel);

        /// <summary>
        ///  ResponseReceived fires when the SMTP client receives a SMTP response 
        ///  from the SMTP server.
        /// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="data">The data received from the SMTP server</param>
        /// <param name="cancel">true to cancel the received operation; otherwise, false. 
        ///     The default is false.
        /// </param>
        /// <remarks>
        /// You can determine what the response code (For example, 550 Mailbox not found). 
        /// </remarks>
        public delegate void OnReceiveResponseEventHandler(
            object sender, byte[] data,
            ref bool cancel);

        /// <summary>
        ///  Idle event fires when a short period is elapsed.
        /// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="cancel">true to cancel the idle operation; otherwise, false. 
        ///     The default is false.
        /// </param>
        public delegate void OnIdleEventHandler(
            object sender, ref bool cancel);

        /// <summary>
        ///  SendingDataStream event fires when the SMTP client sends a SMTP data 
        ///  stream (mail body) to the SMTP server.
        /// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="sent">The copied byte length.</param>
        /// <param name="total">The total byte length to copy.</param>
        /// <param name="cancel">true to cancel the sending operation; otherwise, false. 
        ///     The default is false.
        /// </param>
        public delegate void OnSendingDataStreamEventHandler(
            object sender, int sent, int total,
            ref bool cancel);

        /// <summary>
        ///  Authorized event fires when the SMTP client was authorized by SMTP server.
        /// </summary>
        /// <remarks>
        ///  Authorization is only required for certain SMTP servers, you need to write 
        ///  authorization code in your Authorized event handler after client was authorized.
        /// </remarks>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="cancel">true to cancel the idle operation; otherwise, false.
        ///     The default is false.
        /// </param>
        public delegate void OnAuthorizedEventHandler(
            object sender, ref bool cancel);

        /// <summary>
		///  Quit event fires when the SMTP client sends a SMTP Quit command to the 
        ///  SMTP server.
		/// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="cancel">true to cancel the Quit operation; otherwise, false. 
        ///     The default is false.
        /// </param>
		/// <remarks>
		/// Sometimes you need to write special codes to any servers. This event allows you to do 
        ///  so.
		/// </remarks>
        public delegate void OnQuitEventHandler(
            object sender, ref bool cancel);

        /// <summary>
		///  Occurs when the SMTP client fails to send a "RCPT TO" command to the SMTP server.
		/// </summary>
		/// <remarks>
		///  In the SMTPG Protocol, the sender's e-mail address must be send to the recipients' 
        ///  SMTP server for delivery. After the recipients' server accept the mail recipients' 
        ///  address, others can deliver email to this server. This event fires when the 
        ///  recipients' SMTP server cannot deliver your email to the final recipients.
		/// </remarks>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="error">The SMTP response from recipients' SMTP server.</param>
        /// <param name="rcpt">The email address of the recipients.</param>
        /// <param name="sendnext">true to continue sending mail to the remaining email addresses 
        ///     presented by the rcpt parameter; false if SmtpClient should halt the mail delivery.</param>
        /// <param name="cancel">true to cancel the send operation; otherwise, false.</param>
        public delegate void OnRcptToErrorEventHandler(object sender, string error, string rcpt,
            ref bool sendnext, ref bool cancel);

        /// <summary>
        ///  Occurs after the SMTP client connecting to the SMTP server.
        /// </summary>
        /// <param name="sender">The owner of this event.</param>
        /// <param name="cancel">true to cancel the connected action; otherwise, false.</param>
        public delegate void OnConnectedEventHandler(object sender, ref bool cancel);

		/// <summary>
		///  Securing event fires when the SMTP client is connected and secure SSL connection is 
        ///  needed.
		/// </summary>
		/// <param name="sender">The client owner of this event.</param>
        /// <param name="cancel">true to cancel the secure connectionl; otherwise, false. 
        ///     The default is false.
        /// </param>
		/// <remarks>
		///  The SMTP client needs to transfer your username and password information over the 
        ///  network for authorization. However, the username and password information will be 
        ///  send to the server as a plain text. This is not safe, so we used SSL as an 
        ///  encryption protocol to encrypt your username and password for authorization. The 
        ///  SSL message will be decoded in the secured layer, and then sent to the SMTP module 
        ///  for authorization.
		/// </remarks>
        public delegate void OnSecuringEventHandler(
            object sender, ref bool cancel);

        /// <summary>
        /// On the SmtpClient Batch Send mail event handler, you can modify the each SMTP mail before sending out.
        /// </summary>
        /// <param name="sender">SmtpClient instance</param>
        /// <param name="server">The SMTP server.</param>
        /// <param name="mail">The current sending mail.</param>
        /// <param name="ep">The exception class if send mail failed, otherwise null.</param>
        /// <param name="cancel">true to cancel the sending operation; otherwise, false.</param>
        public delegate void OnBatchSendMailEventHandler(
            object sender, SmtpServer server, SmtpMail mail,
            Exception ep, ref bool cancel);

        /// <summary>
        ///  Occurs after the SMTP client connected to the SMTP server.
        /// </summary>
        public event OnConnectedEventHandler OnConnected;

        /// <summary>
        ///  Occurs when the SMTP client sends a SMTP command to the SMTP server.
        /// </summary>
        public event OnSendCommandEventHandler OnSendCommand;

        /// <summary>
        ///  Occurs when the SMTP client receives a SMTP response from the SMTP server.
        /// </summary>
        public event OnReceiveResponseEventHandler OnReceiveResponse;

        /// <summary>
        ///  Occurs when a short period is elapsed.
        /// </summary>
        public event OnIdleEventHandler OnIdle;

        /// <summary>
        ///  Occurs when the SMTP client sends the mail body to the SMTP server.
        /// </summary>
        public event OnSendingDataStreamEventHandler OnSendingDataStream;

        /// <summary>
        ///  Occurs when the SMTP client was authorized by the SMTP server.
        /// </summary>
        public event OnAuthorizedEventHandler OnAuthorized;

        /// <summary>
        ///  Occurs when a secure connection is needed.
        /// </summary>
        public event OnSecuringEventHandler OnSecuring;

        /// <summary>
        ///  Occurs when the SMTP client sends a Quit command to the SMTP server.
        /// </summary>
        public event OnQuitEventHandler OnQuit;

        /// <summary>
        ///  Occurs when the SMTP client fails to send a "RCPT TO" command to the SMTP server.
        /// </summary>
        public event OnRcptToErrorEventHandler OnRcptToError;

        /// <summary>
        ///  Occurs when any batch sending thread completes or any error occurred.
        /// </summary>
        public event OnBatchSendMailEventHandler OnBatchSendMail;

        /// <summary>
        /// SmtpClient constructor.
        /// </summary>
		public SmtpClient()
		{
		}
		
        /// <summary>
        /// Largest plaintext chunk that Send hands to SendRaw in one iteration. When m_secure is
        /// set, Send uses 16380 instead.
        /// </summary>
        const int LineBufferSize = 8191;
        /// <summary>
        /// The live connection. It is null before Connect and after Close. SendMail(byte[], ...)
        /// refuses to run while it is null, and every send and receive path dereferences it
        /// directly.
        /// </summary>
        private Socket m_socket = null;
        /// <summary>
        /// Optional local end point. ConnectSocket binds to it only when its address family matches
        /// the address being tried, so an IPv4 bind is skipped for an IPv6 target rather than
        /// making the socket fail.
        /// </summary>
        private System.Net.EndPoint m_bindEndPoint = null;
        /// <summary>
        /// Target of the current connect attempt, rebuilt for each resolved address that
        /// ConnectSocket tries.
        /// </summary>
        private System.Net.IPEndPoint m_remoteEndPoint = null;

        // bytes of the data stream already sent, and the total bytes
        private int m_sentBytes = 0;
        /// <summary>
        /// m_sentBytes is clamped to this value before progress is reported, so counting the 5-byte
        /// end-of-data terminator never reports more than the total.
        /// </summary>
        private int m_totalBytes = 0;
        /// <summary>
        /// Counter mixed into the message id that names each WebDAV draft. SendMailWebDav resets it
        /// once it passes 90, so the values 0 through 90 are used before it starts over.
        /// </summary>
        private int m_messageIdSeed = 0;

        /// <summary>
        /// True only while the DATA body is being written. It keeps the body chunks out of the
        /// transcript, makes Send append the terminator to the last chunk, and enables
        /// OnSendingDataStream progress. Connect clears it in case an earlier body send threw
        /// before resetting it.
        /// </summary>
        private bool m_sendingDataStream = false;
        /// <summary>
        /// Set once SecureConnection has acquired Schannel credentials, and cleared when Close
        /// frees them. Close releases only the handles whose flag is set.
        /// </summary>
        private bool m_credentialAcquired = false;
        /// <summary>
        /// Set when NegotiateSsl completes the handshake. Close deletes m_contextHandle only while
        /// this is true.
        /// </summary>
        private bool m_contextCreated = false;
        /// <summary>
        /// Switches SendRaw to EncryptAndSend and ReceiveData to Decrypt. Connect sets it right
        /// after each successful handshake, and Close clears it.
        /// </summary>
        private bool m_secure = false;
        /// <summary>
        /// Raised by SendCredentials for the duration of one Send, so SendSocket and EncryptAndSend
        /// leave those bytes out of the transcript and the log.
        /// </summary>
        private bool m_hideCredentials = false;

        /// <summary>
        /// Private copy of the server used by the current session. Connect, SendMailEws and
        /// SendMailWebDav replace it. Every SmtpServerException gets a further Copy of it, so later
        /// changes to the session do not alter an exception already thrown.
        /// </summary>
        private SmtpServer m_server = null;
        /// <summary>
        /// Cookies returned by the form login in LoginOwa. PutWebDavMessage adds them to every
        /// request it builds, and SendMailWebDav clears them before its first attempt.
        /// </summary>
        private CookieCollection m_owaCookies = null;

        /// <summary>
        /// Schannel credential description. SecureConnection fills it in, marshals it to native
        /// memory for AcquireCredentialsHandleW, and reads it back after the call.
        /// </summary>
        private SspiNative.SchannelCredentials m_schannelCredentials = new SspiNative.SchannelCredentials();
        /// <summary>
        /// Outbound Schannel credential handle, freed by Close when m_credentialAcquired is set.
        /// </summary>
        private SspiNative.SecurityHandle m_credentialHandle = new SspiNative.SecurityHandle();
        /// <summary>
        /// TLS context handle. InitializeSslContext and NegotiateSsl create it; EncryptAndSend,
        /// Decrypt and Close use it.
        /// </summary>
        private SspiNative.SecurityHandle m_contextHandle = new SspiNative.SecurityHandle();

        // decrypted data left over from the last TLS record
        private byte[] m_bufferRecv = new byte[0];

        /// <summary>
        /// Certificate callbacks created once per process for the three HTTP paths. Each is
        /// appended to ServicePointManager.ServerCertificateValidationCallback, which is static and
        /// so applies to every web request in the process, not only to this client.
        /// </summary>
        private static RemoteCertificateValidationCallback s_owaCertificateValidation = null;
        private static RemoteCertificateValidationCallback s_davCertificateValidation = null;
        private static RemoteCertificateValidationCallback s_ewsCertificateValidation = null;

        /// <summary>
        /// Sets the SmtpClient socket bound Endpoint. The default is null.
        /// </summary>
        public System.Net.EndPoint BindEndPoint
        {
            get { return m_bindEndPoint; }
            set { m_bindEndPoint = value; }
        }

        /// <summary>
        /// SmtpClient destructor.
        /// </summary>
        ~SmtpClient()
		{
			// The finalizer closes the socket and releases any SSPI handles. Close swallows every
			// exception, so finalization does not throw from here.
			Close();
		}

		// saving all smtp commands and responses
        StringBuilder m_smtpConversation = new StringBuilder();

        /// <summary>
        ///  Gets the SMTP commands and responses.
        /// </summary>
        public string SmtpConversation
        {
            // Returns a snapshot of the transcript. ConnectSocket, SendMailEws and SendMailWebDav
            // clear the builder at the start of each session, so the text covers only the latest
            // connection.
            get { return m_smtpConversation.ToString(); }
        }

        /// <summary>
        ///  Sets or gets the debug log file location. The default is empty.
        /// </summary>
        /// <remarks>
        /// You can set this property to any valid file path, and the SmtpClient will save 
        ///  the log message into the file. For example, c:\\smtplog.txt.
        /// </remarks>
        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }

        /// <summary>
        /// An empty value selects the DnsQueryEx.QueryServers overload without a DNS server
        /// argument. The lookup paths also turn a null value back into an empty string before
        /// checking its length.
        /// </summary>
        private string m_dnsServerIP = "";

        /// <summary>
        ///    Sets or gets the DNS server ip address used to resolve mx RR records. The default is an
        ///    empty string.
        /// </summary>
		public string DnsServerIP
		{
			get
			{
				return m_dnsServerIP;
			}
			set
			{
				// Whitespace around the address is removed here, so the lookup paths only need to
				// test the length against zero.
				m_dnsServerIP = value.Trim();
				
			}
		}

        /// <summary>
        /// A null or empty name disables WriteLog entirely.
        /// </summary>
        private string m_logFileName = "";
        /// <summary>
        /// Appends msg to the log file. Each call opens the file, seeks to its end, writes the text
        /// encoded with Encoding.Default, and closes the file again. Any I/O failure is swallowed,
        /// so logging never interrupts a send.
        /// </summary>
        private void WriteLog(string msg)
        {
            if (m_logFileName == null)
            {
                return;
            }

            if (m_logFileName.Length == 0)
            {
                return;
            }

            try
            {
                // OpenOrCreate together with the Seek to End gives append behaviour while still
                // creating a missing file.
                FileStream fs = new FileStream(m_logFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                byte[] dat = System.Text.Encoding.Default.GetBytes(msg);
                fs.Seek(0, SeekOrigin.End);
                fs.Write(dat, 0, dat.Length);
                fs.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opaque user value. BeginSendMail, BeginSendRawMail and BeginTestRecipients copy it onto
        /// the worker client, so event handlers on that client can read it.
        /// </summary>
        private object m_tag = null;

        /// <summary>
        ///  Sets or gets the user object in this SmtpClient.
        /// </summary>
        /// <remarks>
        ///  The SmtpClient provides a property to allow you to save the user information, such as filename.
        ///  You don't need any other additional variables to save this information when you are handling
        ///  the SmtpClient events. The SmtpClient will save this information and pass it to you when it fires
        ///  the events.
        /// </remarks>
        public object Tag
        {
            set
            {
                m_tag = value;
            }
            get
            {
                return m_tag;
            }
        }

        /// <summary>
        /// The last SMTP command sent to the server, reported with server errors.
        /// </summary>
        private string m_previousCommand = "";

	    /// <summary>
	    /// Copies of addresses rejected at RCPT TO, each carrying its SmtpServerException in
	    /// RcptToError. ConnectSocket, SendMailEws and SendMailWebDav clear the list, so it holds
	    /// only the latest session's failures.
	    /// </summary>
	    AddressCollection m_recipientsFailed = new AddressCollection();

        /// <summary>
        /// Gets the recipients failed at RCPT TO status. 
        /// </summary>
        public AddressCollection RecipientsFailed
        {
            get
            {
                return m_recipientsFailed;
            }
        }

        /// <summary>
        /// Decides whether a rejected RCPT TO stops the send. It is used directly when no
        /// OnRcptToError handler is attached, and otherwise as the starting value of the handler's
        /// sendnext argument.
        /// </summary>
        private bool m_rcptToErrorContinue = false;

        /// <summary>
        /// Indicate whether ignore invalid recipients and continue to send e-mail to recipients
        /// </summary>
        public bool RcptToErrorContinue
        {
            get { return m_rcptToErrorContinue; }
            set { m_rcptToErrorContinue = value; }
        }

        /// <summary>
        /// Gets the SMTP server of the current connection.
        /// </summary>
        public SmtpServer CurrentSmtpServer
        {
            get { return m_server; }
        }

        /// <summary>
        /// Reset the transaction, Never close the current connection.
        /// If there is a transaction going on, abort and loose the transaction.
        /// No action will be performed on the server.
        /// </summary>
        public void Reset()
        {
            // Sends RSET on the open connection and requires a 2xx reply. ReceiveResponse never
            // returns an empty code (it substitutes "500"), which is why indexing rspcode[0] here
            // and throughout the class stays in range.
            m_previousCommand = "RSET\r\n";
            Send(this.m_previousCommand);

            string rspcode = "";
            string rspdesc = "";
            
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
        }

        /// <summary>
        /// SmtpClient socket connection needs to disconnect from server politely.
        /// </summary>
        public void Quit()
        {
            // fire OnQuit event
            if (OnQuit != null)
            {
                // A handler that cancels makes Quit throw before QUIT is sent, and the connection
                // is left open in that case.
                bool cancel = false;
                OnQuit(this, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }
            
            m_previousCommand = "Quit\r\n";
            // Errors while sending QUIT or reading its reply are ignored, so Close always runs and
            // the socket and SSPI handles are released.
            try
            {
                Send(this.m_previousCommand);
                string rspcode = "";
                string rspdesc = "";
                ReceiveResponse(ref rspcode, ref rspdesc);
            }
            catch(Exception)
            {
            }
            Close();
        }

        // Called by the batch sender to report the result after the threads complete the job.
        /// <summary>
        /// OnBatchSendMail event fires when any threads complete or any error occurred.
        /// </summary>
        /// <param name="sender">SmtpClient object.</param>
        /// <param name="server">The SMTP server.</param>
        /// <param name="mail">The current sending mail.</param>
        /// <param name="ep">The exception class if send mail failed, otherwise null.</param>
        /// <param name="cancel">true to cancel the sending operation; otherwise, false.</param>
        private void OnBatchSendMailCallback(object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel)
        {
            // The lock on this client serializes calls coming from the batch sender. The user
            // handler therefore runs one call at a time, and each transcript reaches the log as
            // one block. The sender is expected to be an SmtpClient: its transcript, plus the
            // error message when ep is set, goes to this client's log. Any exception from the
            // handler or the logging is swallowed.
            if (OnBatchSendMail != null)
            {
                lock (this)
                {
                    try
                    {
                        this.OnBatchSendMail(sender, server, mail, ep, ref cancel);
                        SmtpClient client = sender as SmtpClient;
                        this.WriteLog(client.SmtpConversation);
                        if (ep != null)
                        {
                            this.WriteLog(ep.Message);
                            this.WriteLog("\r\n");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        ///  BatchSendMail sends multiple messages.
        /// </summary>
        /// <param name="maxThreads">Specifies how many threads will be working.</param>
        /// <param name="servers">SmtpServer array.</param>
        /// <param name="mails">SmtpMail array.</param>
        /// <exception cref="System.Net.Sockets.SocketException">
        ///  A socket error has occured during the operation.
        /// </exception>
        /// <exception cref="SmtpServerException">
        ///  In this situation, the server cannot attend email transaction as 
        ///  response code and description indicated.
        /// </exception>
        public void BatchSendMail(int maxThreads, SmtpServer[] servers, SmtpMail[] mails)
        {
            // A null mail array fails at once. A maxThreads of zero or less is raised to 1.
            if (mails == null)
            {
                throw new NullReferenceException();
            }

            if (maxThreads <= 0)
            {
                maxThreads = 1;
            }

            // The batch is handed to BatchSender together with this client's bind end point. This
            // client's event is relayed only if it already has a subscriber when the call is made,
            // so handlers added afterwards are not invoked for this batch.
            BatchSender sender = new BatchSender(maxThreads, servers, mails);
            sender.BindEndPoint = this.BindEndPoint;
            if (OnBatchSendMail != null)
            {
                sender.OnBatchSendMail += new BatchSender.OnBatchSendMailEventHandler(OnBatchSendMailCallback);
            }
            sender.Send();
        }

        /// <summary>
        /// Runs one AUTH exchange through an SSPI package such as NTLM. It sends AUTH
        /// &lt;package&gt;, then a first token generated without input, then a second token built
        /// from the server's 334 challenge, each base64-encoded on its own line. All native memory
        /// and SSPI handles are released after the try block whether or not it failed, and the
        /// stored exception is then rethrown.
        /// </summary>
        private void AuthSspi(string user, string password, string package, object reserved1, object reserved2, object reserved3)
        {
            // BSTR holding the package name. It serves as the package argument to
            // QuerySecurityPackageInfoW and AcquireCredentialsHandleW and is freed at the end.
            IntPtr inst = Marshal.StringToBSTR(package);

            IntPtr pAuthBuffer = IntPtr.Zero;
            IntPtr secDomain = IntPtr.Zero;
            IntPtr secUser = IntPtr.Zero;
            IntPtr pbuffer = IntPtr.Zero;
            IntPtr secPassword = IntPtr.Zero;

            SspiNative.NegotiationState secctx = new SspiNative.NegotiationState();
            secctx.Initialized = false;
            secctx.CredentialAcquired = false;
            secctx.ContextCreated = false;

            Exception ep = null;
            int res = 0;
            bool deleteOld = true;
            IntPtr pAuthenData = IntPtr.Zero;

            try
            {
                m_previousCommand = String.Format("AUTH {0}\r\n", package);
                Send(m_previousCommand);

                string rspcode = "";
                string rspdesc = "";
                ReceiveResponse(ref rspcode, ref rspdesc);
                // A 3xx (challenge) or a 2xx reply lets the exchange continue. Anything else
                // aborts with the transcript and server copy attached.
                if (rspcode[0] != '3' && rspcode[0] != '2')
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }

                IntPtr ptrPI = IntPtr.Zero;
                // Asks the package for its limits so the output token buffer can be sized to
                // MaxToken.
                res = SspiNative.QuerySecurityPackageInfoW(inst, ref ptrPI);
                if (res != (long)SspiNative.SEC_E_OK)
                {
                    throw new Win32Exception();
                }

                // The package-info block is read through SspiNative.ChannelBindings and only its
                // MaxToken is used. FreeContextBuffer then returns the block to SSPI.
                SspiNative.ChannelBindings sp = (SspiNative.ChannelBindings)
                    Marshal.PtrToStructure(ptrPI, typeof(SspiNative.ChannelBindings));

                uint MaxTokenSize = sp.MaxToken;

                pAuthBuffer = Marshal.AllocHGlobal((int)MaxTokenSize);

                SspiNative.FreeContextBuffer(ptrPI);

                SspiNative.AuthIdentity ai = new SspiNative.AuthIdentity();
                ai.Flags = (UInt32)SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;

                string responseUser = user;
                string responseDomain = "";

                // Splits the login into domain and user. "CORP\ann" or "CORP/ann" gives domain
                // "CORP" and user "ann"; "ann@corp" gives user "ann" and domain "corp". Slash and
                // backslash are checked first, so "CORP\ann@x" keeps "ann@x" as the user. Without
                // any separator the whole string is the user and the domain stays empty.
                int pos = user.IndexOfAny(@"\/".ToCharArray());
                if (pos != -1)
                {
                    // Domain Name, User Name
                    responseDomain = user.Substring(0, pos);
                    responseUser = user.Substring(pos + 1);
                }
                else
                {
                    // user@domain
                    pos = user.IndexOf("@");
                    if (pos != -1)
                    {
                        responseUser = user.Substring(0, pos);
                        responseDomain = user.Substring(pos + 1);
                    }
                }

                secUser = Marshal.StringToBSTR(responseUser);
                // An empty domain is passed as a null pointer rather than as an empty string.
                secDomain = (responseDomain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(responseDomain);
                secPassword = Marshal.StringToBSTR(password);

                ai.User = secUser;
                // These lengths are character counts, matching the Unicode flag set on the
                // identity.
                ai.UserLength = (UInt32)responseUser.Length;
                ai.Domain = secDomain;
                ai.DomainLength = (UInt32)responseDomain.Length;
                ai.Password = secPassword;
                ai.PasswordLength = (UInt32)password.Length;

                pAuthenData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
                Marshal.StructureToPtr(ai, pAuthenData, deleteOld);

                // "NTLM"/"NTLM" means the credentials of the current user
                if (String.Compare(user, "NTLM", true) == 0 && String.Compare(password, "NTLM", true) == 0)
                {
                    // Passing a null identity makes AcquireCredentialsHandleW use the logon
                    // session's own credentials instead of the supplied user and password.
                    Marshal.FreeHGlobal(pAuthenData);
                    pAuthenData = IntPtr.Zero;
                }

                // Generate a type 1 message
                bool fdone = false;
                UInt32 size = MaxTokenSize;
                // First round. The state is not yet initialized, so CallInitializeSecurityContext
                // acquires the credential handle and produces a token without any input; on return
                // size holds the token's real length.
                CallInitializeSecurityContext(ref secctx,
                                                    pAuthenData,
                                                    IntPtr.Zero,
                                                    0,
                                                    pAuthBuffer,
                                                    ref size,
                                                    ref fdone,
                                                    inst);

                // Only the first size bytes of the MaxToken buffer belong to the token.
                byte[] data = new byte[size];
                Marshal.Copy(pAuthBuffer, data, 0, (int)size);

                m_previousCommand = String.Format("{0}\r\n", Convert.ToBase64String(data));
                Send(m_previousCommand);

                ReceiveResponse(ref rspcode, ref rspdesc);
                if (rspcode[0] != '3' && rspcode[0] != '2')
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }

                // rspdesc holds the whole reply, for example "334 TlRMTVNT...\r\n". The challenge
                // is everything after the first space, with spaces and line breaks trimmed. A
                // reply without a space carries no challenge and is treated as an error.
                pos = rspdesc.IndexOf(' ');
                if (pos == -1)
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }

                // challenge sent by the server
                string challenge = rspdesc.Substring(pos + 1).Trim(" \r\n".ToCharArray());
                // A challenge that is not valid base64 throws FormatException. The catch below
                // stores it and rethrows it after cleanup.
                byte[] orgData = Convert.FromBase64String(challenge);
                pbuffer = Marshal.AllocHGlobal(orgData.Length);
                Marshal.Copy(orgData, 0, pbuffer, orgData.Length);

                // size was shrunk to the first token's length, so it is reset to the full buffer
                // capacity before the second round.
                size = MaxTokenSize;
                // Second round. The state is now initialized, so the existing context and the
                // decoded challenge are passed in, and the response token comes back in
                // pAuthBuffer.
                CallInitializeSecurityContext(ref secctx,
                                                    pAuthenData,
                                                    pbuffer,
                                                    (UInt32)orgData.Length,
                                                    pAuthBuffer,
                                                    ref size,
                                                    ref fdone,
                                                    inst);

                data = new byte[size];
                Marshal.Copy(pAuthBuffer, data, 0, (int)size);

                m_previousCommand = String.Format("{0}\r\n", Convert.ToBase64String(data));
                Send(m_previousCommand);

                ReceiveResponse(ref rspcode, ref rspdesc);
                if (rspcode[0] != '3' && rspcode[0] != '2')
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }
            }
            catch (Exception e)
            {
                // The exception is held instead of propagated, so the cleanup that follows always
                // runs.
                ep = e;
            }

            if (pAuthenData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pAuthenData);
                pAuthenData = IntPtr.Zero;
            }

            if (pbuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbuffer);
                pbuffer = IntPtr.Zero;
            }

            if (secUser != IntPtr.Zero)
            {
                Marshal.FreeBSTR(secUser);
                secUser = IntPtr.Zero;
            }

            if (secDomain != IntPtr.Zero)
            {
                Marshal.FreeBSTR(secDomain);
                secDomain = IntPtr.Zero;
            }

            if (secPassword != IntPtr.Zero)
            {
                Marshal.FreeBSTR(secPassword);
                secPassword = IntPtr.Zero;
            }

            if (pAuthBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pAuthBuffer);
                pAuthBuffer = IntPtr.Zero;
            }

            // Context and credential handles are released only if the SSPI calls got far enough to
            // create them.
            if (secctx.ContextCreated)
            {
                SspiNative.DeleteSecurityContext(ref secctx.ContextHandle);
                secctx.ContextCreated = false;
            }

            if (secctx.CredentialAcquired)
            {
                SspiNative.FreeCredentialsHandle(ref secctx.CredentialHandle);
                secctx.CredentialAcquired = false;
            }

            if (inst != IntPtr.Zero)
            {
                Marshal.FreeBSTR(inst);
                inst = IntPtr.Zero;
            }

            if (ep != null)
            {
                throw ep;
            }
        }

        /// <summary>
        /// Performs one InitializeSecurityContextW round of a client-side SSPI exchange whose
        /// progress lives in state. The first call acquires outbound credentials and passes no
        /// context or input; later calls pass the previous context and inToken. The token is
        /// written into the caller's outToken buffer, outTokenSize is updated to its real length,
        /// and done reports whether the package needs no further round.
        /// </summary>
        private void CallInitializeSecurityContext(ref SspiNative.NegotiationState state,
            IntPtr authData,
            IntPtr inToken,
            uint inTokenSize,
            IntPtr outToken,
            ref uint outTokenSize,
            ref bool done,
            IntPtr package)
        {
            IntPtr ptrOutBuffer = IntPtr.Zero;
            IntPtr ptrOutDesc = IntPtr.Zero;
            IntPtr ptrInBuffer = IntPtr.Zero;
            IntPtr ptrInDesc = IntPtr.Zero;
            bool deleteOld = true;
            int res = 0;

            // Scratch block passed as the final argument of both SSPI calls. It is freed with the
            // other native buffers at the end.
            IntPtr ptrTSC = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
            Exception ep = null;

            try
            {
                // Credentials are acquired once per state. Setting state.CredentialAcquired tells
                // the caller to free them later.
                if (!state.Initialized)
                {
                    res = SspiNative.AcquireCredentialsHandleW(IntPtr.Zero,
                                                      package,
                                                      SspiNative.SECPKG_CRED_OUTBOUND,
                                                      IntPtr.Zero,
                                                      authData,
                                                      IntPtr.Zero,
                                                      IntPtr.Zero,
                                                      ref state.CredentialHandle,
                                                      ptrTSC);
                    if (res < 0)
                    {
                        throw new Win32Exception(res);
                    }

                    state.CredentialAcquired = true;
                }

                SspiNative.SecBufferDesc outDesc = new SspiNative.SecBufferDesc();
                SspiNative.SecBuffer outBuffer = new SspiNative.SecBuffer();
                SspiNative.SecBufferDesc inDesc = new SspiNative.SecBufferDesc();
                SspiNative.SecBuffer inBuffer = new SspiNative.SecBuffer();
                uint contextAttributes = 0;

                ptrOutBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
                ptrInBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));

                // The output descriptor points SSPI at the caller's buffer with its current
                // capacity, and SSPI writes the token into it.
                outBuffer.BufferSize = outTokenSize;
                outBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
                outBuffer.BufferPointer = outToken;
                Marshal.StructureToPtr(outBuffer, ptrOutBuffer, deleteOld);

                outDesc.Version = SspiNative.SECBUFFER_VERSION;
                outDesc.Count = 1;
                outDesc.Buffers = ptrOutBuffer;

                // On the first round the input descriptor stays empty, and a null pointer is
                // passed in its place.
                if (state.Initialized)
                {
                    inBuffer.BufferSize = inTokenSize;
                    inBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
                    inBuffer.BufferPointer = inToken;
                    Marshal.StructureToPtr(inBuffer, ptrInBuffer, deleteOld);

                    inDesc.Version = SspiNative.SECBUFFER_VERSION;
                    inDesc.Count = 1;
                    inDesc.Buffers = ptrInBuffer;
                }

                ptrInDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                Marshal.StructureToPtr(inDesc, ptrInDesc, deleteOld);

                ptrOutDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                Marshal.StructureToPtr(outDesc, ptrOutDesc, deleteOld);

                uint requiredFlags = 0;

                IntPtr ptrContext = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
                if (state.Initialized)
                {
                    Marshal.StructureToPtr(state.ContextHandle, ptrContext, deleteOld);
                    state.ContextHandle = (SspiNative.SecurityHandle)Marshal.PtrToStructure(ptrContext, typeof(SspiNative.SecurityHandle));
                }

                SspiNative.SecurityHandle newContext = new SspiNative.SecurityHandle();
                // The previous context is passed only after initialization. The new handle
                // replaces state.ContextHandle whether or not the call succeeded.
                res = SspiNative.InitializeSecurityContextW(ref state.CredentialHandle,
                    state.Initialized ? ptrContext : IntPtr.Zero,
                    IntPtr.Zero,
                    requiredFlags,
                    0,
                    SspiNative.SECURITY_NATIVE_DREP,
                    state.Initialized ? ptrInDesc : IntPtr.Zero,
                    0,
                    ref newContext,
                    ptrOutDesc,
                    ref contextAttributes,
                    ptrTSC);

                state.ContextHandle = newContext;
                Marshal.FreeHGlobal(ptrContext);

                // Negative SSPI status values are errors and become Win32Exception. Non-negative
                // values such as continue-needed are informational and fall through.
                if (res < 0)
                {
                    throw new Win32Exception(res);
                }

                // From here on the caller must delete the context, which it does when
                // ContextCreated is set.
                state.ContextCreated = true;

                // Some packages return a token that must be finished with CompleteAuthToken before
                // it is sent.
                if (res == (int)SspiNative.SEC_I_COMPLETE_NEEDED || res == (int)SspiNative.SEC_I_COMPLETE_AND_CONTINUE)
                {
                    res = SspiNative.CompleteAuthToken(ref state.ContextHandle, ptrOutDesc);
                    if (res < 0)
                    {
                        throw new Win32Exception(res);
                    }
                }

                // SSPI updates the buffer size in native memory, so the descriptor and buffer are
                // read back to learn how many bytes the token holds.
                outDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(ptrOutDesc, typeof(SspiNative.SecBufferDesc));
                outBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(outDesc.Buffers, typeof(SspiNative.SecBuffer));
                outTokenSize = outBuffer.BufferSize;

                if (!state.Initialized)
                {
                    state.Initialized = true;
                }

                // done stays false while the status says another round is needed.
                done = (res != (int)SspiNative.SEC_I_CONTINUE_NEEDED && res != (int)SspiNative.SEC_I_COMPLETE_AND_CONTINUE);
            }
            catch (Exception e)
            {
                // Held so that the native buffers below are freed before the exception is
                // rethrown.
                ep = e;
            }

            if (ptrInBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrInBuffer);
                ptrInBuffer = IntPtr.Zero;
            }

            if (ptrInDesc != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrInDesc);
                ptrInDesc = IntPtr.Zero;
            }

            if (ptrOutBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrOutBuffer);
                ptrOutBuffer = IntPtr.Zero;
            }

            if (ptrOutDesc != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrOutDesc);
                ptrOutDesc = IntPtr.Zero;
            }

            if (ptrTSC != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrTSC);
                ptrTSC = IntPtr.Zero;
            }

            if (ep != null)
            {
                throw ep;
            }
        }

        /// <summary>
        /// Sends AUTH PLAIN, waits for a 3xx or 2xx, then sends the credentials as one base64 line:
        /// a zero byte, the user, a zero byte, the password, all in Encoding.Default. For user
        /// "ann" and password "pw" the bytes are 00 61 6E 6E 00 70 77 and the line sent is
        /// "AGFubgBwdw==".
        /// </summary>
        private void AuthPlain(string user, string password, object reserved1, object reserved2)
        {
            m_previousCommand = "AUTH PLAIN\r\n";
            Send(m_previousCommand);

            string rspcode = "";
            string rspdesc = "";
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            // \0user\0password
            byte[] userData = Encoding.Default.GetBytes(user);
            byte[] passwordData = Encoding.Default.GetBytes(password);
            // The new array is zero-filled, so only the user and the password need copying: the
            // user starts at index 1, and the password starts after the second zero, at 1 + user
            // length + 1.
            byte[] data = new byte[userData.Length + passwordData.Length + 2];
            Buffer.BlockCopy(userData, 0, data, 1, userData.Length);
            Buffer.BlockCopy(passwordData, 0, data, 1 + userData.Length + 1, passwordData.Length);

            string token = Convert.ToBase64String(data);
            m_previousCommand = String.Format("{0}\r\n", token);
            // SendCredentials keeps the encoded secret out of the transcript and the log.
            SendCredentials(m_previousCommand);

            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
        }

        /// <summary>
        /// Answers a CRAM-MD5 challenge. The base64 text after the first space of the 334 reply is
        /// decoded and keyed with the password bytes through HmacMd5. The 16-byte digest is written
        /// as 32 lowercase hex digits after the user name and a space, and that string is
        /// base64-encoded and sent.
        /// </summary>
        private void AuthCramMd5(string user, string password, object reserved)
        {
            m_previousCommand = "AUTH CRAM-MD5\r\n";
            Send(m_previousCommand);

            string rspcode = "";
            string rspdesc = "";
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            // Without a space the reply has no challenge to answer, so it is treated as an error.
            int pos = rspdesc.IndexOf(' ');
            if (pos == -1)
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            string challenge = rspdesc.Substring(pos + 1).Trim(" \r\n".ToCharArray());
            byte[] challengeData = Convert.FromBase64String(challenge);
            byte[] key = Encoding.Default.GetBytes(password);
            byte[] digest = new byte[16];
            HmacMd5(challengeData, key, digest);

            StringBuilder sb = new StringBuilder();
            // "x2" formats each byte as two lowercase hex digits, so 0x0A becomes "0a" and 16
            // bytes give 32 characters.
            for (int i = 0; i < digest.Length; i++)
            {
                byte b = digest[i];
                sb.Append(b.ToString("x2"));
            }

            string response = String.Format("{0} {1}", user, sb.ToString());
            byte[] responseData = Encoding.Default.GetBytes(response);
            m_previousCommand = String.Format("{0}\r\n", Convert.ToBase64String(responseData));
            Send(m_previousCommand);

            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
        }

        /// <summary>
        /// Keyed-hash construction over NativeCrypto.ComputeHash. The key is zero-padded to a
        /// 64-byte block and XORed with 0x36 for the inner pad and 0x5c for the outer pad. The
        /// inner hash covers the inner pad plus text, and the outer hash covers the outer pad plus
        /// the inner hash. digest must be preallocated, and digest.Length bytes of the outer hash
        /// are copied into it.
        /// </summary>
        private void HmacMd5(byte[] text, byte[] key, byte[] digest)
        {
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];
            byte[] tk = new byte[key.Length];
            Buffer.BlockCopy(key, 0, tk, 0, key.Length);
            int keyLength = key.Length;

            // keys longer than 64 bytes are hashed first
            if (keyLength > 64)
            {
                // A key longer than 64 bytes is replaced by its hash, of which the first 16 bytes
                // are used as the key.
                tk = NativeCrypto.ComputeHash(0, key, null);
                keyLength = 16;
            }

            // Bytes past keyLength stay zero. A 5-byte key fills ipad[0..4] and leaves ipad[5..63]
            // at zero, which the XOR then turns into 0x36.
            Buffer.BlockCopy(tk, 0, ipad, 0, keyLength);
            Buffer.BlockCopy(tk, 0, opad, 0, keyLength);

            for (int i = 0; i < 64; i++)
            {
                ipad[i] ^= 0x36;
                opad[i] ^= 0x5c;
            }

            byte[] inner = NativeCrypto.ComputeHash(0, ipad, text);
            byte[] outer = NativeCrypto.ComputeHash(0, opad, inner);
            Buffer.BlockCopy(outer, 0, digest, 0, digest.Length);
        }

        /// <summary>
        /// Sends AUTH LOGIN, then the user name and the password as separate base64 lines through
        /// SendCredentials. Each reply is checked only for a 3xx or 2xx class; the server's prompt
        /// text is not inspected. m_previousCommand is not updated for the user name line, so a
        /// rejection at that step reports "AUTH LOGIN" as the previous command.
        /// </summary>
        private void AuthLogin(string user, string password)
        {
            m_previousCommand = "AUTH LOGIN\r\n";
            Send(m_previousCommand);

            string rspcode = "";
            string rspdesc = "";
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            byte[] userData = Encoding.Default.GetBytes(user);
            byte[] passwordData = Encoding.Default.GetBytes(password);

            SendCredentials(String.Format("{0}\r\n", Convert.ToBase64String(userData)));
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            m_previousCommand = String.Format("{0}\r\n", Convert.ToBase64String(passwordData));
            SendCredentials(m_previousCommand);
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
        }

        /// <summary>
        /// Sends a line holding credentials without writing it to the conversation or the log.
        /// </summary>
        private void SendCredentials(string data)
        {
            // The flag is cleared in finally, so a failed send does not leave later traffic
            // hidden. The placeholder is appended only after a successful send. Only logging
            // checks the flag, so OnSendCommand handlers still receive the actual bytes.
            m_hideCredentials = true;
            try
            {
                Send(data);
            }
            finally
            {
                m_hideCredentials = false;
            }

            m_smtpConversation.Append("[credentials hidden]\r\n");
            WriteLog("[credentials hidden]\r\n");
        }

        /// <summary>
        /// Send RAW mail.
        /// </summary>
        /// <param name="server">The smtp server.</param>
        /// <param name="mail">MIME RAW data</param>
        /// <param name="from">Sender email address</param>
        /// <param name="recipients">The recipients addresses.</param>
		public void SendRawMail(SmtpServer server, byte[] mail, MailAddress from, AddressCollection recipients) 
		{
            // With no server the protocol defaults to SMTP and the host comes from the lookup
            // below. A given server is validated first.
            ServerProtocol protocol = ServerProtocol.SMTP;
            if (server != null)
            {
                protocol = server.Protocol;
                server.Validate();
            }

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                SendMailEws(server, mail);
            }
            else if (protocol == ServerProtocol.ExchangeWebDav)
            {
                SendMailWebDav(server, mail);
            }
            else
            {
                // For SMTP the raw bytes are scanned as MIME text. A missing sender is taken from
                // the From header, and missing recipients from every To, Cc and Bcc header.
                MessageBuffer rc = (MessageBuffer)mail;
                string headervalue = "";
                int headerStart = 0;
                int headerEnd = 0;
                
                // Only the first From header is used.
                if (from == null && MimeCodec.FindHeaderField(rc, "From",
                    ref headervalue,
                    ref headerStart,
                    ref headerEnd))
                {                  
                    from = new MailAddress(headervalue);
                }

                if (recipients == null)
                {
                    StringBuilder sb = new StringBuilder();
                    // The scan runs on a copy, so each header search starts from the top of the
                    // message. After each match the copy advances past that header, so repeated To
                    // lines are all collected: two To lines with values A and B produce "A,B," for
                    // AddressCollection.
                    MessageBuffer rc2 = rc.Copy();
                    while (MimeCodec.FindHeaderField(rc2, "To",
                        ref headervalue,
                        ref headerStart,
                        ref headerEnd))
                    {
                        rc2 = MessageBuffer.Advance(rc2, headerEnd); // skip current line                        
                        // The offsets are reset because the next search runs on the advanced
                        // buffer.
                        headerStart = 0;
                        headerEnd = 0;
                        sb.Append(headervalue);
                        sb.Append(",");
                    }
                    recipients = new AddressCollection(sb.ToString(), true);

                    sb.Remove(0, sb.Length);
                    rc2 = rc.Copy();
                    while (MimeCodec.FindHeaderField(rc2, "Cc",
                        ref headervalue,
                        ref headerStart,
                        ref headerEnd))
                    {
                        rc2 = MessageBuffer.Advance(rc2, headerEnd); // skip current line
                        headerStart = 0;
                        headerEnd = 0;
                        sb.Append(headervalue);
                        sb.Append(",");
                    }
                    // Cc and then Bcc addresses are appended after the To addresses, so the first
                    // To recipient, if any, drives the server lookup.
                    AddressCollection cc = new AddressCollection(sb.ToString(), true);
                    for (int i = 0; i < cc.Count; i++)
                    {
                        recipients.Add(cc[i]);
                    }

                    sb.Remove(0, sb.Length);
                    rc2 = rc.Copy();
                    while (MimeCodec.FindHeaderField(rc2, "Bcc",
                        ref headervalue,
                        ref headerStart,
                        ref headerEnd))
                    {
                        rc2 = MessageBuffer.Advance(rc2, headerEnd); // skip current line
                        headerStart = 0;
                        headerEnd = 0;
                        sb.Append(headervalue);
                        sb.Append(",");
                    }
                    AddressCollection bcc = new AddressCollection(sb.ToString(), true);
                    for (int i = 0; i < bcc.Count; i++)
                    {
                        recipients.Add(bcc[i]);
                    }
                }

                // Without a host, the first recipient's domain is looked up and each returned
                // server is tried in order, taking HELO domain, MAIL FROM and proxy settings from
                // the given server. A cancellation stops at once; other failures move on, and only
                // the last is rethrown. An empty lookup result makes no connection here.
                if (server == null || server.Server.Length == 0)
                {
                    AddressCollection rcollection = recipients;
                    if (rcollection.Count == 0)
                    {
                        throw new Exception("No recipient found!");
                    }

                    MailAddress address = rcollection[0] as MailAddress;
                    SmtpServer[] servers = null;
                    if (this.m_dnsServerIP == null)
                    {
                        this.m_dnsServerIP = "";
                    }
                    if (this.m_dnsServerIP.Length > 0)
                    {
                        servers = DnsQueryEx.QueryServers(address.Address, this.m_dnsServerIP);
                    }
                    else
                    {
                        servers = DnsQueryEx.QueryServers(address.Address);
                    }
                    int total = servers.Length;
                    for (int i = 0; i < total; i++)
                    {
                        try
                        {
                            SmtpServer s = servers[i];
                            if (server != null)
                            {
                                s.HeloDomain = server.HeloDomain;
                                s.MailFrom = server.MailFrom;
                                s.ProxyProtocol = server.ProxyProtocol;
                                s.SocksProxyPassword = server.SocksProxyPassword;
                                s.SocksProxyUser = server.SocksProxyUser;
                                s.SocksProxyPort = server.SocksProxyPort;
                                s.SocksProxyServer = server.SocksProxyServer;
                            }
                            Connect(s);
                        }
                        catch (SmtpTerminatedException ep1)
                        {
                            throw ep1;
                        }
                        catch (Exception ep2)
                        {
                            if (i == total - 1)
                            {
                                throw ep2;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // Leaves the loop after the first server that connects.
                        break;
                    }
                }
                else
                {
                    Connect(server);
                }

                // SendMail needs the connection opened above. If it throws, Quit is not reached
                // and the socket stays open until Close or finalization.
                SendMail(mail, from, recipients);
                Quit();
            }
		}
        
        /// <summary>
		///  SendMail is used to send e-mail with a start TLS connection or with the legacy 
        ///  SSL protocol.
		/// </summary>
        /// <param name="server">Specify a SMTP server .</param>
        /// <param name="mail">Specify a mail.</param>
        /// <remarks>
        /// You need to specify a SMTP server to send, and a connection protocol: SMTP, SMTP with 
        ///  STARTTLS or ESMTP with SSL in this function. When marshaling to an SMTP server, 
        ///  SmtpClient will transfer it from your LAN network to Internet, in this transfer step, 
        ///  SmtpClient can used SOCKS 4 or Socks 5 protocol for proxy. This is useful in a company,
        ///  because all network activities through SMTP, POP3 should be restricted via firewall or 
        ///  other hardware.
        /// </remarks>
        public void SendMail(SmtpServer server, SmtpMail mail)
		{
            // Validate runs before any protocol decision. ExchangeEWS and ExchangeWebDav encode
            // the mail for that protocol and post it over HTTP without touching the socket.
            if (server != null)
            {
                server.Validate();

                if (server.Protocol == ServerProtocol.ExchangeEWS)
                {
                    byte[] rawMail = mail.GetEncodedContent(ServerProtocol.ExchangeEWS);
                    SendMailEws(server, rawMail);
                    return;
                }
                else if (server.Protocol == ServerProtocol.ExchangeWebDav)
                {
                    byte[] rawMail = mail.GetEncodedContent(ServerProtocol.ExchangeWebDav);
                    SendMailWebDav(server, rawMail);
                    return;
                }
            }

            // No host means a lookup by the first recipient. Otherwise a copy of the server
            // receives the mail's delivery-notification setting, leaving the caller's object
            // unchanged.
            if (server == null || server.Server.Length == 0)
            {
                Connect(mail, server);
            }
            else
            {
                SmtpServer s = server.Copy();
                s.DeliveryNotification = mail.DeliveryNotification;
                Connect(s);
            }

            // Once connected, the SmtpMail overload runs MAIL FROM, RCPT TO and DATA, and Quit
            // ends the session.
            this.SendMail(mail);
            this.Quit();
		}
		
        /// <summary>
        /// Connects straight to the given server, with no lookup and no protocol check, then sends
        /// and quits.
        /// </summary>
        internal void SendMail(byte[] mail, SmtpServer server, MailAddress from, AddressCollection recipients) 
		{
			// start up SMTP session on this server
			Connect(server);

            SendMail(mail, from, recipients);
			
			// set QUIT command to SMTP server and disconnect
			Quit();
		}

        /// <summary>
        /// Validate the recipients' email server to ensure recipients can accept 
        /// e-mail delivering from you.
        /// </summary>
        /// <param name="server">SmtpServer object</param>
        /// <param name="mail">SmtpMail object</param>
        public void TestRecipients(SmtpServer server, SmtpMail mail)
        {
            // Only plain SMTP is allowed. The connection is made as in SendMail, but the body
            // passed on is null, so the session ends after RCPT TO and rejected addresses land in
            // RecipientsFailed.
            ServerProtocol protocol = ServerProtocol.SMTP;

            if (server != null)
            {
                protocol = server.Protocol;
            }

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                throw new Exception("Exchange Web Service does not support this method!");
            }

            if (protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new Exception("Exchange WebDav does not support this method!");
            }


            if (server == null || server.Server.Length == 0)
            {
                Connect(mail, server);
            }
            else
            {
                Connect(server);
            }

            // ReturnPath, when set, is used as the envelope sender; otherwise From is used.
            if (mail.ReturnPath.Address.Length == 0)
            {
                SendMail(null, mail.From, mail.Recipients);
            }
            else
            {
                SendMail(null, mail.ReturnPath, mail.Recipients);
            }
            this.Quit();
        }

		private void ReceivePipelinedResponses(MailAddress sender, AddressCollection rcollection)
		{
			// MAIL FROM, every RCPT TO and DATA responses come together in pipelining mode
            string response = "";
            string[] lines = null;
            do
            {
                response += ReceiveUtill("\n");
                lines = response.Split("\n".ToCharArray());
            } while (lines.Length < rcollection.Count + 3);

            // total is n + 1, the index of the DATA reply. The loop stops there, so the empty
            // trailing element is never parsed.
            int total = rcollection.Count + 1;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int pos = line.IndexOf(" ");
                string rspcode = "";
                string rspdesc = "";
                // A line with no space is not a reply this parser understands, so it is reported
                // as a 500 error carrying the whole response.
                if (pos == -1)
                {
                    rspcode = "500";
                    rspdesc = response;
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }

                rspcode = line.Substring(0, pos);
                if (rspcode.Length == 0)
                {
                    rspcode = "500";
                    rspdesc = response;

                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }

                rspdesc = line;
                if (i == 0)
                {
                    if (rspcode[0] != '2')
                    {
                        SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                        se.SmtpConversation = this.m_smtpConversation.ToString();
                        se.Server = this.m_server.Copy();
                        // By now m_previousCommand holds the DATA command, so the MAIL FROM
                        // command is rebuilt for the report.
                        se.PreviousCommand = String.Format("MAIL FROM: <{0}>\r\n", sender.Address);
                        throw se;
                    }
                }
                else if (i == total)
                {
                    if (rspcode[0] != '3')
                    {
                        SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                        se.SmtpConversation = this.m_smtpConversation.ToString();
                        se.Server = this.m_server.Copy();
                        se.PreviousCommand = "DATA";
                        throw se;
                    }

                    break;
                }
                else
                {
                    if (rspcode[0] != '2')
                    {
                        MailAddress address = rcollection[i - 1] as MailAddress;
                        MailAddress hfail = address.Copy();

                        SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                        se.SmtpConversation = this.m_smtpConversation.ToString();
                        se.Server = this.m_server.Copy();
                        se.PreviousCommand = m_previousCommand;
                        hfail.RcptToError = se;
                        m_recipientsFailed.Add(hfail);
                        if (OnRcptToError != null)
                        {
                            bool cancel = false;
                            // The handler starts from RcptToErrorContinue and may change it.
                            // Cancel ends everything with SmtpTerminatedException, while sendnext
                            // false throws this recipient's error.
                            bool sendnext = m_rcptToErrorContinue;
                            OnRcptToError(this, rspdesc, address.Address, ref sendnext, ref cancel);
                            if (cancel == true)
                            {
                                throw new SmtpTerminatedException();
                            }

                            if (sendnext == false)
                            {
                                throw se;
                            }
                        }
                        else
                        {
                            if (m_rcptToErrorContinue == false)
                            {
                                throw se;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the mail data over the current connection.
        /// </summary>
        /// <param name="mail">Send data(Mail)</param>
        /// <param name="from">Sender address</param>
        /// <param name="recipients">Recipients list</param>
		internal void SendMail(byte[] mail, MailAddress from, AddressCollection recipients) 
		{
            // Runs the envelope and body on an already open session. The guards throw before
            // anything is sent when the socket, server, sender or recipients are missing, or when
            // the recipient list is empty.
            if (m_socket == null)
            {
                throw new SocketException(10058);
            }

            // check if server available
            if (m_server == null)
            {
                throw new Exception("no available SMTP connection!");
            }

            // check if has sender address
            if (from == null)
            {
                throw new Exception("From address is null!");
            }
            
            // check for recipients
            if (recipients == null)
            {
                throw new Exception("Recipients address is null!");
            }

            if (recipients.Count == 0)
            {
                throw new Exception("No recipients specified!");
            }

            // a recipient test sends no DATA to end a pipelined batch, so read each reply in turn
            if (mail == null)
            {
                m_pipelining = false;
            }

            // Issue a sender address information.
            string rspcode = "";
            string rspdesc = "";

            // The server's MailFrom overrides the sender and is rewrapped in exactly one pair of
            // angle brackets, so "x" and "<x>" both become "<x>". Otherwise the sender's address
            // is wrapped and any Additional text follows after a space.
            string retpath = this.m_server.MailFrom;
            if (retpath == null || retpath.Length == 0)
            {
                // Return-Path: <mailbox> [source route], or the null reverse-path <>
                // in case of warning message from MTA to sender should use null reverse-path.
                if (from.Additional.Length == 0)
                {
                    retpath = String.Format("<{0}>", from.Address);
                }
                else
                {
                    retpath = String.Format("<{0}> {1}", from.Address, from.Additional);
                }
            }
            else
            {
                retpath = retpath.Trim("<>".ToCharArray());
                retpath = String.Format("<{0}>", retpath);
            }
            m_previousCommand = String.Format("MAIL FROM:{0}\r\n", retpath);
            Send(m_previousCommand);

            // Replies are read one by one unless the server advertised PIPELINING and the
            // SmtpServer asked for it. In that case they are all collected after DATA by
            // ReceivePipelinedResponses.
            if (!m_pipelining || !m_server.PIPELINING)
            {
                ReceiveResponse(ref rspcode, ref rspdesc);
                if (rspcode[0] != '2')
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }
            }

            // Issue a recipient address information.
            AddressCollection rcollection = recipients;
			
			// Counts accepted recipients in the one-by-one path. Zero after the loop means every
			// address was refused.
			int success_count=0;
            for (int i=0;i<rcollection.Count;i++)
            {
                MailAddress address = rcollection[i] as MailAddress;
                // ToRcptToString gives the plain command. It is replaced only when the address has
                // no Additional text and delivery notification is requested.
                m_previousCommand = address.ToRcptToString();
                if (address.Additional.Length == 0)
                {
                    // https://tools.ietf.org/html/rfc3461
                    // RCPT TO:<addr> NOTIFY=Success,Failure,Delay ORCPT=rfc822;addr
                    if (this.m_server.DeliveryNotification != DeliveryNotificationOptions.None)
                    {
                        string strNotifyOption = "";
                        // Never overrides the other flags. Otherwise the chosen words are joined:
                        // OnSuccess with Delay gives "SUCCESS,DELAY,", which loses its trailing
                        // comma and becomes "NOTIFY=SUCCESS,DELAY", sent as "RCPT TO:<addr>
                        // NOTIFY=SUCCESS,DELAY ORCPT=rfc822;addr". If none of the three flags is
                        // set, the plain command is kept.
                        if ((this.m_server.DeliveryNotification & DeliveryNotificationOptions.Never) == DeliveryNotificationOptions.Never)
                        {
                            strNotifyOption = "NOTIFY=NEVER";
                        }
                        else
                        {
                            if((this.m_server.DeliveryNotification & DeliveryNotificationOptions.OnSuccess) == DeliveryNotificationOptions.OnSuccess)
                            {
                                strNotifyOption = "SUCCESS,";
                            }

                            if((this.m_server.DeliveryNotification & DeliveryNotificationOptions.OnFailure) == DeliveryNotificationOptions.OnFailure)
                            {
                                strNotifyOption += "FAILURE,";
                            }

                            if((this.m_server.DeliveryNotification & DeliveryNotificationOptions.Delay) == DeliveryNotificationOptions.Delay)
                            {
                                strNotifyOption += "DELAY,";
                            }

                            strNotifyOption = strNotifyOption.TrimEnd(", ".ToCharArray());
                            if(strNotifyOption.Length > 0)
                            {
                                strNotifyOption = "NOTIFY=" + strNotifyOption;   
                            }

                        }

                        if(strNotifyOption.Length > 0)
                        {
                            m_previousCommand = String.Format("RCPT TO:<{0}> {1} ORCPT=rfc822;{2}\r\n",
                                address.Address,
                                strNotifyOption,
                                address.Address);
                        }
                    }
                }
                
                Send(m_previousCommand);

                if (!m_pipelining || !m_server.PIPELINING)
                {
                    ReceiveResponse(ref rspcode, ref rspdesc);
                    // A refused address is copied with its error into RecipientsFailed before
                    // deciding whether to go on.
                    if (rspcode[0] != '2')
                    {
                        // Failed on this address.
                        MailAddress hfail = address.Copy();

                        SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                        se.SmtpConversation = this.m_smtpConversation.ToString();
                        se.Server = this.m_server.Copy();
                        se.PreviousCommand = m_previousCommand;
                        hfail.RcptToError = se;
                        m_recipientsFailed.Add(hfail);

                        // give the application a chance to ignore the invalid recipient
                        if (OnRcptToError != null)
                        {
                            // result is the handler's cancel flag.
                            bool result = false;
                            bool sendnext = m_rcptToErrorContinue;
                            OnRcptToError(this, rspdesc, address.Address, ref sendnext, ref result);
                            if (result == true)
                            {
                                // cancelled
                                throw new SmtpTerminatedException();
                            }

                            if (sendnext == false)
                            {
                                throw se;
                            }
                        }
                        else
                        {
                            if (m_rcptToErrorContinue == false)
                            {
                                throw se;
                            }
                        }
                    }
                    else
                    {
                        success_count++;
                    }
                }
            }

            if (!m_pipelining || !m_server.PIPELINING)
            {
                // When every recipient was refused, the last reply becomes the error. The check is
                // guarded because success_count is updated only when replies are read one by one.
                if (success_count == 0)
                {
                    // all recipients failed
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }
            }

            // A recipient test, which passes a null body, ends here before DATA.
            if (mail == null)
            {
                return;
            }

            // Issue the DATA command.
            m_previousCommand = "DATA\r\n";
            Send(m_previousCommand);

            if (!m_pipelining || !m_server.PIPELINING)
            {
                ReceiveResponse(ref rspcode, ref rspdesc);
                // DATA normally answers with 354, but a 2xx is accepted too.
                if (rspcode[0] != '3' && rspcode[0] != '2')
                {
                    SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }
            }
            else
            {
                // In pipelined mode the replies to MAIL FROM, every RCPT TO and DATA are read here
                // in one pass.
                ReceivePipelinedResponses(from, recipients);
            }

            // Issue the mail content.
            this.m_sendingDataStream = true;
            // While the flag is set, Send appends "\r\n.\r\n" to the last chunk and progress
            // events count bytes against mail.Length. Send does no dot-stuffing, so the body goes
            // out exactly as given.
            this.m_sentBytes = 0;
            this.m_totalBytes = mail.Length;

            // Only a placeholder with the body length goes into the transcript and the log.
            m_previousCommand = String.Format("[Data Stream: {0}]\r\n", mail.Length);
            this.m_smtpConversation.Append(m_previousCommand);
            this.WriteLog(m_previousCommand);

            this.Send(mail);
            this.m_sendingDataStream = false;

            // This is the reply to the end of the data, and a 2xx means the server accepted the
            // message.
            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '3' && rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
		}

        /// <summary>
        /// Send the mail over the current connection.
        /// </summary>
        /// <param name="mail">The mail to send.</param>
		public void SendMail(SmtpMail mail)
		{
            // The server copy's delivery-notification setting is swapped for the mail's during the
            // send and restored afterwards, because the RCPT TO builder reads it from m_server.
            DeliveryNotificationOptions options = DeliveryNotificationOptions.None;
            if (m_server != null)
            {
                options = m_server.DeliveryNotification;
                m_server.DeliveryNotification = mail.DeliveryNotification;
            }

            // ReturnPath, when set, becomes the envelope sender.
            if (mail.ReturnPath.Address.Length == 0)
            {
                SendMail(mail.EncodedContent, mail.From, mail.Recipients);
            }
            else
            {
                SendMail(mail.EncodedContent, mail.ReturnPath, mail.Recipients);
            }

            if (m_server != null)
            {
                m_server.DeliveryNotification = options;
            }
		}

        private void LoginOwa(SmtpServer oldServer)
        {
            try
            {
                string username = m_server.Alias;
                if (username.Length == 0)
                {
                    username = m_server.User;
                }

                int pos = username.IndexOf("\\");
                if (pos != -1)
                {
                    username = username.Substring(pos + 1);
                }

                string server = m_server.Server;
                if (server.IndexOf("/") == -1)
                {
                    server = server + "/exchange/" + username;
                }

                if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
                {
                    if (this.m_server.ConnectType == SmtpConnectType.ConnectNormal)
                    {
                        server = "http://" + server;
                    }
                    else 
                    {
                        server = "https://" + server;
                    }
                }

                string loginurl = server.Substring(0, server.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

                HttpWebRequest request = System.Net.WebRequest.Create(loginurl) as HttpWebRequest;

                // The combined delegate is stored in the process-wide ServicePointManager
                // callback. A multicast delegate with a return value yields the last invocation's
                // result, so the appended check decides.
                RemoteCertificateValidationCallback oldvalidate = System.Net.ServicePointManager.ServerCertificateValidationCallback;
                if (s_owaCertificateValidation == null)
                {
                    s_owaCertificateValidation = new RemoteCertificateValidationCallback(OwaCertificateValidation);
                }
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)System.Delegate.Combine(oldvalidate, s_owaCertificateValidation);
                

                request.Method = "POST";
                request.CookieContainer = new CookieContainer();
                request.ContentType = "application/x-www-form-urlencoded";


                // Credentials come from the server object the caller passed, not from m_server.
                string user = oldServer.User;
                string password = oldServer.Password;
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(String.Format("destination={0}&username={1}&password={2}",
                    Uri.EscapeDataString(server),
                    Uri.EscapeDataString(user),
                    Uri.EscapeDataString(password)));
                request.ContentLength = byteArray.Length;

                // Waits for the request stream in 100 ms steps without raising OnIdle. The
                // response wait below does raise it and can be cancelled.
                IAsyncResult e = request.BeginGetRequestStream(null, null);
                while (e.AsyncWaitHandle.WaitOne(100, false) == false)
                {

                }

                Stream requestStream = request.EndGetRequestStream(e); 

                requestStream.Write(byteArray, 0, byteArray.Length);
                requestStream.Close();

				e = request.BeginGetResponse(null, null);					
				while(!e.AsyncWaitHandle.WaitOne(100, false))
				{
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
				}

                HttpWebResponse resp = (HttpWebResponse)request.EndGetResponse(e);

                // A successful form login is recognised by at least two cookies; fewer means the
                // login was refused.
                if (resp.Cookies.Count < 2)
                {
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }

                this.m_owaCookies = resp.Cookies;

            }
            catch (Exception ep)
            {
                // The failure is written to the transcript and the log before being rethrown.
                this.m_smtpConversation.Append(ep.ToString());
                this.WriteLog(ep.ToString());				
                throw ep;
            }

        }

        /// <summary>
        /// Delivers raw mail through WebDAV. The message is PUT as a new .eml item in the drafts
        /// folder, an optional PROPPATCH sets Bcc, and a MOVE to the submission URI sends it. If
        /// the first attempt fails with HTTP status 440, the form login runs once and the whole
        /// sequence is retried with its cookies.
        /// </summary>
        internal void SendMailWebDav(SmtpServer cServer, byte[] rawMail)
        {
            m_server = cServer.Copy();
            string exchangealias = m_server.Alias;
            if (exchangealias.Length == 0)
            {
                exchangealias = m_server.User;
            }
            int pos = exchangealias.IndexOf("\\");
            if (pos != -1)
            {
                exchangealias = exchangealias.Substring(pos + 1);
            }

            string org = "";
            // Seed for BuildMessageId. Together with the counter it gives each item a distinct
            // file name.
            long seedkey = DateTime.Now.Ticks;

            string uidTemp;
            string url, newurl;

            uidTemp = MimeCodec.BuildMessageId(org, MailStyle.Default,
                                     seedkey,
                                     m_messageIdSeed++);

            if (m_messageIdSeed > 90)
            {
                m_messageIdSeed = 0;
            }

            // remove the first '<' and the domain part with the last '>'
            uidTemp = uidTemp.Substring(1);
            pos = uidTemp.LastIndexOf('@');
            if (pos != -1)
            {
                uidTemp = uidTemp.Substring(0, pos - 1);
            }
            else
            {
                uidTemp = uidTemp.Substring(0, uidTemp.Length - 1);
            }


            // The trimmed message id becomes the item's file name.
            uidTemp += ".eml";


            url = this.m_server.Server;

            // An empty Drafts setting falls back to "drafts".
            string drafts = cServer.Drafts;
            if (drafts.Length == 0)
            {
                drafts = "drafts";
            }

            // A Server value containing "/" is taken as the complete item URL. A bare host is
            // expanded: "host" with alias "ann" becomes "host/exchange/ann/drafts/<id>.eml" before
            // the scheme is added.
            if (url.IndexOf("/") == -1)
            {
                url = url + "/exchange/" + exchangealias + "/" + drafts + "/" + uidTemp;
            }

            if (String.Compare(url, 0, "http", 0, "http".Length) != 0)
            {
                if (this.m_server.ConnectType == SmtpConnectType.ConnectNormal)
                {
                    url = "http://" + url;
                }
                else
                {
                    url = "https://" + url;
                }
            }
            
            newurl = url;
            
            pos = url.IndexOf("/" + exchangealias + "/");
            if (pos != -1)
            {
                newurl = url.Substring(0, pos + exchangealias.Length + 2);
                newurl += "##DavMailSubmissionURI##/";
            }

            // Resets the transcript, the previous command and the failed list, as ConnectSocket
            // does for SMTP sessions.
            this.m_smtpConversation.Remove(0, this.m_smtpConversation.Length);
            m_previousCommand = "";
            this.m_recipientsFailed.Clear();

            CultureInfo objCI = new CultureInfo("en-US");
            string time1 = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", objCI);
            // "zzz" renders the offset as "+hh:mm". Removing the character three places from the
            // end drops the colon, giving "+hhmm".
            time1 = time1.Remove(time1.Length - 3, 1);

            this.m_smtpConversation.Append(String.Format("\r\n\r\n{0}\r\n", time1));
            this.m_smtpConversation.Append("Resolving server ...\r\n");
            this.m_smtpConversation.Append(this.m_server.ToConversationString());
            this.m_smtpConversation.Append("\r\n");
            this.WriteLog(this.m_smtpConversation.ToString());

            this.m_smtpConversation.Append("Prepare PUT DATA\r\n");
            this.WriteLog("Prepare PUT DATA\r\n");
            this.m_smtpConversation.Append(url);
            this.m_smtpConversation.Append("\r\n");
            this.WriteLog(url);
            this.WriteLog("\r\n");

            // The first attempt uses only NetworkCredential; cookies exist only after a 440
            // triggers the form login.
            m_owaCookies = null;

            try
            {

                PutWebDavMessage(url, m_server.User, m_server.Password, rawMail, newurl);
            }
            catch (WebException ex)
            {
                HttpWebResponse errResp = (HttpWebResponse)ex.Response;

                if (errResp == null)
                {
                    throw ex;
                }

                // Only status 440 leads to the form login. Other HTTP errors, and errors without a
                // response, propagate.
                if (errResp.StatusCode != (HttpStatusCode)440)
                {
                    throw ex;
                }

                // login to owa
                LoginOwa(cServer);

                PutWebDavMessage(url, m_server.User, m_server.Password, rawMail, newurl);

            }

            // OnQuit fires here as in SMTP sessions, but its cancel flag has no effect on this
            // path.
            if (OnQuit != null)
            {
                bool cancel = false;
                OnQuit(this, ref cancel);
            }
        }

        /// <summary>
        /// Runs the WebDAV request sequence for one item. Each step starts an asynchronous call,
        /// then polls in 100 ms steps raising OnIdle. A cancel closes the open stream or response
        /// and throws SmtpTerminatedException. An error that a callback captured in m_ep is
        /// rethrown once the wait ends. Every failure is written to the transcript and the log
        /// before being rethrown.
        /// </summary>
        private string PutWebDavMessage(string url, string username, string password, byte[] data, string destination)
        {

            try
            {
                HttpWebRequest request = System.Net.WebRequest.Create(url) as HttpWebRequest;

                if (m_owaCookies != null)
                {
                    request.CookieContainer = new CookieContainer();

                    foreach (Cookie c in m_owaCookies)
                    {
                        request.CookieContainer.Add(c);
                    }
                }

                // Same process-wide callback chaining as in LoginOwa, with
                // DavCertificateValidation appended.
                RemoteCertificateValidationCallback oldvalidate = System.Net.ServicePointManager.ServerCertificateValidationCallback;
                if (s_davCertificateValidation == null)
                {
                    s_davCertificateValidation = new RemoteCertificateValidationCallback(DavCertificateValidation);
                }
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)System.Delegate.Combine(oldvalidate, s_davCertificateValidation);
                

                string user = username;
                string password2 = password;
                string domain = "";

                // Only a backslash separates domain and user here, so "CORP\ann" gives domain
                // "CORP" and user "ann". The same credentials are reused for the PROPPATCH and
                // MOVE requests.
                int pos = user.IndexOf("\\");
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    user = user.Substring(pos + 1);
                }
                if (domain.Length == 0)
                {
                    request.Credentials = new NetworkCredential(user, password2);
                }
                else
                {
                    request.Credentials = new NetworkCredential(user, password2, domain);
                }
                request.Method = "PUT";
                request.ContentType = "message/rfc822";
                request.ContentLength = data.Length;

                // m_bfireevent makes the request callbacks raise OnConnected, OnAuthorized and
                // OnSendingDataStream for this upload.
                HttpAsyncObj requestState = new HttpAsyncObj(this, request, data);
                requestState.m_bfireevent = true;

                this.m_smtpConversation.Append("Ready to PUT data\r\n");
                this.WriteLog("Ready to PUT data\r\n");

                // HttpPostRequestCallback opens the request stream and writes the first chunk.
                // HttpPostDataCallback writes the rest and signals completion or failure.
                request.BeginGetRequestStream(new System.AsyncCallback(HttpPostRequestCallback), requestState);

                while (!requestState.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            try
                            {
                                if (requestState.rqstStream != null)
                                {
                                    requestState.rqstStream.Close();
                                    requestState.rqstStream = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                if (requestState.m_ep != null)
                {
                    throw requestState.m_ep;
                }

                this.m_smtpConversation.Append("End to PUT data\r\n");
                this.WriteLog("End to PUT data\r\n");

                // HttpReceiveResponseCallback and HttpReceiveDataCallback read the whole response
                // body before signalling.
                HttpAsyncObj responseState = new HttpAsyncObj(this, request, null);
                responseState.m_bfireevent = true;

                request.BeginGetResponse(new System.AsyncCallback(HttpReceiveResponseCallback), responseState);

                while (!responseState.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            try
                            {
                                if (responseState.m_response != null)
                                {
                                    responseState.m_response.Close();
                                    responseState.m_response = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                // The response is closed once its body has been read.
                if (responseState.m_response != null)
                {
                    responseState.m_response.Close();
                    responseState.m_response = null;
                }

                if (responseState.m_ep != null)
                {
                    throw responseState.m_ep;
                }
                
                this.m_smtpConversation.Append(responseState.ResponseText);
                this.WriteLog(responseState.ResponseText);

                int start = 0, end = 0;
                string bcc = "";
                HttpWebRequest proppatchRequest = null;

                // The item keeps the Bcc header in its body, and a PROPPATCH also sets it as an
                // item property. The value is XML-escaped with SecurityElement.Escape, and only
                // the first Bcc header is used.
                if (MimeCodec.FindHeaderField((MessageBuffer)data, "Bcc",
                    ref bcc, 
                    ref start, 
                    ref end))
                {
                    // <header:bcc> is used instead of <mime:bcc> for MS Exchange 2003
                    string xmldata = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<d:propertyupdate xmlns:d=\"DAV:\" xmlns:header=\"urn:schemas:mailheader:\" >" +
                        "<d:set><d:prop>" +
                        "<header:bcc>" + SecurityElement.Escape(bcc) + "</header:bcc>" +
                        "</d:prop></d:set>" +
                        "</d:propertyupdate>";

                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xmldata);

                    this.m_smtpConversation.Append("Add Bcc\r\n");
                    this.WriteLog("Add Bcc\r\n");

                    // The PROPPATCH targets the same item URL with the same cookies and
                    // credentials as the PUT.
                    proppatchRequest = System.Net.WebRequest.Create(url) as HttpWebRequest;

                    if (m_owaCookies != null)
                    {
                        proppatchRequest.CookieContainer = new CookieContainer();

                        foreach (Cookie c in m_owaCookies)
                        {
                            proppatchRequest.CookieContainer.Add(c);
                        }
                    }
                    if (domain.Length == 0)
                    {
                        proppatchRequest.Credentials = new NetworkCredential(user, password2);
                    }
                    else
                    {
                        proppatchRequest.Credentials = new NetworkCredential(user, password2, domain);
                    }


                    proppatchRequest.Method = "PROPPATCH";
                    proppatchRequest.ContentLength = byteArray.Length;
                    proppatchRequest.ContentType = "text/xml";

                    requestState = new HttpAsyncObj(this, proppatchRequest, byteArray);

                    proppatchRequest.BeginGetRequestStream(new System.AsyncCallback(HttpPostRequestCallback), requestState);

                    while (!requestState.AsyncWaitHandle.WaitOne(100, false))
                    {
                        if (OnIdle != null)
                        {
                            bool bCancel = false;
                            OnIdle(this, ref bCancel);
                            if (bCancel == true)
                            {
                                try
                                {
                                    if (requestState.rqstStream != null)
                                    {
                                        requestState.rqstStream.Close();
                                        requestState.rqstStream = null;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                throw new SmtpTerminatedException();
                            }
                        }
                    }

                    if (requestState.m_ep != null)
                    {
                        throw requestState.m_ep;
                    }

                    responseState = new HttpAsyncObj(this, proppatchRequest, null);

                    proppatchRequest.BeginGetResponse(new System.AsyncCallback(HttpReceiveResponseCallback), responseState);

                    while (!responseState.AsyncWaitHandle.WaitOne(100, false))
                    {
                        if (OnIdle != null)
                        {
                            bool bCancel = false;
                            OnIdle(this, ref bCancel);
                            if (bCancel == true)
                            {
                                try
                                {
                                    if (responseState.m_response != null)
                                    {
                                        responseState.m_response.Close();
                                        responseState.m_response = null;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                throw new SmtpTerminatedException();
                            }
                        }
                    }

                    if (responseState.m_response != null)
                    {
                        responseState.m_response.Close();
                        responseState.m_response = null;
                    }

                    if (responseState.m_ep != null)
                    {
                        throw responseState.m_ep;
                    }

                    this.m_smtpConversation.Append("End to Add Bcc\r\n");
                    this.WriteLog("End to Add Bcc\r\n");
                }

                // WebDAV MOVE to the submission URI sends the message
                HttpWebRequest moveRequest = System.Net.WebRequest.Create(url) as HttpWebRequest;

                if (m_owaCookies != null)
                {
                    moveRequest.CookieContainer = new CookieContainer();

                    foreach (Cookie c in m_owaCookies)
                    {
                        moveRequest.CookieContainer.Add(c);
                    }
                }

                if (domain.Length == 0)
                {
                    moveRequest.Credentials = new NetworkCredential(user, password2);
                }
                else
                {
                    moveRequest.Credentials = new NetworkCredential(user, password2, domain);
                }


                // MOVE has no body, so only the response stage runs; the Destination header names
                // the submission URI that sends the item.
                moveRequest.Method = "MOVE";
                moveRequest.Headers.Add("Destination", destination);

                responseState = new HttpAsyncObj(this, moveRequest, null);
                
                this.m_smtpConversation.Append("Ready to MOVE\r\n");
                this.WriteLog("Ready to MOVE\r\n");

                moveRequest.BeginGetResponse(new System.AsyncCallback(HttpReceiveResponseCallback), responseState);

                while (!responseState.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            try
                            {
                                if (responseState.m_response != null)
                                {
                                    responseState.m_response.Close();
                                    responseState.m_response = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                if (responseState.m_response != null)
                {
                    responseState.m_response.Close();
                    responseState.m_response = null;
                }

                if (responseState.m_ep != null)
                {
                    throw responseState.m_ep;
                }

                this.m_smtpConversation.Append("End to Move\r\n");
                this.WriteLog("End to Move\r\n");


                // Returns the text of the MOVE response.
                return responseState.ResponseText;

            }
            catch (Exception ep)
            {
                this.m_smtpConversation.Append(ep.ToString());
                this.WriteLog(ep.ToString());
                throw ep;
            }
        }

        /// <summary>
        /// Posts a SOAP body to the service URL with the caller's credentials and returns the
        /// response text. It uses the same asynchronous upload, OnIdle polling and cancel handling
        /// as PutWebDavMessage, with EwsCertificateValidation appended to the global callback.
        /// </summary>
        private string PostEwsRequest(string url, string username, string password, byte[] soap)
        {
            try
            {
                HttpWebRequest request = System.Net.WebRequest.Create(url) as HttpWebRequest;

                RemoteCertificateValidationCallback oldvalidate = System.Net.ServicePointManager.ServerCertificateValidationCallback;
                if (s_ewsCertificateValidation == null)
                {
                    s_ewsCertificateValidation = new RemoteCertificateValidationCallback(EwsCertificateValidation);
                }
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)System.Delegate.Combine(oldvalidate, s_ewsCertificateValidation);


                string user = username;
                string password2 = password;
                string domain = "";

                int pos = user.IndexOf("\\");
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    user = user.Substring(pos + 1);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new NetworkCredential(user, password2);
                }
                else
                {
                    request.Credentials = new NetworkCredential(user, password2, domain);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new NetworkCredential(user, password2);
                }
                else
                {
                    request.Credentials = new NetworkCredential(user, password2, domain);
                }
                request.Method = "POST";
                request.ContentType = "text/xml";
                request.ContentLength = soap.Length;

                HttpAsyncObj requestState = new HttpAsyncObj(this, request, soap);
                requestState.m_bfireevent = true;

                this.m_smtpConversation.Append("Ready to post data\r\n");
                this.WriteLog("Ready to post data\r\n");

                request.BeginGetRequestStream(new System.AsyncCallback(HttpPostRequestCallback), requestState);

                while (!requestState.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            try
                            {
                                if (requestState.rqstStream != null)
                                {
                                    requestState.rqstStream.Close();
                                    requestState.rqstStream = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                if (requestState.m_ep != null)
                {
                    throw requestState.m_ep;
                }

                this.m_smtpConversation.Append("End to post data\r\n");
                this.WriteLog("End to post data\r\n");

                HttpAsyncObj responseState = new HttpAsyncObj(this, request, null);

                this.m_smtpConversation.Append("Ready to get data\r\n");
                this.WriteLog("Ready to get data\r\n");

                request.BeginGetResponse(new System.AsyncCallback(HttpReceiveResponseCallback), responseState);
                
                while (!responseState.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            try
                            {
                                if (responseState.m_response != null)
                                {
                                    responseState.m_response.Close();
                                    responseState.m_response = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                if (responseState.m_response != null)
                {
                    responseState.m_response.Close();
                    responseState.m_response = null;
                }

                if (responseState.m_ep != null)
                {
                    throw responseState.m_ep;
                }
                
                this.m_smtpConversation.Append("End to get data\r\n");
                this.WriteLog("End to get data\r\n");
                // The response text is logged, then returned for SendMailEws to parse.
                this.m_smtpConversation.Append(responseState.ResponseText);
                this.WriteLog(responseState.ResponseText);

                return responseState.ResponseText;
                
            }
            catch (Exception ep)
            {
                this.m_smtpConversation.Append(ep.ToString());
                this.WriteLog(ep.ToString());
                throw ep;
            }
        }

        /// <summary>
        /// First response callback. It ends the request, allocates a 1024-byte read buffer if none
        /// exists, and starts reading the body into it. Any failure is stored in m_ep and the wait
        /// handle is signalled, so the waiting loop stops.
        /// </summary>
        private static void HttpReceiveResponseCallback(IAsyncResult iar)
        {
            HttpAsyncObj async_obj = (HttpAsyncObj)iar.AsyncState;
            try
            {
                async_obj.m_response = (HttpWebResponse)async_obj.m_request.EndGetResponse(iar);

                if (async_obj.BufferRead == null)
                {
                    async_obj.BufferRead = new byte[1024];
                }

                async_obj.rspStream = async_obj.m_response.GetResponseStream();

                async_obj.rspStream.BeginRead(async_obj.BufferRead, 0, 1024, new System.AsyncCallback(HttpReceiveDataCallback), async_obj);

            }
            catch (Exception ep)
            {
                async_obj.m_ep = ep;
                async_obj.m_waitHandle.Set();
            }
        }

        /// <summary>
        /// Read loop for the response body. Each completed read appends its bytes decoded as UTF-8
        /// and starts the next read; a read of zero bytes closes the stream and signals completion.
        /// Failures are stored in m_ep before signalling. When rspStream is already null, it
        /// returns without signalling.
        /// </summary>
        private static void HttpReceiveDataCallback(IAsyncResult iar)
        {
            HttpAsyncObj async_obj = (HttpAsyncObj)iar.AsyncState;

            try
            {

                if (async_obj.response_s == null)
                {
                    async_obj.response_s = new StringBuilder();
                }
                Stream responseStream = async_obj.rspStream;
                if (responseStream == null)
                {
                    return;
                }

                int bytesRead = responseStream.EndRead(iar);

                if (bytesRead > 0)
                {
                    async_obj.response_s.Append(Encoding.UTF8.GetString(async_obj.BufferRead, 0, bytesRead));
                    responseStream.BeginRead(async_obj.BufferRead, 0, 1024, new System.AsyncCallback(HttpReceiveDataCallback), async_obj);
                    return;
                }
                else
                {
                    responseStream.Close();
                    async_obj.rspStream = null;
                }

            }
            catch (Exception ep)
            {
                async_obj.m_ep = ep;
            }
            async_obj.m_waitHandle.Set();

        }

        /// <summary>
        /// Write loop for the request body. After each write completes, it reports progress with
        /// startIndex (the bytes handed out so far), then writes the next chunk of at most 8191
        /// bytes. When nothing is left it closes the stream and signals. A 20000-byte body goes out
        /// as 8191, 8191 and 3618 bytes, with progress 8191, 16382 and 20000.
        /// </summary>
        private static void HttpPostDataCallback(IAsyncResult iar)
        {
            HttpAsyncObj async_obj = (HttpAsyncObj)iar.AsyncState;
            try
            {
                Stream stream = async_obj.rqstStream;
                if (stream == null)
                {
                    return;
                }

                stream.EndWrite(iar);
                byte[] bytes = async_obj.m_data;
                if (async_obj.m_smtp.OnSendingDataStream != null && async_obj.m_bfireevent)
                {
                    bool cancel = false;
                    async_obj.m_smtp.OnSendingDataStream(async_obj.m_smtp, async_obj.startIndex, bytes.Length, ref cancel);
                    if (cancel == true)
                    {
                        stream.Close();
                        throw new SmtpTerminatedException();
                    }
                }

                // startIndex already counts the chunk just written, so ncopy is what remains.
                int ncopy = bytes.Length - async_obj.startIndex;
                const int LINE_BUFFER_SIZE = 8191;
                int nCount = 0;
                if (ncopy > LINE_BUFFER_SIZE)
                {
                    nCount = LINE_BUFFER_SIZE;
                }
                else
                {
                    nCount = ncopy;
                }

                if (nCount > 0)
                {
                    // startIndex is advanced before BeginWrite, so the write offset is startIndex
                    // - nCount.
                    async_obj.startIndex += nCount;
                    stream.BeginWrite(async_obj.m_data, async_obj.startIndex - nCount, nCount, new System.AsyncCallback(HttpPostDataCallback), async_obj);
                    return;
                }
                else
                {
                    stream.Close();
                    async_obj.rqstStream = null;
                }
            }
            catch (Exception ep)
            {
                async_obj.m_ep = ep;
            }

            async_obj.m_waitHandle.Set();

        }

        /// <summary>
        /// Request-stream callback. When m_bfireevent is set, it raises OnConnected and then
        /// OnAuthorized on the callback thread. It then obtains the stream and writes the first
        /// chunk of at most 8191 bytes, and HttpPostDataCallback continues from there. A cancel or
        /// failure is stored in m_ep and signalled.
        /// </summary>
        private static void HttpPostRequestCallback(IAsyncResult iar)
        {
            HttpAsyncObj async_obj = (HttpAsyncObj)iar.AsyncState;

            try
            {
                if (async_obj.m_smtp.OnConnected != null && async_obj.m_bfireevent)
                {
                    bool cancel = false;
                    async_obj.m_smtp.OnConnected(async_obj.m_smtp, ref cancel);
                    if (cancel == true)
                    {
                        throw new SmtpTerminatedException();
                    }
                }

                if (async_obj.m_smtp.OnAuthorized != null && async_obj.m_bfireevent)
                {
                    bool cancel = false;
                    async_obj.m_smtp.OnAuthorized(async_obj.m_smtp, ref cancel);
                    if (cancel == true)
                    {
                        throw new SmtpTerminatedException();
                    }
                }

                Stream stream = async_obj.m_request.EndGetRequestStream(iar);
                async_obj.rqstStream = stream;
                async_obj.startIndex = 0;

                byte[] bytes = async_obj.m_data;
                int ncopy = bytes.Length - async_obj.startIndex;
                const int LINE_BUFFER_SIZE = 8191;
                int nCount = 0;
                if (ncopy > LINE_BUFFER_SIZE)
                {
                    nCount = LINE_BUFFER_SIZE;
                }
                else
                {
                    nCount = ncopy;
                }

                // startIndex counts bytes handed to BeginWrite, so the first chunk covers bytes 0
                // to nCount.
                async_obj.startIndex += nCount;
                stream.BeginWrite(async_obj.m_data, 0, nCount, new System.AsyncCallback(HttpPostDataCallback), async_obj);

            }
            catch (Exception ep)
            {
                async_obj.m_ep = ep;
                async_obj.m_waitHandle.Set();
            }
        }

        /// <summary>
        /// Sends the raw mail through Exchange Web Service.
        /// </summary>
        /// <param name="cServer">The Exchange server.</param>
        /// <param name="rawMail">The encoded mail.</param>
        internal void SendMailEws(SmtpServer cServer, byte[] rawMail)
        {
            // Sends raw mail through a SOAP CreateItem request with SendAndSaveCopy, which asks
            // the server to send it and keep a copy in sentitems. The URL is the Server value when
            // it contains "/"; otherwise it is the host plus "/ews/exchange.asmx", with http for
            // ConnectNormal and https otherwise.
            m_server = cServer.Copy();

            string url = this.m_server.Server;

            if (url.IndexOf("/") == -1)
            {
                url = url + "/ews/exchange.asmx";
            }

            if (String.Compare(url, 0, "http", 0, "http".Length) != 0)
            {
                if (this.m_server.ConnectType == SmtpConnectType.ConnectNormal)
                {
                    url = "http://" + url;
                }
                else
                {
                    url = "https://" + url;
                }
            }


            // Each call starts a fresh transcript and failed list, as an SMTP connection does.
            this.m_smtpConversation.Remove(0, this.m_smtpConversation.Length);
            m_previousCommand = "";
            this.m_recipientsFailed.Clear();

            CultureInfo objCI = new CultureInfo("en-US");
            string time1 = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", objCI);
            time1 = time1.Remove(time1.Length - 3, 1);

            this.m_smtpConversation.Append(String.Format("\r\n\r\n{0}\r\n", time1));
            this.m_smtpConversation.Append("Resolving server ...\r\n");
            this.m_smtpConversation.Append(this.m_server.ToConversationString());
            this.m_smtpConversation.Append("\r\n");
            this.WriteLog(this.m_smtpConversation.ToString());

            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">\r\n" +
                            "<soap:Body>\r\n" +
                            "<CreateItem MessageDisposition=\"SendAndSaveCopy\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >\r\n" +
                            "<SavedItemFolderId>\r\n" +
                            "<t:DistinguishedFolderId Id=\"sentitems\" />\r\n" +
                            "</SavedItemFolderId>\r\n" +
                            "<Items>\r\n" +
                            "<t:Message>\r\n" +
                            "<t:MimeContent CharacterSet=\"utf-8\" >\r\n";

            // The MIME bytes are embedded as base64 inside MimeContent.
            soap += Convert.ToBase64String(rawMail);

            soap += "</t:MimeContent>\r\n" +
                            "</t:Message>\r\n" +
                            "</Items>\r\n" +
                            "</CreateItem>\r\n" +
                            "</soap:Body>\r\n" +
                            "</soap:Envelope>\r\n";

            // printSoap is the same envelope with the MIME content replaced by its byte length, so
            // the transcript and the log do not hold the message.
            string printSoap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">\r\n" +
                            "<soap:Body>\r\n" +
                            "<CreateItem MessageDisposition=\"SendAndSaveCopy\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >\r\n" +
                            "<SavedItemFolderId>\r\n" +
                            "<t:DistinguishedFolderId Id=\"sentitems\" />\r\n" +
                            "</SavedItemFolderId>\r\n" +
                            "<Items>\r\n" +
                            "<t:Message>\r\n";

            printSoap += String.Format("[data steam] {0}\r\n", rawMail.Length);

            printSoap += "</t:Message>\r\n" +
                            "</Items>\r\n" +
                            "</CreateItem>\r\n" +
                            "</soap:Body>\r\n" +
                            "</soap:Envelope>\r\n";



            byte[] data = System.Text.Encoding.UTF8.GetBytes(soap);

            this.m_smtpConversation.Append("Prepare PostData\r\n");
            this.m_smtpConversation.Append(printSoap);
            this.WriteLog("Prepare PostData\r\n");
            this.WriteLog(printSoap);



            // The response is parsed only after OnQuit fires, and OnQuit's cancel flag is ignored.
            string resp = PostEwsRequest(url, m_server.User, m_server.Password, data);

            if (OnQuit != null)
            {
                bool cancel = false;
                OnQuit(this, ref cancel);
            }

            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            // With XmlResolver null, LoadXml resolves no external entities or DTDs.
            xml.XmlResolver = null;
            xml.LoadXml(resp);

            // Create the XmlNamespaceManager.
            System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(xml.NameTable);

            // Add the namespace used in the XmlDocument to the XmlNamespaceManager.
            nsmgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsmgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlNode root = xml.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", nsmgr);
            // A missing ResponseCode counts as success. Otherwise only codes starting with
            // "NoError", compared ignoring case, return normally.
            string rspCode = "NoError";
            if (node != null)
            {
                rspCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(rspCode, 0, "NoError", 0, "NoError".Length, true) == 0)
            {
                return;
            }

            node = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", nsmgr);
            string MessageText = "Server Error";

            if (node != null)
            {
                MessageText = node.InnerText;
            }

            // Any other code throws SmtpServerException with that code and the MessageText
            // element, or "Server Error" when there is none.
            throw new SmtpServerException(rspCode, MessageText);
        }

        /// <summary>
        /// Sends EHLO or HELO and records whether the reply announces PIPELINING. When auth is true
        /// and both user and password are set, it then picks and runs an AUTH mechanism and raises
        /// OnAuthorized. Connect calls it with auth false before STARTTLS and with auth true after
        /// the handshake.
        /// </summary>
        private void SendHelloAndAuthenticate(SmtpServer server, bool auth)
        {
            m_pipelining = false;
            // Determine discard the HELO or EHLO command.
            if ((server.EHLO) || (server.User.Length > 0 && server.Password.Length > 0)
                    || (server.DeliveryNotification != DeliveryNotificationOptions.None)
                    || server.PIPELINING)
            {
                // EHLO is needed whenever credentials, delivery notification or pipelining are
                // wanted, since only the extended greeting lists those capabilities; otherwise
                // HELO is sent. m_previousCommand is not updated here, so a rejection reports the
                // command sent before.
                Send(String.Format("EHLO {0}\r\n", server.HeloDomain));
            }
            else
            {
                Send(String.Format("HELO {0}\r\n", server.HeloDomain));
            }


            string rspcode = "";
            string rspdesc = "";

            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }

            // The whole multi-line reply is searched, so "250-PIPELINING" anywhere turns it on.
            // Each greeting sets the flag afresh.
            if (rspdesc.IndexOf("PIPELINING") != -1)
            {
                m_pipelining = true;
            }
            else
            {
                m_pipelining = false;
            }

            // auth false is the pre-STARTTLS greeting, and missing credentials skip authentication
            // entirely.
            if (!auth || server.User.Length == 0 || server.Password.Length == 0)
            {
                return;
            }

            // 250-AUTH=LOGIN
            // 250-AUTH LOGIN CRAM-MD5 PLAIN NTLM

            string upresponse = rspdesc.ToUpper();

            // The capability line is found as "AUTH " or "AUTH=" and cut at its line break, so
            // "250-AUTH LOGIN PLAIN\r\n250 OK" becomes "AUTH LOGIN PLAIN\r".
            int pos_auth = upresponse.IndexOf("AUTH ");
            if (pos_auth == -1)
            {
                pos_auth = upresponse.IndexOf("AUTH=");
            }

            SmtpAuthType authtype = server.AuthType;

            // No AUTH line is fatal only for AuthAuto; an explicitly chosen mechanism is attempted
            // anyway.
            if (pos_auth == -1)
            {
                if (authtype == SmtpAuthType.AuthAuto)
                {
                    SmtpServerException se = new SmtpServerException("500", "No supported authentication marshal found!");
                    se.SmtpConversation = this.m_smtpConversation.ToString();
                    se.Server = this.m_server.Copy();
                    se.PreviousCommand = m_previousCommand;
                    throw se;
                }
            }
            else
            {
                upresponse = upresponse.Substring(pos_auth);
                pos_auth = upresponse.IndexOf('\n');
                if (pos_auth != -1)
                {
                    upresponse = upresponse.Substring(0, pos_auth);
                }
            }

            // Automatic choice takes the first match in the fixed order LOGIN, CRAM-MD5, NTLM,
            // PLAIN, MSN, whatever order the server lists them in. "AUTH PLAIN CRAM-MD5" picks
            // CRAM-MD5.
            if (authtype == SmtpAuthType.AuthAuto)
            {
                if (upresponse.IndexOf("LOGIN") != -1)
                {
                    authtype = SmtpAuthType.AuthLogin;
                }
                else if (upresponse.IndexOf("CRAM-MD5") != -1)
                {
                    authtype = SmtpAuthType.AuthCRAM5;
                }
                else if (upresponse.IndexOf("NTLM") != -1)
                {
                    authtype = SmtpAuthType.AuthNTLM;
                }
                else if (upresponse.IndexOf("PLAIN") != -1)
                {
                    authtype = SmtpAuthType.AuthPlain;
                }
                else if (upresponse.IndexOf("MSN") != -1)
                {
                    authtype = SmtpAuthType.AuthMSN;
                }
                else
                {
                    throw new SmtpServerException("500", "No supported authentication marshal found!");
                }
            }

            string user = server.User;
            string password = server.Password;
            // *****************************************************************************
            // Try to authenticate by issueing the AUTHENTICATE LOGIN command.
            //      S: 250-AUTH=LOGIN
            //      C: AUTH LOGIN
            //      S: 334 VXNlcm5hbWU6
            //      C: username-response
            //      S: 334 UGFzc3dvcmQ6
            //      C: password-response
            //      S: 235 LOGIN Authentication successful
            // *****************************************************************************
            switch (authtype)
            {
                // Each mechanism throws SmtpServerException on a refusal, so OnAuthorized below is
                // not reached after one. An AuthType outside these cases sends no AUTH command at
                // all.
                case SmtpAuthType.AuthLogin:
                    AuthLogin(user, password);
                    break;
                case SmtpAuthType.AuthCRAM5:
                    AuthCramMd5(user, password, null);
                    break;
                case SmtpAuthType.AuthPlain:
                    AuthPlain(user, password, null, null);
                    break;
                case SmtpAuthType.AuthNTLM:
                    AuthSspi(user, password, "NTLM", null, null, null);
                    break;
                case SmtpAuthType.AuthMSN:
                    AuthSspi(user, password, "MSN", null, null, null);
                    break;
            }

            // Cancelling here throws SmtpTerminatedException while the session is authenticated
            // and still open.
            if (OnAuthorized != null)
            {
                bool cancel = false;
                OnAuthorized(this, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }

        }

        /// <summary>
        /// Looks up the servers for the address's domain and connects to the first that accepts.
        /// When server is given, its HELO domain, MAIL FROM, delivery notification and proxy
        /// settings are copied onto each candidate. SmtpTerminatedException stops at once; other
        /// failures move on, and only the last is rethrown. An empty lookup result returns without
        /// connecting.
        /// </summary>
        internal void ConnectByRecipient(MailAddress address, SmtpServer server)
        {
            MailAddress haddress = address;
            SmtpServer[] servers = null;
            if (this.m_dnsServerIP == null)
            {
                this.m_dnsServerIP = "";
            }
            if (this.m_dnsServerIP.Length > 0)
            {
                servers = DnsQueryEx.QueryServers(haddress.Address, this.m_dnsServerIP);
            }
            else
            {
                servers = DnsQueryEx.QueryServers(haddress.Address);
            }

            int total = servers.Length;
            for (int i = 0; i < total; i++)
            {
                try
                {
                    SmtpServer s = servers[i];
                    if (server != null)
                    {
                        s.HeloDomain = server.HeloDomain;
                        s.MailFrom = server.MailFrom;
                        s.DeliveryNotification = server.DeliveryNotification;
                        s.ProxyProtocol = server.ProxyProtocol;
                        s.SocksProxyPassword = server.SocksProxyPassword;
                        s.SocksProxyUser = server.SocksProxyUser;
                        s.SocksProxyPort = server.SocksProxyPort;
                        s.SocksProxyServer = server.SocksProxyServer;
                    }
                    Connect(s);
                }
                catch (SmtpTerminatedException ep1)
                {
                    throw ep1;
                }
                catch (Exception ep2)
                {
                    if (i == total - 1)
                    {
                        throw ep2;
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Same lookup-and-try loop, driven by the mail's first recipient, so all recipients are
        /// delivered through that domain's server. The mail's delivery-notification setting is
        /// applied to every candidate, even when server is null.
        /// </summary>
        private void Connect(SmtpMail mail, SmtpServer server)
        {
            AddressCollection rcollection = mail.Recipients;

            if (rcollection.Count == 0)
            {
                throw new Exception("No recipient found!");
            }

            MailAddress address = rcollection[0] as MailAddress;
            SmtpServer[] servers = null;
            if (this.m_dnsServerIP == null)
            {
                this.m_dnsServerIP = "";
            }
            if (this.m_dnsServerIP.Length > 0)
            {
                servers = DnsQueryEx.QueryServers(address.Address, this.m_dnsServerIP);
            }
            else
            {
                servers = DnsQueryEx.QueryServers(address.Address);
            }

            int total = servers.Length;
            for (int i = 0; i < total; i++)
            {
                try
                {
                    SmtpServer s = servers[i];
                    if (server != null)
                    {
                        s.HeloDomain = server.HeloDomain;
                        s.MailFrom = server.MailFrom;
                        s.ProxyProtocol = server.ProxyProtocol;
                        s.SocksProxyPassword = server.SocksProxyPassword;
                        s.SocksProxyUser = server.SocksProxyUser;
                        s.SocksProxyPort = server.SocksProxyPort;
                        s.SocksProxyServer = server.SocksProxyServer;
                    }
                    s.DeliveryNotification = mail.DeliveryNotification;
                    Connect(s);
                }
                catch (SmtpTerminatedException ep1)
                {
                    throw ep1;
                }
                catch (Exception ep2)
                {
                    if (i == total - 1)
                    {
                        throw ep2;
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Parses a header block into HeaderItem entries. The block starts at start and ends at the
        /// first blank line, capped at 20480 bytes. Each line not beginning with a space or tab
        /// starts a new header, so folded continuation lines stay with the previous one. Only
        /// pieces containing ":" are kept, which drops an HTTP status line.
        /// </summary>
        private HeaderCollection ParseHeaders(byte[] data, int start)
        {
            HeaderCollection hc = new HeaderCollection();
            MessageBuffer content = (MessageBuffer)data;
            content = MessageBuffer.Advance(content, start); // skip HTTP response
            MessageBuffer line = content.FindHeaderEnd();

            byte[] hdrData = null;
            int MaxLineSize = 20480;
            if (line != null)
            {
                int count = MessageBuffer.Distance(line, content);
                if (count >= MaxLineSize)
                {
                    count = MaxLineSize;
                }
                hdrData = new byte[count];
                // The header block is copied into its own array so that the parse below stops at
                // the end of the headers.
                System.Buffer.BlockCopy(data, content.Offset, hdrData, 0, count);
                content = (MessageBuffer)hdrData;
            }

            if (content.Remaining > MaxLineSize)
            {
                hdrData = new byte[MaxLineSize];
                System.Buffer.BlockCopy(content.Buffer, content.Offset, hdrData, 0, MaxLineSize);
                content = (MessageBuffer)hdrData;
            }

            MessageBuffer content1 = content.Copy();
            line = content1.Copy();
            while ((line = line.NextLine()) != null)
            {
                // not started with space or tab?
                if (line.CurrentByte != 0x20 && line.CurrentByte != '\t')
                {
                    string strheader = content1.ToString(MessageBuffer.Distance(line, content1)).Trim("\r\n \t".ToCharArray());
                    if (strheader.Length > 0 && strheader.IndexOf(":") != -1)
                    {
                        HeaderItem hi = new HeaderItem(strheader);
                        hc.Add(hi);
                    }
                    content1 = line;
                }
            }

            // The loop emits a header only when the next one starts, so the last header is added
            // here.
            if (content1 != null)
            {
                string strheader = content1.ToString().Trim("\r\n \t".ToCharArray());
                if (strheader.Length > 0 && strheader.IndexOf(":") != -1)
                {
                    HeaderItem hi = new HeaderItem(strheader);
                    hc.Add(hi);
                }
            }

            return hc;
        }

        /// <summary>
        /// Reads one HTTP response from the proxy. PeekUntil looks at the socket without consuming
        /// it until the blank line appears. The header text is parsed, then exactly the header
        /// length + 4 bytes are consumed with ReceiveBytes. The status code is the token after the
        /// first space, so "HTTP/1.1 407 Proxy Authentication Required" gives 407; an unparsable
        /// code leaves 500. With waitbody, a positive Content-Length body is consumed too.
        /// </summary>
        private HeaderCollection ReceiveProxyResponse(ref int res, ref string statusdesc, bool waitbody)
        {
            statusdesc = "";
            res = 500;
            string response = this.PeekUntil("\r\n\r\n", true, true, true);
            int pos = response.IndexOf("\r\n\r\n");
            // statusdesc holds the status line and all headers, without the blank line, and is the
            // text carried by ProxyServerException.
            statusdesc = response.Substring(0, pos);
            pos += "\r\n\r\n".Length;

            byte[] rawhdr = System.Text.Encoding.ASCII.GetBytes(statusdesc);
            HeaderCollection hc = this.ParseHeaders(rawhdr, 0);

            // receive the header from the socket
            this.ReceiveBytes(pos);


            // next: Status-Line, ex: HTTP/1.1 200 OK
            pos = response.IndexOf(" ");
            if (pos == -1)
            {
                throw new ProxyServerException(500, statusdesc);
            }
            pos += 1;
            int start = pos;

            int end = response.IndexOfAny(" \t\r\n".ToCharArray(), start);
            if (end == -1)
            {
                throw new ProxyServerException(500, statusdesc);
            }

            string strRes = response.Substring(start, end - start);
            try
            {
                res = int.Parse(strRes);
            }
            catch (Exception)
            {
            }

            if (waitbody)
            {
                // requires:
                // 1: Content-Length: [body-length]
                // 2: body-length > 0
                int index = hc.SearchKey("Content-Length");
                if (index >= 0)
                {
                    int body_len = 0;
                    try
                    {
                        // A Content-Length that does not parse is reported as a proxy error with
                        // the status already read.
                        body_len = int.Parse((hc[index] as HeaderItem).HeaderValue);
                    }
                    catch (Exception)
                    {
                        throw new ProxyServerException(res, statusdesc);
                    }

                    if (body_len > 0)
                    {
                        this.ReceiveBytes(body_len);
                    }
                }
            }

            return hc;
        }

        /// <summary>
        /// Loops until exactly length bytes have arrived. Each wait is bounded by Timeout and can
        /// be cancelled through OnIdle.
        /// </summary>
        private byte[] ReceiveBytes(int length)
        {
            byte[] recvBuffer = new byte[length];
            int nStart = 0;
            int nRemaining = recvBuffer.Length;
            do
            {
                int nRet = ReceiveSocket(recvBuffer, nStart, nRemaining);
                nRemaining = nRemaining - nRet;
                nStart = nStart + nRet;
            } while (nRemaining > 0);
            
            return recvBuffer;
        }

        /// <summary>
        /// Connects to the proxy and asks it to open a tunnel to the SMTP server's host and port
        /// with the chosen protocol, then raises OnConnected once the tunnel is up. ConnectSocket
        /// has already raised OnConnected once for the proxy connection itself.
        /// </summary>
        private void ConnectProxy(SmtpServer cserver, SocksProxyProtocol protocol)
        {
            ConnectSocket(cserver.SocksProxyServer, cserver.SocksProxyPort);
            switch (protocol)
            {

                case SocksProxyProtocol.Socks4:

                    // SOCKS VERSION & PORT & IP & USERID
                    //
                    // Request Format
                    // +----+----+----+----+----+----+----+----+----+----+....+----+
                    // | VN | CD | DSTPORT |      DSTIP        | UserID      |NULL|  
                    // +----+----+----+----+----+----+----+----+----+----+....+----+
                    //   1    1      2              4           variable       1 

                    // DNS lookup to get ipaddress
                    System.Net.IPHostEntry destSvr = System.Net.Dns.GetHostEntry(cserver.Server);
                    // A SOCKS4 request carries only an IPv4 address, so the host is resolved
                    // locally and the first address must be IPv4.
                    if (destSvr.AddressList.Length == 0)
                    {
                        throw new Exception("No IP address for dest server found!");
                    }

                    System.Net.IPAddress destIP = destSvr.AddressList[0];
                    if (destIP.AddressFamily != AddressFamily.InterNetwork)
                    {
                        // IPv4 need
                        throw new Exception("Socks4 Proxy does not support IPv6 Address");
                    }

                    // The 9 bytes are version, command, 2-byte port, 4-byte address and the
                    // closing zero. The user id fills the rest, one byte per character, since it
                    // is sent as ASCII.
                    int SizeNeeded = 9 + cserver.SocksProxyUser.Length;
                    MessageBuffer srcBuffer = (MessageBuffer)new byte[SizeNeeded];

                    // VER
                    srcBuffer.WriteByte(0x04);
                    srcBuffer = MessageBuffer.Next(srcBuffer);
                    // CD
                    srcBuffer.WriteByte(0x1);
                    srcBuffer = MessageBuffer.Next(srcBuffer);

                    // BitConverter gives the port in host byte order. Writing its bytes in reverse
                    // produces network order on a little-endian machine, so port 25 is sent as 00
                    // 19.
                    byte[] portData = BitConverter.GetBytes((UInt16)cserver.Port);

                    for (int i = portData.Length - 1; i >= 0; i--)
                    {
                        srcBuffer.WriteByte(portData[i]);
                        srcBuffer = MessageBuffer.Next(srcBuffer);
                    }

                    System.Buffer.BlockCopy(destIP.GetAddressBytes(), 0, srcBuffer.Buffer,
                        srcBuffer.Offset, 4);
                    srcBuffer = MessageBuffer.Advance(srcBuffer, 4);

                    if (cserver.SocksProxyUser.Length > 0)
                    {
                        byte[] tmpBuffer = Encoding.ASCII.GetBytes(cserver.SocksProxyUser);
                        System.Buffer.BlockCopy(tmpBuffer, 0, srcBuffer.Buffer,
                            srcBuffer.Offset, tmpBuffer.Length);
                        srcBuffer = MessageBuffer.Advance(srcBuffer, tmpBuffer.Length);

                    }

                    // The user id is closed with a zero byte, which is also sent when the id is
                    // empty.
                    srcBuffer.WriteByte(0);
                    srcBuffer = MessageBuffer.Next(srcBuffer);

                    // Sent with waitconfirm false, so the binary request is neither logged nor
                    // reported through OnSendCommand.
                    SendSocket(srcBuffer.Buffer, false);

                    // Receive Socks4 Response
                    // +----+----+----+----+----+----+----+----+
                    // | VN | CD | DSTPORT |      DSTIP        |
                    // +----+----+----+----+----+----+----+----+
                    //   1    1      2              4           
                    //
                    // CD is the result code:
                    //            90: request granted
                    //            91: request rejected or failed
                    //            92: request rejected becasue SOCKS server cannot connect to
                    //                identd on the client
                    //            93: request rejected because the client program and identd
                    //                report different user-ids
                    byte[] resp = ReceiveBytes(8);
                    // The reply is 8 bytes long, byte 1 holds the result, and 90 means the request
                    // was granted.
                    byte ret = resp[1];
                    string retString = "";
                    switch (ret)
                    {
                        case 90:
                            // success
                            break;
                        case 91:
                            retString = "Request rejected or failed.";
                            throw new ProxyServerException(ret, retString);
                        case 92:
                            retString = "Request rejected becasue SOCKS server cannot connect to identd on the client.";
                            throw new ProxyServerException(ret, retString);
                        case 93:
                            retString = "Request rejected because the client program and identd report different user-ids.";
                            throw new ProxyServerException(ret, retString);
                        default:
                            retString = "Unknown error with socks4 proxy server.";
                            throw new ProxyServerException(ret, retString);
                    }

                    break;

                case SocksProxyProtocol.Socks5:
                    // SOCKS5 and HTTP tunnels are set up by their own methods, which read the
                    // destination from the same server copy.
                    ConnectSocks5(cserver, cserver.ProxyProtocol, true);
                    break;
                case SocksProxyProtocol.Http:
                    ConnectHttpProxy(cserver, cserver.ProxyProtocol, true, true);
                    break;
            }

            if (OnConnected != null)
            {
                bool cancel = false;
                OnConnected(this, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }

            this.m_smtpConversation.Append("Proxy server responds OK.\r\n\r\n");
            this.WriteLog("Proxy server responds OK.\r\n\r\n");

        }

        /// <summary>
        /// Opens a SOCKS5 tunnel. The greeting offers no authentication, plus user/password when
        /// both are configured: 05 01 00 without credentials, 05 02 00 02 with them. If the proxy
        /// picks user/password, the sub-negotiation must return status 0. A CONNECT request then
        /// carries the destination as IPv4, IPv6 or a host name, and the reply is drained so the
        /// SMTP greeting starts clean.
        /// </summary>
        private void ConnectSocks5(SmtpServer cserver, SocksProxyProtocol protocol,
            bool ssl)
        {
            IPAddress destIP = null;
            try
            {
                // A literal IP address in Server is sent as an address. Anything else is sent as a
                // host name for the proxy to resolve.
                destIP = IPAddress.Parse(cserver.Server);
            }
            catch (Exception)
            {

            }

            int MethodSize = (cserver.SocksProxyUser.Length > 0 && cserver.SocksProxyPassword.Length > 0) ? 4 : 3;

            MessageBuffer answer = (MessageBuffer)new byte[MethodSize];

            // VER
            answer.WriteByte(0x05);
            answer = MessageBuffer.Next(answer);

            // NMETHODS, METHODS
            answer.WriteByte((byte)(MethodSize == 4 ? 0x02 : 0x01));
            answer = MessageBuffer.Next(answer);

            answer.WriteByte(0x00);
            answer = MessageBuffer.Next(answer);

            if (MethodSize == 4)
            {
                answer.WriteByte(0x02);
                answer = MessageBuffer.Next(answer);
            }

            SendSocket(answer.Buffer, false);

            byte[] resp = ReceiveBytes(2);
            // 0xFF means the proxy accepted none of the offered methods.
            if (resp[1] == 0xFF)
            {
                throw new ProxyServerException(0xFF, "None of the authentication method was accepted by socks5 proxy server.");
            }

            if (resp[1] == 0x02)
            {
                if (cserver.SocksProxyUser.Length == 0 || cserver.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(0x02, "User authentication is required by socks5 proxy server.");
                }

                // username/password authentication                
                MethodSize = cserver.SocksProxyUser.Length + cserver.SocksProxyPassword.Length + 3;

                // For user "ann" and password "pw" the sub-negotiation is 3 + 3 + 2 = 8 bytes: 01,
                // 3, "ann", 2, "pw".
                answer = (MessageBuffer)new byte[MethodSize];

                // VER
                answer.WriteByte(0x01);
                answer = MessageBuffer.Next(answer);

                answer.WriteByte((byte)cserver.SocksProxyUser.Length);
                answer = MessageBuffer.Next(answer);

                System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(cserver.SocksProxyUser), 0, answer.Buffer, answer.Offset, cserver.SocksProxyUser.Length);
                answer = MessageBuffer.Advance(answer, cserver.SocksProxyUser.Length);

                answer.WriteByte((byte)cserver.SocksProxyPassword.Length);
                answer = MessageBuffer.Next(answer);

                System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(cserver.SocksProxyPassword), 0, answer.Buffer, answer.Offset, cserver.SocksProxyPassword.Length);
                answer = MessageBuffer.Advance(answer, cserver.SocksProxyPassword.Length);

                SendSocket(answer.Buffer, false);

                // receive 2 byte response
                resp = ReceiveBytes(2);

                if (resp[1] != 0x00)
                {
                    throw new ProxyServerException(resp[1], "Socks5 Proxy Bad Username/Password.");
                }

            }
            byte[] PortData = BitConverter.GetBytes((UInt16)cserver.Port);

            if (destIP != null)
            {
                byte[] ipdata = destIP.GetAddressBytes();
                if (destIP.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The IPv4 request is 4 fixed bytes, 4 address bytes and 2 port bytes, 10 in
                    // all; the IPv6 form below is 22.
                    answer = (MessageBuffer)new byte[6 + ipdata.Length];
                    // ver = 5
                    answer.WriteByte(0x05);
                    answer = MessageBuffer.Next(answer);

                    // 01 = connect, 02 = bind, 03 = udp associate
                    answer.WriteByte(0x01);
                    answer = MessageBuffer.Next(answer);

                    // 00 = reserved
                    answer.WriteByte(0x00);
                    answer = MessageBuffer.Next(answer);

                    // 01/ipv4, 03/domain name, 04/ipv6
                    answer.WriteByte(0x01);
                    answer = MessageBuffer.Next(answer);

                    System.Buffer.BlockCopy(ipdata, 0, answer.Buffer, answer.Offset, ipdata.Length);

                    answer = MessageBuffer.Advance(answer, ipdata.Length);

                    for (int i = PortData.Length - 1; i >= 0; i--)
                    {
                        answer.WriteByte(PortData[i]);
                        answer = MessageBuffer.Next(answer);
                    }
                }
                else if (destIP.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    answer = (MessageBuffer)new byte[6 + ipdata.Length];
                    // ver = 5
                    answer.WriteByte(0x05);
                    answer = MessageBuffer.Next(answer);

                    // 01 = connect, 02 = bind, 03 = udp associate
                    answer.WriteByte(0x01);
                    answer = MessageBuffer.Next(answer);

                    // 00 = reserved
                    answer.WriteByte(0x00);
                    answer = MessageBuffer.Next(answer);

                    // 01/ipv4, 03/domain name, 04/ipv6
                    answer.WriteByte(0x04);
                    answer = MessageBuffer.Next(answer);

                    System.Buffer.BlockCopy(ipdata, 0, answer.Buffer, answer.Offset, ipdata.Length);

                    answer = MessageBuffer.Advance(answer, ipdata.Length);

                    for (int i = PortData.Length - 1; i >= 0; i--)
                    {
                        answer.WriteByte(PortData[i]);
                        answer = MessageBuffer.Next(answer);
                    }

                }
                else
                {
                    throw new Exception("Unknown dest AddressFamily.");
                }
            }
            else
            {
                // Domain
                // VER & CMD & Reserve & AddressType(3) & Length & DomainName & Port
                // https://tools.ietf.org/html/rfc1928
                // 5     1   1       1         1         max 255   2bytes

                MethodSize = 7 + cserver.Server.Length;
                // The host-name request is 4 fixed bytes, a length byte, the name and 2 port
                // bytes, so "host" needs 7 + 4 = 11 bytes.
                answer = (MessageBuffer)new byte[MethodSize];

                // ver = 5
                answer.WriteByte(0x05);
                answer = MessageBuffer.Next(answer);

                // 01 = connect, 02 = bind, 03 = udp associate
                answer.WriteByte(0x01);
                answer = MessageBuffer.Next(answer);

                // 00 = reserved
                answer.WriteByte(0x00);
                answer = MessageBuffer.Next(answer);

                // 01/ipv4, 03/domain name, 04/ipv6
                answer.WriteByte(0x03);
                answer = MessageBuffer.Next(answer);

                answer.WriteByte((byte)cserver.Server.Length);
                answer = MessageBuffer.Next(answer);

                // copy host name
                System.Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(cserver.Server), 0, answer.Buffer, answer.Offset, cserver.Server.Length);
                answer = MessageBuffer.Advance(answer, cserver.Server.Length);

                for (int i = PortData.Length - 1; i >= 0; i--)
                {
                    answer.WriteByte(PortData[i]);
                    answer = MessageBuffer.Next(answer);
                }
            }

            SendSocket(answer.Buffer, false);

            // The first 5 bytes hold version, status, reserved byte, address type and the first
            // byte of the bound address. Byte 1 is the status and must be 0.
            resp = ReceiveBytes(5);

            int ret = resp[1];
            if (ret != 0x00)
            {
                switch (ret)
                {
                    case 1:
                        throw new ProxyServerException(ret, "General SOCKS server failure.");
                    case 2:
                        throw new ProxyServerException(ret, "Connection not allowed by ruleset.");
                    case 3:
                        throw new ProxyServerException(ret, "Network unreachable.");
                    case 4:
                        throw new ProxyServerException(ret, "Host unreachable.");
                    case 5:
                        throw new ProxyServerException(ret, "Connection refused.");
                    case 6:
                        throw new ProxyServerException(ret, "TTL expired.");
                    case 7:
                        throw new ProxyServerException(ret, "Command not supported.");
                    case 8:
                        throw new ProxyServerException(ret, "Address type not supported.");
                    default:
                        throw new ProxyServerException(ret, "Unknown error with socks5 proxy server.");
                }

            }
            // REP Reply field
            // +----+-----+-------+------+----------+----------+
            // |VER | REP |  RSV  | ATYP | BND.ADDR |  BND.PORT|
            // +----+-----+-------+------+----------+----------+
            // | 1  |  1  | X'00' |  1   | Variable |     2    |
            // +----+-----+-------+------+----------+----------+
            if (resp[3] == 0x01)
            {
                // The rest of the reply is the remaining address bytes plus the 2-byte port. IPv4
                // has 3 + 2 = 5 bytes left and IPv6 15 + 2 = 17. For a host name, the byte already
                // read is its length, so length + 2 remain.
                MethodSize = 5;
            }
            else if (resp[3] == 0x04)
            {
                MethodSize = 17;
            }
            else
            {
                MethodSize = resp[4] + 2;
            }
            // These bytes are read and discarded so the next receive starts with the SMTP server's
            // data.
            resp = ReceiveBytes(MethodSize);
        }

        // Request sent to the proxy:
        // CONNECT host:port HTTP/1.1\r\n
        // [Request-Headers]\r\n
        // \r\n
        // "CONNECT host:port HTTP/1.1\r\n" opens a tunnel through the http proxy (RFC 2817)
        private void ConnectHttpProxy(SmtpServer server,
               SocksProxyProtocol protocol,
               bool ssl,
               bool waitRes)
        {
            // Request the HTTP to CONNECT proxy server.
            StringBuilder sb = new StringBuilder();
            // CONNECT request for the tunnel. preText keeps the request without its closing blank
            // line, so each retry can add a Proxy-Authorization header before ending it.
            sb.Append(String.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
            sb.Append("User-Agent: EAGetMail Client\r\n");
            sb.Append(String.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            sb.Append("Content-Length: 0\r\n");
            sb.Append("Proxy-Connection: Keep-Alive\r\n");
            String preText = sb.ToString();

            sb.Append("\r\n");
            Send(sb.ToString());

            int resCode = 0;
            string statusdesc = "";
            HeaderCollection hch = ReceiveProxyResponse(ref resCode, ref statusdesc, true);
            // try without authentication
            if (resCode == 200)
            {
                // A 200 means the tunnel is open without authentication.
                return;
            }
            // authentication required:
            // step 1: 407 Proxy Authentication Required
            // step 2: retry with authentication
            if (server.SocksProxyUser.Length == 0
                    || server.SocksProxyPassword.Length == 0)
            {
                // Without proxy credentials, and for any status outside 400 to 499, the first
                // refusal is final.
                throw new ProxyServerException(resCode, statusdesc);
            }

            if (resCode < 400 || resCode >= 500)
            {
                throw new ProxyServerException(resCode, statusdesc);
            }

            int total = hch.Count;
            bool found = false;
            string authenticate = "";
            // Every Proxy-Authenticate value is appended with a trailing space and then
            // upper-cased, so "NTLM" and "Basic realm=x" give "NTLM BASIC REALM=X ". The trailing
            // space lets a bare "Basic" match the "BASIC " test below.
            for (int i = 0; i < total; i++)
            {
                HeaderItem hi = hch[i] as HeaderItem;
                if (String.Compare("Proxy-Authenticate", hi.HeaderKey, true) == 0)
                {
                    authenticate += hi.HeaderValue;
                    authenticate += " ";
                    found = true;
                }
            }

            if (!found)
            {
                throw new ProxyServerException(resCode, statusdesc);
            }

            // Proxy-Authenticate: NTLM
            // Proxy-Authenticate: Basic
            authenticate = authenticate.ToUpper();

            int index = hch.SearchKey("Proxy-Connection");

            // check if connection closed by http server force
            if (index != -1)
            {
                // If the proxy announced it will close the connection, the socket is reopened to
                // the proxy before the retry. ConnectSocket also resets the transcript.
                string proxyConnection = (hch[index] as HeaderItem).HeaderValue.Trim(" \t\r\n;:".ToCharArray());
                if (String.Compare(proxyConnection, "Close", true) == 0)
                {
                    // Shutdown and create a new connection again
                    Close();
                    ConnectSocket(server.SocksProxyServer, server.SocksProxyPort);
                }
            }

            // Basic is preferred over NTLM. The credential is base64 of "user:password" in ASCII,
            // so "ann:pw" becomes "YW5uOnB3". It is sent through SendCredentials, which keeps it
            // out of the log.
            if (authenticate.IndexOf("BASIC ") != -1)
            {
                // Retry with Basic authentication
                byte[] tempData = new byte[server.SocksProxyUser.Length + server.SocksProxyPassword.Length + 1];
                System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyUser), 0, tempData, 0, server.SocksProxyUser.Length);
                tempData[server.SocksProxyUser.Length] = (byte)':';
                System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(server.SocksProxyPassword), 0, tempData, server.SocksProxyUser.Length + 1, server.SocksProxyPassword.Length);

                sb = new StringBuilder();
                sb.Append(preText);
                sb.Append(String.Format("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(tempData)));
                sb.Append("\r\n");

                this.m_previousCommand = sb.ToString();
                SendCredentials(m_previousCommand);

                // Response example:
                // HTTP/1.1 200 Connection established\r\n
                // \r\n
                hch = ReceiveProxyResponse(ref resCode, ref statusdesc, true);

                if (resCode != 200)
                {
                    throw new ProxyServerException(resCode, statusdesc);
                }
            }
            else if (authenticate.IndexOf("NTLM ") != -1)
            {
                // NTLM proxy authentication follows the same two-token flow as AuthSspi. Each
                // token travels in a Proxy-Authorization header on a repeated CONNECT, and the
                // challenge arrives in the 407 reply's Proxy-Authenticate header. The final reply
                // must be 200. Native memory and SSPI handles are released after the try block,
                // and any failure is rethrown.
                IntPtr inst = Marshal.StringToBSTR("NTLM");

                IntPtr pAuthBuffer = IntPtr.Zero;
                IntPtr secDomain = IntPtr.Zero;
                IntPtr secUser = IntPtr.Zero;
                IntPtr pbuffer = IntPtr.Zero;
                IntPtr secPassword = IntPtr.Zero;

                SspiNative.NegotiationState secctx = new SspiNative.NegotiationState();
                secctx.Initialized = false;
                secctx.CredentialAcquired = false;
                secctx.ContextCreated = false;

                Exception ep = null;
                bool deleteOld = true;
                IntPtr pAuthenData = IntPtr.Zero;

                try
                {
                    IntPtr ptrPI = IntPtr.Zero;
                    if (SspiNative.QuerySecurityPackageInfoW(inst,
                        ref ptrPI) != (long)SspiNative.SEC_E_OK)
                    {
                        throw new Win32Exception();
                    }

                    SspiNative.ChannelBindings sp = (SspiNative.ChannelBindings)
                        Marshal.PtrToStructure(ptrPI,
                        typeof(SspiNative.ChannelBindings));

                    uint MaxTokenSize = sp.MaxToken;

                    pAuthBuffer = Marshal.AllocHGlobal((int)MaxTokenSize);

                    SspiNative.FreeContextBuffer(ptrPI);

                    SspiNative.AuthIdentity ai = new SspiNative.AuthIdentity();
                    ai.Flags = (UInt32)SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;


                    // NTLM Proxy Authentication
                    string user = server.SocksProxyUser;
                    string password = server.SocksProxyPassword;

                    string responseUser = user;
                    string responseDomain = "";

                    index = user.IndexOfAny(@"\/".ToCharArray());
                    if (index != -1)
                    {
                        // Domain Name,  User Name
                        responseDomain = user.Substring(0, index);
                        responseUser = user.Substring(index + 1);
                    }
                    else
                    {
                        // user@domain
                        index = user.IndexOf("@");
                        if (index != -1)
                        {
                            responseUser = user.Substring(0, index);
                            responseDomain = user.Substring(index + 1);
                        }
                    }


                    secUser = Marshal.StringToBSTR(responseUser);
                    secDomain = (responseDomain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(responseDomain);
                    secPassword = Marshal.StringToBSTR(password);

                    ai.User = secUser;
                    ai.UserLength = (UInt32)responseUser.Length;
                    ai.Domain = secDomain;
                    ai.DomainLength = (UInt32)responseDomain.Length;
                    ai.Password = secPassword;
                    ai.PasswordLength = (UInt32)password.Length;


                    pAuthenData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));

                    Marshal.StructureToPtr(ai, pAuthenData, deleteOld);


                    // As in AuthSspi, "NTLM"/"NTLM" drops the explicit identity so the logon
                    // session's credentials are used.
                    if (String.Compare(user, "NTLM", true) == 0 && String.Compare(password, "NTLM", true) == 0)
                    {
                        Marshal.FreeHGlobal(pAuthenData);
                        pAuthenData = IntPtr.Zero;
                    }

                    // Generate a type 1 message
                    bool fdone = false;
                    UInt32 size = MaxTokenSize;
                    CallInitializeSecurityContext(ref secctx,
                                                        pAuthenData,
                                                        IntPtr.Zero,
                                                        0,
                                                        pAuthBuffer,
                                                        ref size,
                                                        ref fdone,
                                                        inst);

                    byte[] data = new byte[size];

                    Marshal.Copy(pAuthBuffer, data, 0, (int)size);

                    sb = new StringBuilder();
                    sb.Append(preText);
                    sb.Append(String.Format("Proxy-Authorization: NTLM {0}\r\n", Convert.ToBase64String(data)));
                    sb.Append("\r\n");

                    this.m_previousCommand = sb.ToString();
                    Send(m_previousCommand);

                    // parse the challenge sent from proxy server
                    hch = ReceiveProxyResponse(ref resCode, ref statusdesc, true);

                    // The reply to the first token must be a 4xx that carries the challenge.
                    if (resCode < 400 || resCode >= 500)
                    {
                        throw new ProxyServerException(resCode, statusdesc);
                    }

                    index = hch.SearchKey("Proxy-Authenticate");
                    if (index < 0)
                    {
                        throw new ProxyServerException(resCode, statusdesc);
                    }

                    string authStr = (hch[index] as HeaderItem).HeaderValue.Trim("\r\n \t".ToCharArray());

                    // The header may read "NTLM <base64>", so the scheme word is removed before
                    // decoding: "NTLM TlRMTVNT..." leaves "TlRMTVNT...".
                    if (String.Compare(authStr, 0, "NTLM", 0, "NTLM".Length, true) == 0)
                    {
                        authStr = authStr.Substring("NTLM".Length).Trim("\r\n \t".ToCharArray());
                    }

                    byte[] orgData = Convert.FromBase64String(authStr);
                    pbuffer = Marshal.AllocHGlobal(orgData.Length);

                    Marshal.Copy(orgData, 0, pbuffer, orgData.Length);

                    // size is reset to the full buffer capacity for the second round.
                    size = MaxTokenSize;

                    CallInitializeSecurityContext(ref secctx,
                                                        pAuthenData,
                                                        pbuffer,
                                                        (UInt32)orgData.Length,
                                                        pAuthBuffer,
                                                        ref size,
                                                        ref fdone,
                                                        inst);

                    data = new byte[size];

                    Marshal.Copy(pAuthBuffer, data, 0, (int)size);

                    sb = new StringBuilder();
                    sb.Append(preText);
                    sb.Append(String.Format("Proxy-Authorization: NTLM {0}\r\n", Convert.ToBase64String(data)));
                    sb.Append("\r\n");

                    this.m_previousCommand = sb.ToString();
                    Send(m_previousCommand);

                    hch = ReceiveProxyResponse(ref resCode, ref statusdesc, true);

                    if (resCode != 200)
                    {
                        throw new ProxyServerException(resCode, statusdesc);
                    }

                }
                catch (Exception e)
                {
                    ep = e;
                }

                if (pAuthenData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pAuthenData);
                    pAuthenData = IntPtr.Zero;
                }

                if (pbuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbuffer);
                    pbuffer = IntPtr.Zero;
                }

                if (secUser != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(secUser);
                    secUser = IntPtr.Zero;
                }

                if (secDomain != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(secDomain);
                    secDomain = IntPtr.Zero;
                }

                if (secPassword != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(secPassword);
                    secPassword = IntPtr.Zero;
                }

                if (pAuthBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pAuthBuffer);
                    pAuthBuffer = IntPtr.Zero;
                }

                if (secctx.ContextCreated)
                {
                    SspiNative.DeleteSecurityContext(ref secctx.ContextHandle);
                    secctx.ContextCreated = false;
                }

                if (secctx.CredentialAcquired)
                {
                    SspiNative.FreeCredentialsHandle(ref secctx.CredentialHandle);
                    secctx.CredentialAcquired = false;
                }

                if (inst != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(inst);
                    inst = IntPtr.Zero;
                }

                if (ep != null)
                {
                    throw ep;
                }
            }
            else
            {
                // A proxy that offers neither Basic nor NTLM ends the attempt with its last
                // status.
                throw new ProxyServerException(resCode, statusdesc);
            }
        }

        /// <summary>
        /// Waits until the data waiting on the socket contains terminator, and returns it as ASCII
        /// text without consuming it, so ReceiveBytes can later take exactly the bytes of the
        /// reply. The peek window starts at 256 bytes and grows by 256 whenever more data has
        /// arrived since the last look. Poll's argument is in microseconds. OnIdle fires while
        /// nothing is readable, and after Timeout seconds from the start a SocketException is
        /// thrown.
        /// </summary>
        private string PeekUntil(string terminator, bool bRemove, bool bWaitExpected, bool bSignException)
        {
            DateTime signal_time = System.DateTime.Now;
            int rcv = 0;
            int nCur = 256;
            int bgn = 0;

            while (true)
            {
                DateTime lastDate = System.DateTime.Now;
                long nDiffSec = (lastDate.Ticks - signal_time.Ticks) / 10000000L;

                if (nDiffSec > m_timeout)
                {
                    throw new SocketException(10060);
                }

                if (!m_socket.Poll(80, SelectMode.SelectRead))
                {
                    if (OnIdle != null)
                    {
                        bool cancel = false;
                        OnIdle(this, ref cancel);
                        if (cancel)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                    continue;
                }

                byte[] bytes = new byte[nCur];                
                rcv = m_socket.Receive(bytes, 0, nCur, SocketFlags.Peek);

                // Shutdown (both) called
                if (rcv == 0)
                {
                    // A peek of zero bytes means the peer closed the connection.
                    throw new SocketException(10064);
                }

                string strMsg = System.Text.Encoding.ASCII.GetString(bytes, 0, rcv);
                if (strMsg.IndexOf(terminator) != -1)
                {
                    return strMsg;
                }

                if (bgn != rcv)
                {
                    bgn = rcv;
                    nCur += 256;
                }
            }

        }

        /// <summary>
        ///  Send mail to the local queue service with the specified instance.
        /// </summary>
        /// <param name="instance">The queue service instance name.</param>
        /// <param name="server">The SMTP server.</param>
        /// <param name="mail">The mail you want to send.</param>
        public void SendMailToQueueEx(string instance, SmtpServer server, SmtpMail mail)
        {
            // Same hand-off to the local queue service as SendMailToQueue, plus selection of a
            // named service instance and a timing record. Each step's duration in ticks, and the
            // total in milliseconds, is appended to sbLog and written to the log file at the end.
            if (server != null)
            {
                server.Validate();
            }

            StringBuilder sbLog = new StringBuilder();

            long start;
            long end;
            DateTime time1 = DateTime.Now;
            start = time1.Ticks;

            long totalStart = start;
            sbLog.Append("SendMailToQueueEx - Connect\r\n");

            NamedPipeClient pipe = new NamedPipeClient();
            // The service speaks first, so its opening message is read and ignored before any
            // request.
            pipe.Connect();            

            DateTime time2 = DateTime.Now;
            end = time2.Ticks;
            sbLog.Append(String.Format("SendMailToQueueEx - ReceivePkg 1 {0}\r\n", end - start));
            start = end;

            NamedPipeClient.PipeMessage pkg = pipe.ReadMessage();
            DateTime time2_1 = DateTime.Now;
            end = time2_1.Ticks;
            sbLog.Append(String.Format("SendMailToQueueEx - ReceivePkg 1.1 {0}\r\n", end - start));
            
            start = end;
            

            instance = instance.Trim();
            // A blank instance name keeps the default instance. Otherwise a reply containing ":
            // no" means the name is unknown.
            if (instance.Length > 0)
            {
                DateTime time3 = DateTime.Now;
                end = time3.Ticks;
                sbLog.Append(String.Format("SendMailToQueueEx - Select Inst 1 {0}\r\n", end - start));
                start = end;

                pipe.SendInstanceMessage(instance);
                pkg = pipe.ReadMessage();
                string instResponse = pkg.data;

                if (instResponse.IndexOf(": no") != -1)
                {
                    throw new Exception("Invalid instance name");
                }

                DateTime time3_1 = DateTime.Now;
                end = time3_1.Ticks;
                sbLog.Append(String.Format("SendMailToQueueEx - Select Inst 1.1 {0}\r\n", end - start));
                start = end;
        
            }

            if (this.BindEndPoint != null)
            {
                DateTime timeBindip = DateTime.Now;
                end = timeBindip.Ticks;
                sbLog.Append(String.Format("SendMailToQueueEx - BindEndPoint Convert 1 {0}\r\n", end - start));
                start = end;

                // The bind address travels as an X-Bind-IP header inserted at the top of the mail
                // and removed after the send returns, so the caller's mail object is restored.
                System.Net.IPEndPoint localAddr = this.BindEndPoint as System.Net.IPEndPoint;
                mail.Headers.Insert(0, new HeaderItem("X-Bind-IP", localAddr.Address.ToString()));

                DateTime timeBindip2 = DateTime.Now;
                end = timeBindip2.Ticks;
                sbLog.Append(String.Format("SendMailToQueueEx - BindEndPoint Convert  1.1 {0}\r\n", end - start));
                start = end;
            }


            
            DateTime timeisue = DateTime.Now;
            end = timeisue.Ticks;
            sbLog.Append(String.Format("SendMailToQueueEx - Send Drop 1 {0}\r\n", end - start));
            start = end;

            pipe.SendMailMessage(server, mail); 

            if (this.BindEndPoint != null)
            {
                mail.Headers.RemoveKey("X-Bind-IP");
            }

            // The service's reply to the mail is read. Its header is then reused, with the type
            // changed to Disconnect, to end the conversation.
            pkg = pipe.ReadMessage();

            DateTime timeisue2 = DateTime.Now;
            end = timeisue2.Ticks;
            sbLog.Append(String.Format("SendMailToQueueEx - Send Drop 1.1 {0}\r\n", end - start));
            start = end;

            // disconnect gracefully
            pkg.Header.Type = NamedPipeClient.PipeMessageType.Disconnect;
            pipe.SendDataMessage(pkg);
            pipe.Close();

            DateTime time4 = DateTime.Now;
            end = time4.Ticks;

            // Ticks are 100 ns units, so dividing by 10000 gives milliseconds.
            sbLog.Append(String.Format("SendMailToQueueEx - Send Close {0}, Total {1} milliseconds\r\n\r\n", end - start, (double)((end - totalStart) / 10000)));
            start = end;

            WriteLog(sbLog.ToString());

            
        }

        /// <summary>
        ///  Send mail to the local queue service.
        /// </summary>
        /// <param name="server">The SMTP server.</param>
        /// <param name="mail">The mail you want to send.</param>
        public void SendMailToQueue(SmtpServer server, SmtpMail mail)
        {
            if (server != null)
            {
                server.Validate();
            }

            // Connects to the local queue service's named pipe, reads its opening message, sends
            // server and mail in one message, reads the reply and ends with a Disconnect message.
            // No SMTP session is opened by this call.
            NamedPipeClient pipe = new NamedPipeClient();

            pipe.Connect();

            NamedPipeClient.PipeMessage pkg = pipe.ReadMessage();

            if (this.BindEndPoint != null)
            {
                System.Net.IPEndPoint localAddr = this.BindEndPoint as System.Net.IPEndPoint;
                mail.Headers.Insert(0, new HeaderItem("X-Bind-IP", localAddr.Address.ToString()));
            }
            
            pipe.SendMailMessage(server, mail);

            if (this.BindEndPoint != null)
            {
                mail.Headers.RemoveKey("X-Bind-IP");
            }

            pkg = pipe.ReadMessage();

            // disconnect gracefully
            pkg.Header.Type = NamedPipeClient.PipeMessageType.Disconnect;
            pipe.SendDataMessage(pkg);
            pipe.Close();
            
        }

        /// <summary>
        /// Remove a mail in the queue by Message-ID.
        /// </summary>
        /// <remarks>
        ///  You can find the Message-ID in email header "Message-ID" section
        /// </remarks>
        /// <param name="MessageID">The Message-ID.</param>    
        public void CancelMailInQueue(string MessageID)
        {
            // Asks the queue service to drop a queued mail. The request is a 16-byte header of
            // four big-endian integers (the magic number, the Cancel type, 4 + payload length and
            // the payload length), followed by the payload "Message-ID: <id>\r\n". For id "abc",
            // with or without angle brackets, the payload is 19 bytes, so the header carries 23
            // and 19.
            NamedPipeClient pipe = new NamedPipeClient();

            pipe.Connect();

            NamedPipeClient.PipeMessage pkg = pipe.ReadMessage();

            byte[] rawdata = new byte[16];
            int szSig = System.Net.IPAddress.HostToNetworkOrder(NamedPipeClient.MagicNumber);
            int iType = System.Net.IPAddress.HostToNetworkOrder((int)NamedPipeClient.PipeMessageType.Cancel);
            // Existing angle brackets are trimmed first so the id ends up in exactly one pair.
            MessageID = String.Format("Message-ID: <{0}>\r\n", MessageID.Trim("<>".ToCharArray()));
            byte[] data = Encoding.Default.GetBytes(MessageID);
            int messageIDLen = data.Length;
            int headerIDLen = System.Net.IPAddress.HostToNetworkOrder(4 + messageIDLen);
            int realMessageIDLen =  System.Net.IPAddress.HostToNetworkOrder(messageIDLen);

            IntPtr dest = Marshal.AllocHGlobal(16);

            Marshal.WriteInt32(dest, szSig);
            Marshal.WriteInt32(IntPtr.Add(dest, 4), iType);
            Marshal.WriteInt32(IntPtr.Add(dest, 8), headerIDLen);
            Marshal.WriteInt32(IntPtr.Add(dest, 12), realMessageIDLen);

            Marshal.Copy(dest, rawdata, 0, 16);

            Marshal.FreeHGlobal(dest);

            pipe.WriteBytes(rawdata, 0, rawdata.Length);

            pipe.WriteBytes(data, 0, data.Length);

            pkg = pipe.ReadMessage();

            // disconnect gracefully
            pkg.Header.Type = NamedPipeClient.PipeMessageType.Disconnect;
            
            pipe.SendDataMessage(pkg);
            pipe.Close();
            
        }

        /// <summary>
        /// Connect() initiates a connection on a SMTP server. It is not necessary,
        /// SendMail() connects to the server automatically.
        /// </summary>  
        public void Connect(SmtpServer server)
        {
            // The HTTP-based protocols cannot hold an SMTP session, so Connect refuses them.
            ServerProtocol protocol = ServerProtocol.SMTP;
            if (server != null)
            {
                protocol = server.Protocol;
            }

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                throw new Exception("Exchange Web Service does not support this method!");
            }

            if (protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new Exception("Exchange WebDav does not support this method!");
            }

            // Works on a copy, so changes such as forcing EHLO below do not touch the caller's
            // object. A data-stream flag left set by an earlier failed send is cleared.
            m_server = server.Copy();
            this.m_sendingDataStream = false;

            // With a proxy configured, the socket goes to the proxy and a tunnel is opened;
            // otherwise it goes straight to the server.
            if (server.SocksProxyServer.Length > 0)
            {
                // connect socks or http proxy
                ConnectProxy(m_server, m_server.ProxyProtocol);
            }
            else
            {
                ConnectSocket(m_server.Server, m_server.Port);
            }
            
            SmtpConnectType oldConnectType = m_server.ConnectType;

            if (oldConnectType == SmtpConnectType.ConnectNormal)
            {
                ReceiveGreeting();
                SendHelloAndAuthenticate(m_server, true);
            }
            else
            {
                // ConnectSSLAuto picks STARTTLS on ports 25 and 587, and direct TLS on every other
                // port.
                if (oldConnectType == SmtpConnectType.ConnectSSLAuto)
                {
                    if (m_server.Port == 25 || m_server.Port == 587)
                    {
                        oldConnectType = SmtpConnectType.ConnectSTARTTLS;
                    }
                    else
                    {
                        oldConnectType = SmtpConnectType.ConnectDirectSSL;
                    }
                }

                // Direct TLS runs the handshake before anything else, so the greeting is read over
                // the encrypted channel.
                if (oldConnectType == SmtpConnectType.ConnectDirectSSL)
                {
                    SecureConnection(null);
                    this.m_secure = true;

                    ReceiveGreeting();
                    SendHelloAndAuthenticate(m_server, true);
                }
                else if (oldConnectType == SmtpConnectType.ConnectSTARTTLS)
                {
                    // STARTTLS runs the greeting and EHLO in clear without authentication, then
                    // STARTTLS (which needs a 2xx), then the handshake. A second EHLO over TLS
                    // decides pipelining and the AUTH mechanism, so on this path credentials are
                    // sent only after the handshake.
                    ReceiveGreeting();

                    // EHLO is forced because STARTTLS is offered only in the extended greeting.
                    m_server.EHLO = true;
                    SendHelloAndAuthenticate(m_server, false);

                    // send STARTTLS command according to RFC 2487
                    string rspcode = "";
                    string rspdesc = "";

                    // response after STARTTLS command:
                    // 220 Ready to start TLS\r\n
                    Send("STARTTLS\r\n");
                    this.ReceiveResponse(ref rspcode, ref rspdesc);
                    if (rspcode[0] != '2')
                    {
                        SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                        se.SmtpConversation = this.m_smtpConversation.ToString();
                        se.Server = this.m_server.Copy();
                        se.PreviousCommand = m_previousCommand;
                        throw se;
                    }

                    SecureConnection(null);
                    this.m_secure = true;

                    SendHelloAndAuthenticate(m_server, true);
                }
            }

        }

        /// <summary>
        /// Reads the server's opening reply and requires a 2xx.
        /// </summary>
        private void ReceiveGreeting()
        {
            string rspcode = "";
            string rspdesc = "";

            ReceiveResponse(ref rspcode, ref rspdesc);
            if (rspcode[0] != '2')
            {
                SmtpServerException se = new SmtpServerException(rspcode, rspdesc);
                se.SmtpConversation = this.m_smtpConversation.ToString();
                se.Server = this.m_server.Copy();
                se.PreviousCommand = m_previousCommand;
                throw se;
            }
        }

        /// <summary>
        /// Prepares TLS on the open socket. It raises OnSecuring, acquires outbound Schannel
        /// credentials from the unified provider with the protocol and flag set below, and then
        /// InitializeSslContext starts the handshake. A client certificate is added only when cert
        /// has a context; every call shown passes null.
        /// </summary>
        private void SecureConnection(Certificate cert)
        {
            // Fire Secure Event
            if (OnSecuring != null)
            {
                bool cancel = false;
                OnSecuring(this, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }

            int res = 0;

            IntPtr ptrTSC = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));

            Exception ep = null;
            m_credentialAcquired = false;
            m_contextCreated = false;

            bool deleteOld = true;

            try
            {
                if ((cert != null) && (cert.Context != IntPtr.Zero))
                {
                    // The certificate context pointer is written into a one-element native array
                    // referenced by the credential structure.
                    m_schannelCredentials.CredentialCount = 1;
                    m_schannelCredentials.Certificates = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                    Marshal.WriteIntPtr(m_schannelCredentials.Certificates, cert.Context);
                }

                m_schannelCredentials.Version = SspiNative.SCHANNEL_CRED_VERSION;
                m_schannelCredentials.Protocols = SspiNative.SP_PROT_TLS1_CLIENT | SspiNative.SP_PROT_SSL3_CLIENT | SspiNative.SP_PROT_SSL2_CLIENT;
                m_schannelCredentials.AlgorithmCount = 0;
                m_schannelCredentials.Algorithms = IntPtr.Zero;
                m_schannelCredentials.Flags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS | SspiNative.SCH_CRED_MANUAL_CRED_VALIDATION;

                IntPtr ptr2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SchannelCredentials)));
                Marshal.StructureToPtr(m_schannelCredentials, ptr2, deleteOld);

                IntPtr ptrInst = Marshal.StringToBSTR(SspiNative.UnifiedSecurityProviderName);

                res = SspiNative.AcquireCredentialsHandleW(IntPtr.Zero,
                                                      ptrInst,
                                                      SspiNative.SECPKG_CRED_OUTBOUND,
                                                      IntPtr.Zero,
                                                      ptr2,
                                                      IntPtr.Zero,
                                                      IntPtr.Zero,
                                                      ref this.m_credentialHandle,
                                                      ptrTSC);

                Marshal.FreeBSTR(ptrInst);

                // The structure is read back after the call, before its native copy is freed.
                m_schannelCredentials = (SspiNative.SchannelCredentials)Marshal.PtrToStructure(ptr2, typeof(SspiNative.SchannelCredentials));

                Marshal.FreeHGlobal(ptr2);
                

                if (res != (int)SspiNative.SEC_E_OK)
                {
                    throw new Win32Exception(res);
                }

                // Recorded so Close frees the handle; after a failure the flag stays false.
                this.m_credentialAcquired = true;
            }
            catch (Exception e)
            {
                ep = e;
            }

            // The scratch block is freed on both paths before any exception is rethrown.
            Marshal.FreeHGlobal(ptrTSC);

            if (ep != null)
            {
                throw ep;
            }

            // Make sure we have a valid client context we can use
            InitializeSslContext();
            
        }

        /// <summary>
        /// Starts the client side of the handshake. The first InitializeSecurityContextW call, with
        /// no input and the server's host name as target, must return continue-needed and produce
        /// the opening token, which is sent raw. NegotiateSsl then runs the remaining rounds.
        /// </summary>
        private void InitializeSslContext()
        {
            UInt32 outFlags = 0;
            UInt32 requiredFlags = 0;

            int res = 0;

            IntPtr ptrTSC = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));

            Exception ep = null;
            bool deleteOld = true;

            try
            {
                IntPtr ptrSecBufferDesc = IntPtr.Zero;
                IntPtr ptrSecBuffer = IntPtr.Zero;
                SspiNative.SecBufferDesc bufferDesc = new SspiNative.SecBufferDesc();
                SspiNative.SecBuffer buffer = new SspiNative.SecBuffer();

                buffer.BufferSize = 0;
                buffer.BufferPointer = IntPtr.Zero;
                buffer.BufferType = SspiNative.SECBUFFER_TOKEN;

                ptrSecBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
                Marshal.StructureToPtr(buffer, ptrSecBuffer, deleteOld);

                bufferDesc.Count = 1;
                bufferDesc.Version = SspiNative.SECBUFFER_VERSION;
                bufferDesc.Buffers = ptrSecBuffer;

                ptrSecBufferDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                Marshal.StructureToPtr(bufferDesc, ptrSecBufferDesc, deleteOld);

                requiredFlags = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;

                IntPtr ptrInst = Marshal.StringToBSTR(m_server.Server);

                res = SspiNative.InitializeSecurityContextW(ref this.m_credentialHandle, IntPtr.Zero,
                                                    ptrInst, requiredFlags, 0,
                                                    SspiNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0,
                                                    ref this.m_contextHandle, ptrSecBufferDesc,
                                                    ref outFlags, ptrTSC);

                Marshal.FreeBSTR(ptrInst);

                bufferDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(ptrSecBufferDesc, typeof(SspiNative.SecBufferDesc));
                buffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(bufferDesc.Buffers, typeof(SspiNative.SecBuffer));

                Marshal.FreeHGlobal(ptrSecBufferDesc);
                Marshal.FreeHGlobal(ptrSecBuffer);
                ptrSecBufferDesc = IntPtr.Zero;
                ptrSecBuffer = IntPtr.Zero;


                // Any other status, success included, is treated as an error, because the first
                // call must leave the handshake open.
                if (res != (int)SspiNative.SEC_I_CONTINUE_NEEDED)
                {
                    throw new Win32Exception(res);
                }

                byte[] bytes = new byte[(int)(buffer.BufferSize)];

                // ISC_REQ_ALLOCATE_MEMORY makes SSPI allocate the token, so it is copied out first
                // and then returned with FreeContextBuffer.
                if ((buffer.BufferPointer != IntPtr.Zero) && (buffer.BufferSize != 0))
                {
                    Marshal.Copy(buffer.BufferPointer, bytes, 0, (int)(buffer.BufferSize));

                    SspiNative.FreeContextBuffer(buffer.BufferPointer);

                    // client hello
                    SendSocket(bytes, false);

                }

            }
            catch (Exception e1)
            {
                ep = e1;
            }

            Marshal.FreeHGlobal(ptrTSC);


            if (ep != null)
            {
                throw ep;
            }
            NegotiateSsl(null);

        }

        /// <summary>
        /// Encrypts plaintext and sends it as TLS records. Each record takes at most
        /// MaximumMessageSize - 1 bytes, placed after room for the header, and EncryptMessage works
        /// in place over four buffers. The record length is the sum of the first three buffer sizes
        /// after the call, since the trailer may shrink. Logging and OnSendCommand use the
        /// plaintext, and body progress counts plaintext bytes. The return value is the last record
        /// sent.
        /// </summary>
        private byte[] EncryptAndSend(byte[] bytes)
        {
            int res = 0;
            int nCurrent = 0;
            int nSize = bytes.Length;
            int nRemain = nSize;
            int nSizeOfBuffer = Marshal.SizeOf(typeof(SspiNative.SecBuffer));

            Exception ep = null;
            byte[] response = new byte[0];

            bool deleteOld = true;

            try
            {
                SspiNative.StreamSizes secSize = new SspiNative.StreamSizes();

                IntPtr ptrSizes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.StreamSizes)));
                Marshal.StructureToPtr(secSize, ptrSizes, deleteOld);

                // The stream sizes give the header, maximum message and trailer lengths used to
                // lay out each record buffer.
                res = SspiNative.QueryContextAttributes(ref m_contextHandle, SspiNative.SECPKG_ATTR_STREAM_SIZES, ptrSizes);

                secSize = (SspiNative.StreamSizes)Marshal.PtrToStructure(ptrSizes, typeof(SspiNative.StreamSizes));
                Marshal.FreeHGlobal(ptrSizes);

                if (res < 0)
                {
                    throw new Win32Exception(res);
                }

                UInt32 MsgSize = secSize.HeaderSize + secSize.MaximumMessageSize + secSize.TrailerSize;

                while (nRemain > 0)
                {

                    IntPtr nPayloadBuf = Marshal.AllocHGlobal((int)MsgSize);
                    IntPtr nDataBuf = IntPtr.Add(nPayloadBuf, (int)secSize.HeaderSize);

                    int count = nRemain;
                    // With a maximum message size of 16384, for example, 40000 bytes go out as
                    // 16383, 16383 and 7234.
                    if (nRemain > (int)(secSize.MaximumMessageSize - 1))
                    {
                        count = (int)(secSize.MaximumMessageSize - 1);
                    }

                    Marshal.Copy(bytes, nCurrent, nDataBuf, count);

                    if (!m_sendingDataStream && !m_hideCredentials)
                    {
                        string strTemp = System.Text.Encoding.Default.GetString(bytes, nCurrent, count);
                        m_smtpConversation.Append(strTemp);
                        WriteLog(strTemp);
                    }

                    // fire OnSendCommand event
                    if (OnSendCommand != null)
                    {
                        byte[] tempbuf = new byte[count];
                        Buffer.BlockCopy(bytes, nCurrent, tempbuf, 0, count);
                        bool cancel = false;
                        OnSendCommand(this, tempbuf, m_sendingDataStream, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }

                    SspiNative.SecBufferDesc messageDesc = new SspiNative.SecBufferDesc();

                    IntPtr ptrBuffers = Marshal.AllocHGlobal(nSizeOfBuffer * 4);

                    // header, data, trailer and empty buffers
                    int index = 0;
                    SspiNative.SecBuffer secBuffer = new SspiNative.SecBuffer();

                    secBuffer.BufferSize = secSize.HeaderSize;
                    secBuffer.BufferPointer = nPayloadBuf;
                    secBuffer.BufferType = SspiNative.SECBUFFER_STREAM_HEADER;
                    Marshal.StructureToPtr(secBuffer, IntPtr.Add(ptrBuffers, index * nSizeOfBuffer), deleteOld);

                    index++;
                    secBuffer = new SspiNative.SecBuffer();
                    secBuffer.BufferSize = (UInt32)count;
                    secBuffer.BufferPointer = nDataBuf;
                    secBuffer.BufferType = SspiNative.SECBUFFER_DATA;
                    Marshal.StructureToPtr(secBuffer, IntPtr.Add(ptrBuffers, index * nSizeOfBuffer), deleteOld);

                    index++;

                    secBuffer = new SspiNative.SecBuffer();
                    secBuffer.BufferSize = secSize.TrailerSize;
                    secBuffer.BufferPointer = IntPtr.Add(nDataBuf, count);
                    secBuffer.BufferType = SspiNative.SECBUFFER_STREAM_TRAILER;
                    Marshal.StructureToPtr(secBuffer, IntPtr.Add(ptrBuffers, index * nSizeOfBuffer), deleteOld);

                    index++;

                    secBuffer = new SspiNative.SecBuffer();
                    secBuffer.BufferSize = 0;
                    secBuffer.BufferPointer = IntPtr.Zero;
                    secBuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
                    Marshal.StructureToPtr(secBuffer, IntPtr.Add(ptrBuffers, index * nSizeOfBuffer), deleteOld);
                    index++;

                    messageDesc.Count = 4;
                    messageDesc.Buffers = ptrBuffers;
                    messageDesc.Version = SspiNative.SECBUFFER_VERSION;

                    res = SspiNative.EncryptMessage(ref m_contextHandle,
                    0, ref messageDesc, 0);

                    if (res < 0)
                    {
                        Marshal.FreeHGlobal(nPayloadBuf);
                        Marshal.FreeHGlobal(ptrBuffers);
                        throw new Win32Exception(res);
                    }

                    int cbSize = 0;
                    index = 0;
                    while (index < 3)
                    {
                        secBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(IntPtr.Add(ptrBuffers, index * nSizeOfBuffer), typeof(SspiNative.SecBuffer));

                        // Only the header, data and trailer buffers make up the record; the
                        // fourth, empty buffer is not counted.
                        cbSize += (int)secBuffer.BufferSize;

                        index++;
                    }
                    response = new byte[cbSize];

                    Marshal.Copy(nPayloadBuf, response, 0, cbSize);

                    Marshal.FreeHGlobal(nPayloadBuf);
                    Marshal.FreeHGlobal(ptrBuffers);

                    // The record is sent raw, and waitconfirm false keeps it from being logged or
                    // reported a second time.
                    SendSocket(response, false);

                    if (OnSendingDataStream != null && m_sendingDataStream)
                    {
                        m_sentBytes += count;
                        if (m_sentBytes >= m_totalBytes)
                        {
                            m_sentBytes = m_totalBytes;
                        }

                        bool cancel = false;
                        OnSendingDataStream(this, m_sentBytes, m_totalBytes, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }

                    nCurrent += count;
                    nRemain -= count;
                }

            }
            catch (Exception e1)
            {
                ep = e1;
            }

            if (ep != null)
            {
                throw ep;
            }
            return response;
        }

        /// <summary>
        /// Decrypts one TLS record from the received bytes. The ciphertext is copied into a 128 KB
        /// native buffer described as buffer 0, and DecryptMessage works in place. On success the
        /// data buffer holds the plaintext, and an extra buffer holds bytes of the next record,
        /// which are kept in m_bufferRecv for the next ReceiveData.
        /// </summary>
        private byte[] Decrypt(byte[] bytesrcv, int bytesLength)
        {
            int res = 0;
            int nSizeOfBuffer = Marshal.SizeOf(typeof(SspiNative.SecBuffer));

            Exception ep = null;
            byte[] response = new byte[0];

            bool deleteOld = true;

            try
            {
                // ReceiveData never passes more than 131072 bytes, so the copy fits.
                int payloadLen = 131072; //128KB

                SspiNative.SecBufferDesc msgRecv = new SspiNative.SecBufferDesc();

                IntPtr ptrBuffers = Marshal.AllocHGlobal(4 * nSizeOfBuffer);
                IntPtr ptrData = Marshal.AllocHGlobal(payloadLen);

                Marshal.Copy(bytesrcv, 0, ptrData, bytesLength);

                // buffer 0 holds the encrypted data, buffers 1 to 3 receive the output
                SspiNative.SecBuffer secBuffer = new SspiNative.SecBuffer();
                secBuffer.BufferSize = (uint)bytesLength;
                secBuffer.BufferPointer = ptrData;
                secBuffer.BufferType = SspiNative.SECBUFFER_DATA;
                Marshal.StructureToPtr(secBuffer, ptrBuffers, deleteOld);

                int num = 1;
                while (num <= 3)
                {
                    secBuffer = new SspiNative.SecBuffer();
                    secBuffer.BufferSize = 0;
                    secBuffer.BufferPointer = IntPtr.Zero;
                    secBuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
                    Marshal.StructureToPtr(secBuffer, IntPtr.Add(ptrBuffers, num * nSizeOfBuffer), deleteOld);

                    num++;
                }

                msgRecv.Count = 4;
                msgRecv.Buffers = ptrBuffers;
                msgRecv.Version = SspiNative.SECBUFFER_VERSION;

                uint qop = 0;

                res = SspiNative.DecryptMessage(ref m_contextHandle, ref msgRecv, 0, ref qop);

                // An incomplete record returns an empty array, so ReceiveData reads more and
                // retries with everything received so far.
                if (res == unchecked((int)SspiNative.SEC_E_INCOMPLETE_MESSAGE))
                {
                    // Read more data from the server
                    Marshal.FreeHGlobal(ptrBuffers);
                    Marshal.FreeHGlobal(ptrData);
                    return response;
                }

                if (res < 0)
                {
                    Marshal.FreeHGlobal(ptrBuffers);
                    Marshal.FreeHGlobal(ptrData);
                    throw new Win32Exception(res);
                }

                // The output buffers are scanned by type, because SSPI decides which slot holds
                // the plaintext and which holds extra bytes.
                for (num = 0; num < 4; num++)
                {
                    secBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(IntPtr.Add(ptrBuffers, num * nSizeOfBuffer), typeof(SspiNative.SecBuffer));

                    if (secBuffer.BufferType == SspiNative.SECBUFFER_DATA)
                    {
                        response = new byte[(int)secBuffer.BufferSize];

                        Marshal.Copy(secBuffer.BufferPointer, response, 0, (int)secBuffer.BufferSize);
                    }
                    else if (secBuffer.BufferType == SspiNative.SECBUFFER_EXTRA)
                    {
                        m_bufferRecv = new byte[(int)secBuffer.BufferSize];

                        Marshal.Copy(secBuffer.BufferPointer, m_bufferRecv, 0, (int)secBuffer.BufferSize);

                    }

                }


                Marshal.FreeHGlobal(ptrBuffers);
                Marshal.FreeHGlobal(ptrData);
            }
            catch (Exception err)
            {
                ep = err;
            }
            
            if (ep != null)
            {
                throw ep;
            }
            
            return response;
        }

        /// <summary>
        /// Runs the remaining handshake rounds. Each round passes the bytes received so far as an
        /// input token, plus an empty buffer for extra data, and sends any token SSPI produces.
        /// Continue-needed keeps extra bytes for the next round, incomplete-message reads more and
        /// appends, and incomplete-credentials retries the same input. OK ends the loop and keeps
        /// any bytes after the handshake in m_bufferRecv as the start of application data.
        /// </summary>
        private void NegotiateSsl(object newServer)
        {
            const bool deleteOld = true;

            int readsize = 131072; //128KB

            byte[] outPayload = new byte[readsize + 1];
            uint contextAttrib = 0;
            uint responseFlags = 0;
            int nSizeOfBuffer = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
            int res = 0;

            IntPtr ptrTSC = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));

            Exception ep = null;
            IntPtr ptrPayload = IntPtr.Zero;
            IntPtr ptrInBuffers = IntPtr.Zero;
            IntPtr ptrInDesc = IntPtr.Zero;
            IntPtr ptrOutDesc = IntPtr.Zero;
            IntPtr ptrOutBuffer = IntPtr.Zero;

            contextAttrib = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;


            try
            {
                int nPayload = 0;

                // start handshake
                res = (int)SspiNative.SEC_I_CONTINUE_NEEDED;

                while (res == (int)SspiNative.SEC_I_CONTINUE_NEEDED ||
                    res == unchecked((int)SspiNative.SEC_E_INCOMPLETE_MESSAGE) ||
                    res == unchecked((int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS))
                {

                    // Reads only when the buffer is empty or the last call needed more. New data
                    // is appended after what is already held.
                    if (nPayload == 0 || res == unchecked((int)SspiNative.SEC_E_INCOMPLETE_MESSAGE))
                    {
                        // Read from network
                        int size_read = ReceiveSocket(outPayload, nPayload, readsize - nPayload);
                        nPayload += size_read;
                    }

                    if (ptrPayload != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrPayload);
                        ptrPayload = IntPtr.Zero;
                    }

                    ptrPayload = Marshal.AllocHGlobal(nPayload);
                    Marshal.Copy(outPayload, 0, ptrPayload, nPayload);

                    // input buffers: received data and an empty buffer for extra data
                    SspiNative.SecBuffer inBuffer = new SspiNative.SecBuffer();

                    inBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
                    inBuffer.BufferPointer = ptrPayload;
                    inBuffer.BufferSize = (uint)nPayload;

                    if (ptrInBuffers != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrInBuffers);
                        ptrInBuffers = IntPtr.Zero;
                    }

                    // Input buffer 1 starts empty, and SSPI marks it as extra when the input held
                    // more than one handshake message.
                    ptrInBuffers = Marshal.AllocHGlobal(2 * nSizeOfBuffer);
                    Marshal.StructureToPtr(inBuffer, ptrInBuffers, deleteOld);

                    inBuffer = new SspiNative.SecBuffer();
                    inBuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
                    inBuffer.BufferPointer = IntPtr.Zero;
                    inBuffer.BufferSize = 0;
                    Marshal.StructureToPtr(inBuffer, IntPtr.Add(ptrInBuffers, nSizeOfBuffer), deleteOld);

                    SspiNative.SecBufferDesc inDesc;
                    inDesc = new SspiNative.SecBufferDesc();

                    inDesc.Count = 2;
                    inDesc.Buffers = ptrInBuffers;
                    inDesc.Version = SspiNative.SECBUFFER_VERSION;

                    if (ptrInDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrInDesc);
                        ptrInDesc = IntPtr.Zero;
                    }
                    ptrInDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                    Marshal.StructureToPtr(inDesc, ptrInDesc, deleteOld);

                    // output buffer
                    SspiNative.SecBufferDesc outDesc;
                    outDesc = new SspiNative.SecBufferDesc();

                    SspiNative.SecBuffer outBuffer;
                    outBuffer = new SspiNative.SecBuffer();
                    outBuffer.BufferSize = 0;
                    outBuffer.BufferPointer = IntPtr.Zero;
                    outBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;

                    if (ptrOutBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrOutBuffer);
                        ptrOutBuffer = IntPtr.Zero;
                    }
                    ptrOutBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
                    Marshal.StructureToPtr(outBuffer, ptrOutBuffer, deleteOld);

                    outDesc.Count = 1;
                    outDesc.Version = SspiNative.SECBUFFER_VERSION;
                    outDesc.Buffers = ptrOutBuffer;

                    if (ptrOutDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrOutDesc);
                        ptrOutDesc = IntPtr.Zero;
                    }

                    ptrOutDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                    Marshal.StructureToPtr(outDesc, ptrOutDesc, deleteOld);

                    IntPtr ptrContext = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
                    
                    // The current context handle is passed through native memory and read back
                    // afterwards, so m_contextHandle follows whatever SSPI wrote there.
                    Marshal.StructureToPtr(m_contextHandle, ptrContext, deleteOld);

                    SspiNative.SecurityHandle tempContext;
                    tempContext = new SspiNative.SecurityHandle();

                    res = SspiNative.InitializeSecurityContextW(
                        ref m_credentialHandle, ptrContext,
                        IntPtr.Zero,
                        contextAttrib, 0,
                        SspiNative.SECURITY_NATIVE_DREP,
                        ptrInDesc,
                        0,
                        ref tempContext,
                        ptrOutDesc, ref responseFlags, ptrTSC);

                    m_contextHandle = (SspiNative.SecurityHandle)Marshal.PtrToStructure(ptrContext, typeof(SspiNative.SecurityHandle));
                    Marshal.FreeHGlobal(ptrContext);

                    // Tokens are also sent after a failure that returned ISC_REQ_EXTENDED_ERROR,
                    // so the server receives the error message.
                    if (res == (int)SspiNative.SEC_E_OK || res == (int)SspiNative.SEC_I_CONTINUE_NEEDED ||
                        (res < 0 && (responseFlags & SspiNative.ISC_REQ_EXTENDED_ERROR) > 0))
                    {
                        outDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(ptrOutDesc, typeof(SspiNative.SecBufferDesc));
                        SspiNative.SecBuffer outToken = (SspiNative.SecBuffer)Marshal.PtrToStructure(outDesc.Buffers, typeof(SspiNative.SecBuffer));

                        if (outToken.BufferSize > 0 && outToken.BufferPointer != IntPtr.Zero)
                        {
                            byte[] tokenBytes = new byte[(int)outToken.BufferSize];

                            Marshal.Copy(outToken.BufferPointer, tokenBytes, 0, (int)outToken.BufferSize);

                            SspiNative.FreeContextBuffer(outToken.BufferPointer);

                            // send the handshake token to the server
                            SendSocket(tokenBytes, false);
                        }
                    }

                    // Incomplete-message skips the status handling and loops straight back to read
                    // more.
                    if (res != unchecked((int)SspiNative.SEC_E_INCOMPLETE_MESSAGE))
                    {
                        if (res == (int)SspiNative.SEC_E_OK)
                        {
                            // finished
                            m_contextCreated = true;

                            inDesc = (SspiNative.SecBufferDesc)
                                Marshal.PtrToStructure(ptrInDesc, typeof(SspiNative.SecBufferDesc));

                            IntPtr inBuffers = inDesc.Buffers;
                            inBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(IntPtr.Add(inBuffers, nSizeOfBuffer), typeof(SspiNative.SecBuffer));
                            if (inBuffer.BufferType == SspiNative.SECBUFFER_EXTRA && inBuffer.BufferSize > 0)
                            {
                                m_bufferRecv = new byte[(int)inBuffer.BufferSize];
                                // The extra bytes are the last BufferSize bytes of the input: with
                                // 1500 bytes held and 200 extra, these are bytes 1300 to 1499.
                                Buffer.BlockCopy(outPayload, (int)(nPayload - inBuffer.BufferSize), m_bufferRecv, 0, (int)inBuffer.BufferSize);
                            }
                            else
                            {
                                m_bufferRecv = new byte[0];
                            }

                            break; // OK
                        }

                        if (res < 0)
                        {
                            throw new Win32Exception(res);
                        }

                        // This status is treated as continue-needed without supplying a
                        // certificate. nPayload is unchanged, so the same input is processed
                        // again.
                        if (res == unchecked((int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS))
                        {
                            res = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
                        }
                        else
                        {
                            inDesc = (SspiNative.SecBufferDesc)
                                Marshal.PtrToStructure(ptrInDesc, typeof(SspiNative.SecBufferDesc));

                            IntPtr inBuffers = inDesc.Buffers;
                            inBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(IntPtr.Add(inBuffers, nSizeOfBuffer), typeof(SspiNative.SecBuffer));
                            if (inBuffer.BufferType == SspiNative.SECBUFFER_EXTRA && inBuffer.BufferSize > 0)
                            {
                                // keep the extra data for the next round
                                m_bufferRecv = new byte[(int)inBuffer.BufferSize];

                                Buffer.BlockCopy(outPayload, (int)(nPayload - inBuffer.BufferSize), m_bufferRecv, 0, (int)inBuffer.BufferSize);

                                // The unconsumed bytes move to the front of the buffer and become
                                // the next round's input. m_bufferRecv is emptied again because
                                // the handshake is not finished.
                                nPayload = (int)inBuffer.BufferSize;

                                Buffer.BlockCopy(m_bufferRecv, 0, outPayload, 0, (int)nPayload);

                                m_bufferRecv = new byte[0];

                            }
                            else
                            {
                                // All input was consumed, so the next round reads fresh data.
                                nPayload = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ep = err;
            }

            if (ptrPayload != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrPayload);
                ptrPayload = IntPtr.Zero;
            }

            if (ptrInBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrInBuffers);
                ptrInBuffers = IntPtr.Zero;
            }
            if (ptrInDesc != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrInDesc);
                ptrInDesc = IntPtr.Zero;
            }
            if (ptrOutDesc != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrOutDesc);
                ptrOutDesc = IntPtr.Zero;
            }
            if (ptrOutBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrOutBuffer);
                ptrOutBuffer = IntPtr.Zero;
            }

            if (ptrTSC != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrTSC);
                ptrTSC = IntPtr.Zero;
            }

            if (ep != null)
            {
                throw ep;
            }

            
        }

        //SMTP Pipelining
        bool m_pipelining = false;

        /// <summary>
        /// Timeout in seconds for each receive wait, measured from the start of that wait in
        /// ReceiveSocket and PeekUntil.
        /// </summary>
        private int m_timeout = 60;

        /// <summary>
        ///  The socket I/O connection timeout value.
        /// </summary>
        public int Timeout
        {
            get
            {
                return m_timeout;
            }
            set
            {
                m_timeout = value;
            }
        }

        /// <summary>
        /// Opens the TCP connection. It closes any previous session, starts a new transcript,
        /// resolves the name unless it is a literal IP address, and tries each resolved address in
        /// order. The connect runs asynchronously and is polled in 100 ms steps with OnIdle, whose
        /// cancel closes everything. Other failures move to the next address, and only the last is
        /// rethrown. OnConnected fires once connected.
        /// </summary>
        private void ConnectSocket(string svrName, int Port)
        {
            // close an old socket connection if existed
            Close();

            // Transcript, previous command and failed list start empty for every new connection.
            this.m_smtpConversation.Remove(0, this.m_smtpConversation.Length);
            m_previousCommand = "";
            this.m_recipientsFailed.Clear();

            CultureInfo objCI = new CultureInfo("en-US");
            string time1 = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", objCI);
            time1 = time1.Remove(time1.Length - 3, 1);

            this.m_smtpConversation.Append(String.Format("\r\n\r\n{0}\r\n", time1));
            this.m_smtpConversation.Append("Resolving server ...\r\n");
            this.m_smtpConversation.Append(this.m_server.ToConversationString());
            this.m_smtpConversation.Append("\r\n");
            this.WriteLog(this.m_smtpConversation.ToString());


            IPAddress IP = null;
            IPHostEntry temp = null;

            try
            {
                IP = IPAddress.Parse(svrName);
            }
            catch (Exception)
            {
                IP = null;
            }

            if (IP == null)
            {
                // Only a name that does not parse as an IP address is resolved, and every returned
                // address becomes a candidate.
                temp = System.Net.Dns.GetHostEntry(svrName);
            }

            int i = 0;
            int add_listsize = 1;
            if (temp != null)
            {
                add_listsize = temp.AddressList.Length;
            }

            for (i = 0; i < add_listsize; i++)
            {
                if (temp != null)
                {
                    IP = temp.AddressList[i];
                }
                try
                {
                    string str = String.Format("Create socket {0},{1},{2} ...\r\n",
                        IP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    this.m_smtpConversation.Append(str);
                    this.WriteLog(str);

                    m_socket = new Socket(IP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    // Binding happens only when the address families match; otherwise the system
                    // picks the local address.
                    if (m_bindEndPoint != null && m_bindEndPoint.AddressFamily == IP.AddressFamily)
                    {
                        m_socket.Bind(m_bindEndPoint);
                    }
                }
                catch (Exception ep1)
                {
                    string str = String.Format("{0}\r\n", ep1.Message);
                    this.m_smtpConversation.Append(str);
                    this.WriteLog(str);

                    if (i != add_listsize - 1)
                    {
                        continue;
                    }
                    throw ep1;
                }

                try
                {
                    this.m_smtpConversation.Append("Start to connecting ... \r\n");
                    this.WriteLog("Start to connecting ... \r\n");

                    String tempstr = String.Format("{0}, {1}\r\n", IP.ToString(), Port);
                    this.m_smtpConversation.Append(tempstr);
                    this.WriteLog(tempstr);

                    m_remoteEndPoint = new IPEndPoint(IP, Port);

                    // The connect is asynchronous so the wait can raise OnIdle and be cancelled.
                    IAsyncResult ar = m_socket.BeginConnect(m_remoteEndPoint, null, null);
                    while (!ar.AsyncWaitHandle.WaitOne(100, false))
                    {
                        if (OnIdle != null)
                        {
                            bool bCancel = false;
                            OnIdle(this, ref bCancel);
                            if (bCancel == true)
                            {
                                try
                                {
                                    Close();
                                }
                                catch (Exception)
                                {
                                }
                                throw new SmtpTerminatedException();
                            }
                        }
                    }

                    m_socket.EndConnect(ar);

                    this.m_smtpConversation.Append("Connected\r\n\r\n");
                    this.WriteLog("Connected\r\n\r\n");
                }
                catch (SmtpTerminatedException ep1)
                {
                    // A cancellation is not retried on the remaining addresses.
                    throw ep1;
                }
                catch (Exception ep)
                {
                    if (i != add_listsize - 1)
                    {
                        continue;
                    }
                    throw ep;
                }
                // Stops after the first address that connects.
                break;
            }

            // Raised once per connection, after the TCP connect and before any protocol data is
            // exchanged.
            if (OnConnected != null)
            {
                bool cancel = false;
                OnConnected(this, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }
        }
        
        /// <summary>
        /// Reads one complete SMTP reply. Lines are read until one has a space after its code, and
        /// "250-" lines count as continuations. For "250-host\r\n250-PIPELINING\r\n250 AUTH
        /// LOGIN\r\n", reply is "250" and reply_info holds all three lines. A line with neither "-"
        /// nor " " yields "500" with the raw text, so reply is never empty.
        /// </summary>
        private void ReceiveResponse(ref string reply, ref string reply_info)
        {
            // SMTP response must be code + space + description
            string response = "";
            reply = "";
            reply_info = "";


            while (true)
            {
                // Each pass appends at least one block ending in a line break and rescans all
                // lines from the top, skipping continuation lines already seen.
                response += ReceiveUtill("\n");
                string[] list = response.Split("\n".ToCharArray());

                foreach (string uline in list)
                {
                    string sline = uline.Trim("\r\n".ToCharArray());

                    if (sline.Length == 0)
                    {
                        continue;
                    }

                    // The first "-" or space decides, and the code is everything before it.
                    int spa = sline.IndexOfAny("- ".ToCharArray());

                    // a line without separator is not a regular response
                    if(spa == -1)
                    {
                        reply = "500";
                        reply_info = response;
                        return;
                    }
                    if (sline[spa] == ' ')
                    {
                        reply = sline.Substring(0, spa);
                        if (reply.Length == 0)
                        {
                            reply = "500";
                        }
                        reply_info = response;
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Send data to mail server
        /// </summary>
        /// <param name="data"></param>
        public void Send(string data)
        {
            // Encoding.ASCII replaces characters outside ASCII with '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(data);

            Send(bytes);
        }

        /// <summary>
        /// Send data to mail server. Data longer than the buffer size is
        ///  split to few packages.
        /// </summary>
        public void Send(byte[] data)
        {
            
            // Splits data into chunks of 8191 bytes, or 16380 when secure, and passes each to
            // SendRaw. During the body the last chunk gets "\r\n.\r\n" appended. nSize is reduced
            // by the chunk plus those 5 bytes, so it drops below zero and the loop ends. A
            // 20000-byte body in clear goes out as 8191, 8191 and 3618 + 5 bytes.
            int nCurrent = 0;
            int nSize = data.Length;

            int line_buff = LineBufferSize;
            if (m_secure)
            {
                line_buff = 16380;
            }
            int nCount = 0;

            while (nSize > 0)
            {
                if (nSize > line_buff)
                {
                    nCount = line_buff;
                }
                else
                {
                    nCount = nSize;
                }

                const string s_cmdSendDataEnd = "\r\n.\r\n";

                // nSize <= nCount identifies the final chunk of the body.
                if (m_sendingDataStream && nSize <= nCount)
                {
                    // last package of the data stream: append \r\n.\r\n
                    byte[] tempbuf = new byte[5] {0x0D, 0x0A, 0x2E, 0x0D, 0x0A};

                    byte[] tempSrc = new byte[nCount + 5];
                    Buffer.BlockCopy(data, nCurrent, tempSrc, 0, nCount);
                    Buffer.BlockCopy(tempbuf, 0, tempSrc, nCount, tempbuf.Length);

                    SendRaw(tempSrc);

                    nCurrent += tempSrc.Length;
                    nSize -= tempSrc.Length;

                    // the data stream is not written into the log, only the terminator
                    m_smtpConversation.Append(s_cmdSendDataEnd);
                    WriteLog(s_cmdSendDataEnd);

                    // OnSendCommand sees only the 5 terminator bytes, with dataStream false,
                    // marking the end of the body.
                    if (OnSendCommand != null)
                    {
                        bool cancel = false;
                        OnSendCommand(this, tempbuf, false, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                }
                else
                {
                    byte[] tempSrc = new byte[nCount];
                    Buffer.BlockCopy(data, nCurrent, tempSrc, 0, nCount);
                    SendRaw(tempSrc);

                    nCurrent += tempSrc.Length;
                    nSize -= tempSrc.Length;
                }
            }
        }

        /// <summary>
        /// Plain sessions write straight to the socket with logging. Secure sessions encrypt first,
        /// and EncryptAndSend does the logging.
        /// </summary>
        private void SendRaw(byte[] data)
        {
            if (!m_secure)
            {
                SendSocket(data, true);
            }
            else
            {
                EncryptAndSend(data);
            }
        }

        /// <summary>
        /// Writes bytes to the socket in pieces of at most 8191. waitconfirm true marks SMTP
        /// plaintext, which is logged (unless it is body or credentials), reported to OnSendCommand
        /// and counted for body progress. waitconfirm false marks proxy requests, handshake tokens
        /// and TLS records, which skip all that. For records sent during the body, only OnIdle
        /// fires here, because EncryptAndSend reports progress.
        /// </summary>
        private void SendSocket(byte[] data, bool waitconfirm)
        {
            int nCurrent = 0;
            int nRemain = data.Length;

            const int nMaxRemainSize = 8191;

            int nCount = 0;

            int respcount = 0;

            while (nRemain > 0)
            {
                if (nRemain > nMaxRemainSize)
                {
                    nCount = nMaxRemainSize;
                }
                else
                {
                    nCount = nRemain;
                }

                if (!m_sendingDataStream && !m_hideCredentials)
                {
                    if (waitconfirm)
                    {
                        string strTemp = System.Text.Encoding.Default.GetString(data, nCurrent, nCount);
                        m_smtpConversation.Append(strTemp);
                        WriteLog(strTemp);
                    }
                }

                // fire OnSendCommand event
                if (OnSendCommand != null)
                {
                    if (waitconfirm)
                    {
                        byte[] tempbuf = new byte[nCount];
                        Buffer.BlockCopy(data, nCurrent, tempbuf, 0, nCount);
                        
                        bool cancel = false;
                        OnSendCommand(this, tempbuf, m_sendingDataStream, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                // Socket.Send may accept fewer bytes than offered, so the loop advances by its
                // result.
                int n = m_socket.Send(data, nCurrent, nCount, SocketFlags.None);

                if (OnSendingDataStream != null && waitconfirm != false && m_sendingDataStream)
                {
                    m_sentBytes += n;
                    // The clamp keeps progress at the total once the terminator's 5 bytes are
                    // counted: 20005 sent of 20000 is reported as 20000.
                    if (m_sentBytes >= m_totalBytes)
                    {
                        m_sentBytes = m_totalBytes;
                    }

                    bool cancel = false;
                    OnSendingDataStream(this, m_sentBytes, m_totalBytes, ref cancel);
                    if (cancel == true)
                    {
                        throw new SmtpTerminatedException();
                    }
                }
                else if(OnSendingDataStream != null && m_sendingDataStream && !waitconfirm)
                {
                    if (OnIdle != null)
                    {
                        bool bCancel = false;
                        OnIdle(this, ref bCancel);
                        if (bCancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                }

                // To make UI responsive during mail uploading
                respcount++;
                // Every 11th piece also raises OnIdle, so the application can respond or cancel
                // during long uploads.
                if (respcount > 10)
                {
                    // fire OnIdle event
                    if (OnIdle != null)
                    {
                        bool cancel = false;
                        OnIdle(this, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                    respcount = 0;
                }


                nCurrent += n;
                nRemain -= n;

            }

        }

        /// <summary>
        /// Returns the next block of received data, decrypted when secure. Bytes left over from the
        /// previous TLS record are decrypted first without reading the socket; if Decrypt needs
        /// more, the loop reads and appends after the bytes held. In clear, one socket read is
        /// returned as it is. The block is added to the transcript and the log and reported to
        /// OnReceiveResponse.
        /// </summary>
        private byte[] ReceiveData()
        {
            int msgsize = 131072; //128KB

            byte[] response = new byte[msgsize + 1];

            int startIndex = 0;
            int receiveCount = 0;

            byte[] rawData = new byte[0];
            bool bEnd = true;

            do
            {
                bEnd = true;

                // m_bufferRecv holds the data left over from the last TLS record
                if (m_secure && m_bufferRecv.Length > 0)
                {
                    startIndex = m_bufferRecv.Length;
                    receiveCount = m_bufferRecv.Length;
                    Buffer.BlockCopy(m_bufferRecv, 0, response, 0, receiveCount);
                    m_bufferRecv = new byte[0];
                    bEnd = false;
                }

                int nCount = 0;
                if (bEnd)
                {
                    // Reads at most what still fits in the 128 KB buffer.
                    nCount = ReceiveSocket(response, startIndex, msgsize - receiveCount);
                    startIndex += nCount;
                    receiveCount += nCount;
                }
                else
                {
                    bEnd = true;
                }

                if (m_secure)
                {
                    rawData = Decrypt(response, receiveCount);
                }
                else
                {
                    // ReceiveSocket never returns zero, so in clear mode one pass ends the loop.
                    rawData = new byte[nCount];
                    Buffer.BlockCopy(response, 0, rawData, 0, nCount);
                }
            }
            while (rawData.Length <= 0);

            // Tell application the received the response.
            string strTemp = System.Text.Encoding.Default.GetString(rawData, 0, rawData.Length);
            m_smtpConversation.Append(strTemp);
            WriteLog(strTemp);

            if (OnReceiveResponse != null)
            {
                bool cancel = false;
                OnReceiveResponse(this, rawData, ref cancel);
                if (cancel == true)
                {
                    throw new SmtpTerminatedException();
                }
            }

            return rawData;
        }

        /// <summary>
        /// Waits until the socket is readable, polling in 100-microsecond steps and raising OnIdle
        /// while idle, then performs one Receive. The wait fails after Timeout seconds from its
        /// start.
        /// </summary>
        private int ReceiveSocket(byte[] data, int start, int length)
        {
            DateTime signal_time = System.DateTime.Now;
            int receiveBytes = 0;

            while (true)
            {
                DateTime lastDate = System.DateTime.Now;
                long nDiffSec = (lastDate.Ticks - signal_time.Ticks) / 10000000L;

                if (nDiffSec > m_timeout)
                {
                    throw new SocketException(10060);
                }

                if (!m_socket.Poll(100, SelectMode.SelectRead))
                {
                    if (OnIdle != null)
                    {
                        bool cancel = false;
                        OnIdle(this, ref cancel);
                        if (cancel == true)
                        {
                            throw new SmtpTerminatedException();
                        }
                    }
                    continue;
                }
                else
                {
                    break;
                }
            }


            receiveBytes = m_socket.Receive(data, start, length, SocketFlags.None);

            // Shutdown (both) called
            if (receiveBytes == 0)
            {
                // A receive of zero bytes after the socket reported readable means the peer closed
                // the connection, and it becomes a SocketException.
                throw new SocketException(10064);
            }

            if (receiveBytes < 0)
            {
                throw new SocketException(10060);
            }

            return receiveBytes;
        }

        /// <summary>
        /// Receives data until it ends with the terminator.
        /// </summary>
        public string ReceiveUtill(string terminator)
        {
            // Collects blocks from ReceiveData until a block's own text ends with terminator. Only
            // the latest block is checked, and it must be longer than the terminator itself. The
            // ASCII text of all blocks is returned.
            StringBuilder sb = new StringBuilder();

            while (true)
            {
                byte[] rawData = ReceiveData();

                string strTemp = Encoding.ASCII.GetString(rawData, 0, rawData.Length);                
                sb.Append(strTemp);

                if (strTemp.Length > terminator.Length)
                {
                    string tempstr = strTemp.Substring(strTemp.Length - terminator.Length);
                    if (string.Compare(tempstr, terminator) == 0)
                    {
                        break;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Closes the connection and releases the security context.
        /// </summary>
        public void Close()
        {

            // Deletes the TLS context, frees the credential handle, clears the secure flag, then
            // shuts down and closes the socket. Errors are swallowed. After a completed close, a
            // second call finds the flags cleared and the socket null, and does nothing.
            try
            {
                if (m_contextCreated == true)
                {
                    SspiNative.DeleteSecurityContext(ref m_contextHandle);
                    m_contextHandle.LowerHandle = IntPtr.Zero;
                    m_contextHandle.UpperHandle = IntPtr.Zero;
                    m_contextCreated = false;
                }

                if (m_credentialAcquired == true)
                {
                    SspiNative.FreeCredentialsHandle(ref m_credentialHandle);
                    m_credentialHandle.LowerHandle = IntPtr.Zero;
                    m_credentialHandle.UpperHandle = IntPtr.Zero;
                    m_credentialAcquired = false;
                }

                m_secure = false;

                if (m_socket != null)
                {
                    m_socket.Shutdown(SocketShutdown.Both);
                    m_socket.Close();
                    m_socket = null;
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shuts down the socket connection.
        /// </summary>
        public void Shutdown()
        {
            // Stops both directions of the socket without closing it or releasing SSPI handles.
            // EndSendMail and EndTestRecipients call it on a worker client that is still running.
            try
            {
                if (m_socket != null)
                {
                    m_socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// SmtpClient Asynchronous test recipients function.
        /// </summary>
        /// <param name="server">The server you want to send on.</param>
        /// <param name="mail">The e-maill you want to send.</param>
        /// <param name="callback">The AsyncCallback delegate.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        public SmtpClientAsyncResult BeginTestRecipients(SmtpServer server, SmtpMail mail, 
            AsyncCallback callback, Object state)
        {
            // Runs a recipient test on a background thread. The result object owns its own
            // SmtpClient, m_smtp, which receives a snapshot of this client's handlers and
            // settings, so handlers added here later are not copied. The body is null, so the
            // worker stops after RCPT TO. Events raised by m_smtp name m_smtp as sender.
            ServerProtocol protocol = ServerProtocol.SMTP;

            if (server != null)
            {
                protocol = server.Protocol;
            }

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                throw new Exception("Exchange Web Service does not support this method!");
            }

            if (protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new Exception("Exchange WebDav does not support this method!");
            }

            SmtpClientAsyncResult r = new SmtpClientAsyncResult(null, mail.From, mail.Recipients, server, callback, state);
            r.m_smtp.LogFileName = LogFileName;            
            r.m_smtp.OnAuthorized = OnAuthorized;
            r.m_smtp.OnConnected = OnConnected;
            r.m_smtp.OnIdle = OnIdle;
            r.m_smtp.OnQuit = OnQuit;
            r.m_smtp.OnRcptToError = OnRcptToError;
            r.m_smtp.OnReceiveResponse = OnReceiveResponse;
            r.m_smtp.OnSecuring = OnSecuring;
            r.m_smtp.OnSendCommand = OnSendCommand;
            r.m_smtp.OnSendingDataStream = OnSendingDataStream;
            r.m_smtp.RcptToErrorContinue= RcptToErrorContinue;
            r.m_smtp.Timeout = Timeout;
            r.m_smtp.Tag = Tag;
            r.m_smtp.DnsServerIP = DnsServerIP;
            r.m_smtp.BindEndPoint = BindEndPoint;
            
            // Start the asynchronous operation.
            Thread rt = new Thread(new ThreadStart(r.ThreadProc));
            // A background thread does not keep the process alive if the application exits first.
            rt.IsBackground = true;
            rt.Start();
            return r;
        }

        /// <summary>
        /// SmtpClient Asynchronous Send mail to recipients for raw data message.
        /// </summary>
        /// <param name="server">The SMTP server you want to send on.</param>
        /// <param name="mail">MIME RAW data</param>
        /// <param name="from">Send sender address</param>
        /// <param name="recipients">Recipients addresses</param>
        /// <param name="callback">The AsyncCallback delegate.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        public SmtpClientAsyncResult BeginSendRawMail(SmtpServer server, byte[] mail, MailAddress from, 
            AddressCollection recipients, AsyncCallback callback, Object state)
        {
            SmtpClientAsyncResult r = new SmtpClientAsyncResult(mail, from, recipients, server, callback, state);
            // m_rawMode marks the bytes as a raw message for the worker.
            r.m_rawMode = true;
            r.m_smtp.LogFileName = LogFileName;
            r.m_smtp.OnAuthorized = OnAuthorized;
            r.m_smtp.OnConnected = OnConnected;
            r.m_smtp.OnIdle = OnIdle;
            r.m_smtp.OnQuit = OnQuit;
            r.m_smtp.OnRcptToError = OnRcptToError;
            r.m_smtp.OnReceiveResponse = OnReceiveResponse;
            r.m_smtp.OnSecuring = OnSecuring;
            r.m_smtp.OnSendCommand = OnSendCommand;
            r.m_smtp.OnSendingDataStream = OnSendingDataStream;
            r.m_smtp.RcptToErrorContinue = RcptToErrorContinue;
            r.m_smtp.Timeout = Timeout;
            r.m_smtp.Tag = Tag;
            r.m_smtp.DnsServerIP = DnsServerIP;
            r.m_smtp.BindEndPoint = BindEndPoint;

            // Start the asynchronous operation.
            Thread rt = new Thread(new ThreadStart(r.ThreadProc));
            rt.IsBackground = true;
            rt.Start();
            return r;
        }

        /// <summary>
        /// SmtpClient Asynchronous Send e-mail function.
        /// </summary>
        /// <param name="server">The server you want to send on.</param>
        /// <param name="mail">The e-maill you want to send.</param>
        /// <param name="callback">The AsyncCallback delegate.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        public SmtpClientAsyncResult BeginSendMail(SmtpServer server, SmtpMail mail, 
            AsyncCallback callback, Object state)
        {
            ServerProtocol protocol = ServerProtocol.SMTP;

            if (server != null)
            {
                protocol = server.Protocol;
            }

            // The mail is encoded for the server's protocol on the calling thread. ReturnPath,
            // when set, becomes the envelope sender, and the mail's delivery-notification setting
            // goes onto the result's server.
            SmtpClientAsyncResult r = new SmtpClientAsyncResult(mail.GetEncodedContent(protocol), 
                (mail.ReturnPath.Address.Length == 0) ? mail.From: mail.ReturnPath,
                mail.Recipients, server, callback, state);
            r.m_server.DeliveryNotification = mail.DeliveryNotification;
            r.m_smtp.LogFileName = LogFileName;
            r.m_smtp.OnAuthorized = OnAuthorized;
            r.m_smtp.OnConnected = OnConnected;
            r.m_smtp.OnIdle = OnIdle;
            r.m_smtp.OnQuit = OnQuit;
            r.m_smtp.OnRcptToError = OnRcptToError;
            r.m_smtp.OnReceiveResponse = OnReceiveResponse;
            r.m_smtp.OnSecuring = OnSecuring;
            r.m_smtp.OnSendCommand = OnSendCommand;
            r.m_smtp.OnSendingDataStream = OnSendingDataStream;
            r.m_smtp.RcptToErrorContinue = RcptToErrorContinue;
            r.m_smtp.Timeout = Timeout;
            r.m_smtp.Tag = Tag;
            r.m_smtp.DnsServerIP = DnsServerIP;
            r.m_smtp.BindEndPoint = BindEndPoint;

            // Start the asynchronous operation.
            Thread rt = new Thread(new ThreadStart(r.ThreadProc));
            rt.IsBackground = true;
            rt.Start();
            return r;
        }

        /// <summary>
        /// SmtpClient class EndSendMail.
        /// Result is in 'SmtpClientAsyncResult' object
        /// Call in a callback only.
        /// </summary>
        public void EndSendMail(SmtpClientAsyncResult ar)
        {
            // If the operation is still running, the worker's socket is shut down repeatedly while
            // waiting in 100 ms steps, giving up after about ten seconds, and
            // InvalidOperationException is thrown either way. If it has completed, a stored worker
            // exception is rethrown.
            if (!ar.IsCompleted)
            {
                ar.m_smtp.Shutdown();

                int count = 0;

                while (!ar.AsyncWaitHandle.WaitOne(100, false))
                {
                    ar.m_smtp.Shutdown();
                    if (count++ > 100)
                    {
                        break;
                    }
                }
                
                throw new InvalidOperationException();
            }

            if (ar.m_ep != null)
            {
                throw ar.m_ep;
            }
        }

        /// <summary>
        /// SmtpClient class EndTestRecipients.
        /// Result is in 'SmtpClientAsyncResult' object
        /// Call in a callback only.
        /// </summary>
        public void EndTestRecipients(SmtpClientAsyncResult ar)
        {
            // Unlike EndSendMail it does not wait: a running test gets its socket shut down and
            // InvalidOperationException is thrown at once.
            if (!ar.IsCompleted)
            {
                ar.m_smtp.Shutdown();
                throw new InvalidOperationException();
            }

            if (ar.m_ep != null)
            {
                throw ar.m_ep;
            }
        }

        /// <summary>
        /// Accepts a certificate only when no policy error was reported; the WebDAV and SOAP
        /// callbacks below apply the same rule.
        /// </summary>
        private static bool OwaCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        private static bool DavCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        private static bool EwsCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }
	}
}
