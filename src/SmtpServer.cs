using System;
using System.Text;

namespace EASendMail
{
/// <summary>
/// SmtpServer Configuration
/// </summary>
public sealed class SmtpServer
{
    /// <summary>
    /// Constructor by SMTP server address
    /// </summary>
    /// <param name="server">SMTP server address</param>
    public SmtpServer(String server)
	{		
        // Text after the last space is taken as the port: "mail.example.com 587" gives Server
        // "mail.example.com" and Port 587. A null argument throws NullReferenceException here.
        int pos = server.LastIndexOf(" ");
        if (pos != -1)
        {
            Server = server.Substring(0, pos).Trim();

            // A trailing part that is not a number leaves Port at 25 but is still cut off Server:
            // "host " gives Server "host" and Port 25, and "host abc" gives Server "host". A
            // parsed 0 becomes 25 through the Port setter.
            try
            {
                Port = int.Parse(server.Substring(pos + 1).Trim());
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // With no space the whole text is the address, kept untrimmed, and Port stays 25.
            Server = server;
        }
	}

    /// <summary>
    /// Construct SmtpServer 
    /// </summary>
    /// <param name="server">SMTP server address</param>
    /// <param name="port">SMTP server port</param>
    public SmtpServer(String server, int port)
	{	
		Server = server;
        Port = port;
	}

    /// <summary>
    /// Implicit convert string to SmtpServer
    /// </summary>
    /// <param name="v">SMTP server address</param>
    /// <returns>SmtpServer instance</returns>
    public static implicit operator SmtpServer(String v)
    {
        // Goes through the one-argument constructor, so assigning a string such as "host 587" to
        // an SmtpServer sets the port as well.
        SmtpServer ss = new SmtpServer(v);
        return ss;
    }

    private bool m_EHLO = false;
    /// <summary>
    /// Always use EHLO as HELO command.
    /// </summary>
    public bool EHLO
    {
        get
        {
            return m_EHLO;
        }
        set
        {
            m_EHLO = value;
        }
    }

    private bool m_PIPELINING = false;
    /// <summary>
    /// Try ESTMP PIPELINING command to send message recipients
    /// </summary>
    public bool PIPELINING
    {
        get
        {
            return m_PIPELINING;
        }
        set
        {
            m_PIPELINING = value;
        }
    }

    private String m_SocksProxyServer = "";
    /// <summary>
    /// Specify Socks Proxy Server Address
    /// </summary>
    public String SocksProxyServer
    {
        get
        {
            return m_SocksProxyServer;
        }
        set
        {
            // Null is stored as an empty string here and in every other string setter, so these
            // properties never return null and the Length checks below need no null test.
            m_SocksProxyServer = (value == null) ? "" : value;
        }
    }

    private String m_SocksProxyUser = "";
    /// <summary>
    /// The user's name to authenticate proxy server
    /// </summary>
    public String SocksProxyUser
    {
        get
        {
            return m_SocksProxyUser;
        }
        set
        {
            m_SocksProxyUser = (value == null) ? "" : value;
        }
    }

    private String m_SocksProxyPassword = "";
    /// <summary>
    /// The password user used to log on proxy server
    /// </summary>
    public String SocksProxyPassword
    {
        get
        {
            return m_SocksProxyPassword;
        }
        set
        {
            m_SocksProxyPassword = (value == null) ? "" : value;
        }
    }

    private SocksProxyProtocol m_ProxyProtocol = SocksProxyProtocol.Socks5;
    /// <summary>
    /// The protocol type of socks proxy
    /// </summary>
    public SocksProxyProtocol ProxyProtocol
    {
        get
        {
            return m_ProxyProtocol;
        }
        set
        {
            m_ProxyProtocol = value;
        }
    }

    private int m_SocksProxyPort = 1080;
    /// <summary>
    /// The port number of socks proxy server
    /// </summary>
    public int SocksProxyPort
    {
        get
        {
            return m_SocksProxyPort;
        }
        set
        {
            m_SocksProxyPort = value;
        }
    }

    private String m_Server = "";
    /// <summary>
    /// SMTP Server address
    /// </summary>
    public String Server
    {
        get
        {
            return m_Server;
        }
        set
        {
            m_Server = (value == null) ? "" : value;
        }
    }

    private UInt16 m_CodePage = 0; //MXPreference
    /// <summary>
    /// MX Record Preference
    /// </summary>
    public UInt16 MXPreference
    {
        get
        {
            return m_CodePage;
        }
        set
        {
            m_CodePage = value;
        }
    }

    private int m_Port = 25;
    /// <summary>
    /// SMTP Server Port
    /// </summary>
    public int Port
    {
        get
        {
            return m_Port;
        }
        set
        {
            // 0 stands for the default, so Port never reads 0; any other value is kept as given.
            m_Port = (value == 0) ? 25 : value;
        }
    }

    private SmtpConnectType m_SmtpConnectType = SmtpConnectType.ConnectNormal;
    /// <summary>
    /// Connection type with smtp server
    /// </summary>
    public SmtpConnectType ConnectType
    {
        get
        {
            return m_SmtpConnectType;
        }
        set
        {
            m_SmtpConnectType = value;
        }
    }

    private DeliveryNotificationOptions m_NotifyOptions;
    /// <summary>
    /// Request SMTP Server for DSN(Delivery Status Notification) when sending email
    /// </summary>
    public DeliveryNotificationOptions DeliveryNotification
    {
        get
        {
            return m_NotifyOptions;
        }
        set
        {
            m_NotifyOptions = value;
        }
    }

    private SmtpAuthType m_SmtpAuthType = SmtpAuthType.AuthNone;
    /// <summary>
    /// Authentication method with smtp server
    /// </summary>
    public SmtpAuthType AuthType
    {
        get
        {
            return m_SmtpAuthType;
        }
        set
        {
                m_SmtpAuthType = value;
        }
    }

    private String m_User = "";
    /// <summary>
    /// Credential User used to logon smtp server
    /// </summary>
    public String User
    {
        get
        {
            return m_User;
        }
        set
        {
            m_User = (value == null) ? "" : value;
        }
    }

    private String m_Alias = "";
    /// <summary>
    /// Used to represent User
    /// </summary>
    public String Alias
    {
        get
        {
            return m_Alias;
        }
        set
        {
            m_Alias = (value == null) ? "" : value;
        }
    }

    private String m_Drafts = "drafts";
    /// <summary>
    /// IMAP store drafts folder
    /// </summary>
    public String Drafts
    {
        get
        {
            return m_Drafts;
        }
        set
        {
            m_Drafts = (value == null) ? "" : value;
        }
    }

    private String m_Password = "";
    /// <summary>
    /// Credential Password used to logon smtp server
    /// </summary>
    public String Password
    {
        get
        {
            return m_Password;
        }
        set
        {
            m_Password = (value == null) ? "" : value;
        }
    }

    /// <summary>
    /// Computed once for each new instance; setting null later gives an empty string, not this
    /// default.
    /// </summary>
    private String m_HeloDomain = MimeCodec.GetLocalHostDomain();
    /// <summary>
    /// Override the default helo domain send to smtp server
    /// </summary>
    public String HeloDomain
    {
        get
        {
            return m_HeloDomain;
        }
        set
        {
            m_HeloDomain = (value == null) ? "" : value;
        }
    }


    private String m_MailFrom = "";
    /// <summary>
    /// MAIL FROM: xxxx
    /// </summary>
    public String MailFrom
    {
        get
        {
            return m_MailFrom;
        }
        set
        {
            m_MailFrom = (value == null) ? "" : value;
        }
    }

    /// <summary>
    /// Create a new instance of SmtpServer object from a exist SmtpServer
    /// </summary>
    /// <returns></returns>
    public SmtpServer Copy()
    {
        // Every settable property is copied below; a property added to the class must be added
        // here too, or copies fall back to its default.
        SmtpServer ss = new SmtpServer(Server);
        ss.User = User;
        // Port is set after construction, so it replaces whatever the constructor parsed from
        // Server.
        ss.Port = Port;
        ss.Password = Password;
        ss.MailFrom = MailFrom;
        ss.ConnectType = ConnectType;
        ss.AuthType = AuthType;
        ss.EHLO = EHLO;
        ss.MXPreference = MXPreference;
        ss.HeloDomain = HeloDomain;
        ss.SocksProxyServer = SocksProxyServer;
        ss.SocksProxyPort = SocksProxyPort;
        ss.SocksProxyUser = SocksProxyUser;
        ss.SocksProxyPassword = SocksProxyPassword;
        ss.ProxyProtocol = ProxyProtocol;
        ss.DeliveryNotification = DeliveryNotification;
        ss.Protocol = Protocol;
        ss.Alias = Alias;
        ss.Drafts = Drafts;
        ss.PIPELINING = PIPELINING;
        return ss;
    }

    private ServerProtocol m_Protocol = ServerProtocol.SMTP;
    /// <summary>
    /// Server protocol
    /// </summary>
    public ServerProtocol Protocol
    {
        get
        {
            return m_Protocol;
        }
        set
        {
            m_Protocol = value;
        }
    }

    /// <summary>
    /// Return a string to display conversation records
    /// </summary>
    /// <returns></returns>
    public String ToConversationString()
    {
        StringBuilder sb = new StringBuilder();

        // One "Name: value" line per setting, each ended with CRLF.
        sb.Append(string.Format("Server: {0}\r\n", Server));
        sb.Append(string.Format("Port: {0}\r\n", Port));
        sb.Append(string.Format("ConnectType: {0}\r\n", ConnectType));
        sb.Append(string.Format("Protocol: {0}\r\n", Protocol));
        sb.Append(string.Format("AuthType: {0}\r\n", AuthType));
        sb.Append(string.Format("User: {0}\r\n", User));
        sb.Append(string.Format("Alias: {0}\r\n", Alias));
        sb.Append(string.Format("Drafts: {0}\r\n", Drafts));
        // Passwords are masked; an empty one prints as empty, so the record still shows whether
        // one was set.
        sb.Append(string.Format("Password: {0}\r\n", (Password.Length > 0) ? "******" : ""));
        sb.Append(string.Format("EHLO: {0}\r\n", EHLO));
        sb.Append(string.Format("PIPELINING: {0}\r\n", PIPELINING));
        sb.Append(string.Format("HeloDomain: {0}\r\n", HeloDomain));
        sb.Append(string.Format("MailFrom: {0}\r\n", MailFrom));
        sb.Append(string.Format("SocksProxyServer: {0}\r\n", SocksProxyServer));
        sb.Append(string.Format("SocksProxyPort: {0}\r\n", SocksProxyPort));
        sb.Append(string.Format("SocksProxyUser: {0}\r\n", SocksProxyUser));
        sb.Append(string.Format("SocksProxyPassword: {0}\r\n", (SocksProxyPassword.Length > 0) ? "******" : ""));
        sb.Append(string.Format("ProxyProtocol: {0}\r\n", ProxyProtocol));

        return sb.ToString();
    }


    /// <summary>
    /// Validate parameters
    /// </summary>
    public void Validate()
    {
        // Only the two Exchange protocols are checked; any other protocol passes, even with an
        // empty Server.
        if ( m_Protocol == ServerProtocol.ExchangeWebDav )
        {
            if (Server.Length == 0)
            {
                throw new Exception("Server Address for Exchange WebDav is required!");
            }
            // Both user and password must be non-empty; with either missing a plain Exception is
            // thrown.
            if (User.Length == 0 || Password.Length == 0)
            {
                throw new Exception("User and Password for Exchange WebDav is required!");
            }    
        }
        else if (Protocol == ServerProtocol.ExchangeEWS)
        {
            if (Server.Length == 0)
            {
                throw new Exception("Server Address for Exchange Web Service is required!");
            }
            if (User.Length == 0 || Password.Length == 0)
            {
                throw new Exception("User and Password for Exchange Web Service is required!");
            }    
        }
    }
}

}
