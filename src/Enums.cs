using System;

namespace EASendMail
{
    /// <summary>
    /// The protocol of the proxy server.
    /// </summary>
    public enum SocksProxyProtocol
    {
        /// <summary>
        /// SOCKS4 proxy.
        /// </summary>
        Socks4,
        /// <summary>
        /// SOCKS5 proxy.
        /// </summary>
        Socks5,
        /// <summary>
        /// HTTP proxy with the CONNECT method.
        /// </summary>
        Http
    }

    /// <summary>
    /// How the connection with the SMTP server is secured.
    /// </summary>
    public enum SmtpConnectType
    {
        /// <summary>
        /// Plain connection.
        /// </summary>
        ConnectNormal,
        /// <summary>
        /// STARTTLS on ports 25 and 587, direct SSL on the other ports.
        /// </summary>
        ConnectSSLAuto,
        /// <summary>
        /// STARTTLS after the greeting.
        /// </summary>
        ConnectSTARTTLS,
        /// <summary>
        /// SSL from the first byte.
        /// </summary>
        ConnectDirectSSL
    }

    /// <summary>
    /// The authentication mechanism used with the SMTP server.
    /// </summary>
    public enum SmtpAuthType
    {
        /// <summary>
        /// No authentication.
        /// </summary>
        AuthNone,
        /// <summary>
        /// The first mechanism the server offers.
        /// </summary>
        AuthAuto,
        /// <summary>
        /// AUTH LOGIN.
        /// </summary>
        AuthLogin,
        /// <summary>
        /// AUTH CRAM-MD5.
        /// </summary>
        AuthCRAM5,
        /// <summary>
        /// AUTH NTLM.
        /// </summary>
        AuthNTLM,
        /// <summary>
        /// AUTH PLAIN.
        /// </summary>
        AuthPlain,
        /// <summary>
        /// AUTH MSN.
        /// </summary>
        AuthMSN
    }

    /// <summary>
    /// The protocol used to submit the mail.
    /// </summary>
    public enum ServerProtocol
    {
        /// <summary>
        /// SMTP.
        /// </summary>
        SMTP,
        /// <summary>
        /// Exchange Web Service.
        /// </summary>
        ExchangeEWS,
        /// <summary>
        /// Exchange WebDAV.
        /// </summary>
        ExchangeWebDav
    }

    /// <summary>
    /// Delivery status notification options.
    /// </summary>
    [Flags]
    public enum DeliveryNotificationOptions
    {
        /// <summary>
        /// No notification requested.
        /// </summary>
        None = 0,
        /// <summary>
        /// Notify on successful delivery.
        /// </summary>
        OnSuccess = 1,
        /// <summary>
        /// Notify on failed delivery.
        /// </summary>
        OnFailure = 2,
        /// <summary>
        /// Notify on delayed delivery.
        /// </summary>
        Delay = 4,
        /// <summary>
        /// Never notify.
        /// </summary>
        Never = 0x8000000
    }

    /// <summary>
    /// The style of the Message-ID and the boundaries.
    /// </summary>
    public enum MailStyle
    {
        /// <summary>
        /// Default style.
        /// </summary>
        Default,
        /// <summary>
        /// Outlook Express style.
        /// </summary>
        OutlookExpressStyle,
        /// <summary>
        /// Outlook style.
        /// </summary>
        OutlookStyle
    }

    /// <summary>
    /// Content-Transfer-Encoding of a part.
    /// </summary>
    public enum TransferEncodingType
    {
        /// <summary>
        /// 7bit.
        /// </summary>
        Encoding7bit,
        /// <summary>
        /// base64.
        /// </summary>
        EncodingBase64,
        /// <summary>
        /// quoted-printable.
        /// </summary>
        EncodingQuotedPrintable,
        /// <summary>
        /// 8bit.
        /// </summary>
        Encoding8bit,
        /// <summary>
        /// 8bit without line wrapping.
        /// </summary>
        Encoding8bitNoWrap
    }

    /// <summary>
    /// Where quoted-printable text is used.
    /// </summary>
    public enum QuotedPrintableEncodingType
    {
        /// <summary>
        /// A body part.
        /// </summary>
        EncodingDefault,
        /// <summary>
        /// A header value (RFC 2047).
        /// </summary>
        EncodingHeader
    }

    /// <summary>
    /// How non-ASCII header values are encoded.
    /// </summary>
    public enum HeaderEncodingType
    {
        /// <summary>
        /// Chosen by the value.
        /// </summary>
        EncodingDefault,
        /// <summary>
        /// Not encoded.
        /// </summary>
        EncodingNone,
        /// <summary>
        /// RFC 2047 B encoding.
        /// </summary>
        EncodingBase64,
        /// <summary>
        /// Unicode RFC 2047 B encoding.
        /// </summary>
        EncodingUnicodeBase64,
        /// <summary>
        /// Unicode RFC 2047 Q encoding.
        /// </summary>
        EncodingUnicodeQuotedPrintable
    }

    /// <summary>
    /// Content encryption algorithm of an encrypted mail.
    /// </summary>
    public enum EncryptionAlgorithmType
    {
        /// <summary>
        /// RC2.
        /// </summary>
        ENCRYPTION_ALGORITHM_RC2,
        /// <summary>
        /// RC4.
        /// </summary>
        ENCRYPTION_ALGORITHM_RC4,
        /// <summary>
        /// DES.
        /// </summary>
        ENCRYPTION_ALGORITHM_DES,
        /// <summary>
        /// Triple DES.
        /// </summary>
        ENCRYPTION_ALGORITHM_3DES
    }

    /// <summary>
    /// A certificate held by the system certificate store.
    /// </summary>
    public class Certificate
    {
        private IntPtr m_context = IntPtr.Zero;

        /// <summary>
        /// The native certificate context.
        /// </summary>
        public IntPtr Context
        {
            get { return m_context; }
        }

        /// <summary>
        /// The native certificate handle.
        /// </summary>
        public IntPtr Handle
        {
            get { return m_context; }
        }
    }
}
