/*
 * Stand-in for Microsoft Exchange's Exchange Web Service and WebDAV endpoints, which cannot be
 * had here. It listens on a loopback port, checks the HTTP Basic credentials it was started with
 * (401 challenge first), and stores what it receives in a folder:
 *   EWS:    POST /ews/exchange.asmx with CreateItem: the MimeContent is stored as ews-N.eml; the
 *           answer's ResponseCode is NoError, or ErrorInvalidRecipients when the mail has none.
 *   WebDAV: PUT .../NAME.eml keeps a draft, PROPPATCH on it records the bcc, MOVE to
 *           .../##DavMailSubmissionURI##/ submits it: stored as webdav-NAME.eml, the bcc first.
 *   OWA form login (mode "owa"): no Basic; requests without the session cookies answer 440,
 *           POST /exchweb/bin/auth/owaauth.dll with the right username and password sets them.
 * It does not deliver anything onward.
 * Usage: ExchangeServer port user password folder [owa]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace ExchangeServer
{
    /// <summary>
    /// The Exchange stand-in: EWS and WebDAV on http://127.0.0.1:port/.
    /// </summary>
    public class ExchangeStandIn : IDisposable
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private const string SessionCookie = "sessionid=standin-session";
        private const string DataCookie = "cadata=standin-data";

        private HttpListener m_listener = new HttpListener();
        private string m_user;
        private string m_password;
        private string m_folder;
        private bool m_formLogin;
        private int m_count = 0;
        private Dictionary<string, byte[]> m_drafts = new Dictionary<string, byte[]>();
        private Dictionary<string, string> m_bcc = new Dictionary<string, string>();
        private string m_answer = null;

        /// <summary>
        /// "METHOD path status" of every request answered.
        /// </summary>
        public List<string> Log = new List<string>();

        /// <summary>
        /// Starts listening on 127.0.0.1:port; formLogin asks for the OWA form login instead of Basic.
        /// </summary>
        public ExchangeStandIn(int port, string user, string password, string folder, bool formLogin)
        {
            m_user = user;
            m_password = password;
            m_folder = folder;
            m_formLogin = formLogin;
            Directory.CreateDirectory(folder);
            m_listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = m_listener.GetContext();
                    m_answer = null;
                    int status = Handle(context);
                    string line = String.Format("{0} {1} {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);
                    lock (Log)
                    {
                        Log.Add(line);
                    }
                    Console.WriteLine(line);
                    context.Response.StatusCode = status;
                    if (m_answer != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(m_answer);
                        context.Response.ContentType = "text/xml; charset=utf-8";
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            return body.ToArray();
        }

        private string Store(string name, byte[] data)
        {
            string path = Path.Combine(m_folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private bool Authorized(HttpListenerRequest request)
        {
            if (m_formLogin)
            {
                string cookies = request.Headers["Cookie"] ?? "";
                return cookies.Contains(SessionCookie) && cookies.Contains(DataCookie);
            }
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(m_user + ":" + m_password));
            return request.Headers["Authorization"] == "Basic " + credentials;
        }

        // every body is read before the answer, so a refused request leaves the connection clean
        private int Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            byte[] body = ReadBody(request);
            if (m_formLogin && request.HttpMethod == "POST" && path == "/exchweb/bin/auth/owaauth.dll")
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                if (form["username"] == m_user && form["password"] == m_password)
                {
                    context.Response.Headers.Add("Set-Cookie", SessionCookie + "; path=/");
                    context.Response.Headers.Add("Set-Cookie", DataCookie + "; path=/");
                }
                return 200;
            }
            if (!Authorized(request))
            {
                if (m_formLogin)
                {
                    return 440;
                }
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"exchange\"");
                return 401;
            }

            switch (request.HttpMethod)
            {
                case "POST":
                    return (path == "/ews/exchange.asmx") ? CreateItem(body) : 404;
                case "PUT":
                    m_drafts[path] = body;
                    return 201;
                case "PROPPATCH":
                    if (!m_drafts.ContainsKey(path))
                    {
                        return 404;
                    }
                    XmlDocument update = new XmlDocument();
                    update.LoadXml(Encoding.UTF8.GetString(body));
                    XmlNodeList bcc = update.GetElementsByTagName("bcc", "urn:schemas:mailheader:");
                    m_bcc[path] = (bcc.Count > 0) ? bcc[0].InnerText : "";
                    return 207;
                case "MOVE":
                    string destination = request.Headers["Destination"] ?? "";
                    if (!m_drafts.ContainsKey(path) || !destination.EndsWith("/##DavMailSubmissionURI##/"))
                    {
                        return 404;
                    }
                    string header = m_bcc.ContainsKey(path) ? String.Format("X-Submitted-Bcc: {0}\r\n", m_bcc[path]) : "";
                    byte[] head = Encoding.UTF8.GetBytes(header);
                    byte[] draft = m_drafts[path];
                    byte[] mail = new byte[head.Length + draft.Length];
                    Buffer.BlockCopy(head, 0, mail, 0, head.Length);
                    Buffer.BlockCopy(draft, 0, mail, head.Length, draft.Length);
                    Store("webdav-" + Path.GetFileName(path), mail);
                    m_drafts.Remove(path);
                    return 201;
            }
            return 405;
        }

        // stores the MimeContent of a CreateItem; a mail without recipients is an error
        private int CreateItem(byte[] body)
        {
            XmlDocument soap = new XmlDocument();
            soap.LoadXml(Encoding.UTF8.GetString(body));
            XmlNodeList content = soap.GetElementsByTagName("MimeContent", Types);
            if (content.Count == 0)
            {
                return 400;
            }
            byte[] mime = Convert.FromBase64String(content[0].InnerText.Trim());
            string headers = Encoding.UTF8.GetString(mime);
            int end = headers.IndexOf("\r\n\r\n");
            headers = "\r\n" + ((end == -1) ? headers : headers.Substring(0, end));

            string code = "NoError";
            string text = "";
            if (headers.IndexOf("\r\nTo:", StringComparison.OrdinalIgnoreCase) == -1
                && headers.IndexOf("\r\nCc:", StringComparison.OrdinalIgnoreCase) == -1
                && headers.IndexOf("\r\nBcc:", StringComparison.OrdinalIgnoreCase) == -1)
            {
                code = "ErrorInvalidRecipients";
                text = "At least one recipient isn't valid.";
            }
            else
            {
                Store(String.Format("ews-{0}.eml", Interlocked.Increment(ref m_count)), mime);
            }

            m_answer = String.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"{0}\"><s:Body>" +
                "<m:CreateItemResponse xmlns:m=\"{1}\" xmlns:t=\"{2}\"><m:ResponseMessages>" +
                "<m:CreateItemResponseMessage ResponseClass=\"{3}\">{4}<m:ResponseCode>{5}</m:ResponseCode><m:Items /></m:CreateItemResponseMessage>" +
                "</m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>",
                Soap, Messages, Types, code == "NoError" ? "Success" : "Error",
                text.Length > 0 ? String.Format("<m:MessageText>{0}</m:MessageText>", text) : "", code);
            return 200;
        }
    }

    /// <summary>
    /// Runs the stand-in until it is killed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: ExchangeServer port user password folder [owa]");
                return 1;
            }
            new ExchangeStandIn(int.Parse(args[0]), args[1], args[2], args[3], args.Length > 4 && args[4] == "owa");
            Console.WriteLine(String.Format("Exchange stand-in on http://127.0.0.1:{0}/, storing in {1}", args[0], args[3]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
