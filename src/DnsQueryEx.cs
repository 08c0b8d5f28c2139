using System;
using System.Collections;
using System.Linq;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace EASendMail
{
    /// <summary>
    /// Finds the SMTP servers of a recipient's domain by its MX records.
    /// </summary>
    internal sealed class DnsQueryEx
    {
        /// <summary>
        /// Returns the MX hosts of the address's domain by preference, asking the machine's DNS servers.
        /// </summary>
        public static SmtpServer[] QueryServers(string emailAddress)
        {
            return QueryServers(new LookupClient(), emailAddress);
        }

        /// <summary>
        /// Returns the MX hosts of the address's domain by preference, asking the DNS server dnsServerIP.
        /// </summary>
        public static SmtpServer[] QueryServers(string emailAddress, string dnsServerIP)
        {
            return QueryServers(new LookupClient(IPAddress.Parse(dnsServerIP)), emailAddress);
        }

        private static SmtpServer[] QueryServers(LookupClient client, string emailAddress)
        {
            string domain = emailAddress.Substring(emailAddress.LastIndexOf('@') + 1);
            IDnsQueryResponse response = client.Query(domain, QueryType.MX);
            if (response.HasError)
            {
                throw new Exception(String.Format("MX lookup of {0} failed: {1}", domain, response.ErrorMessage));
            }

            ArrayList servers = new ArrayList();
            foreach (MxRecord mx in response.Answers.MxRecords().OrderBy(r => r.Preference))
            {
                SmtpServer server = new SmtpServer(HostAddress(client, mx.Exchange.Value.TrimEnd('.')), 25);
                server.MXPreference = mx.Preference;
                servers.Add(server);
            }

            // a domain without MX record receives its mail itself
            if (servers.Count == 0)
            {
                servers.Add(new SmtpServer(HostAddress(client, domain), 25));
            }
            return (SmtpServer[])servers.ToArray(typeof(SmtpServer));
        }

        // resolves the host by the same DNS server; the name stays when it has no A record
        private static string HostAddress(LookupClient client, string host)
        {
            foreach (ARecord record in client.Query(host, QueryType.A).Answers.ARecords())
            {
                return record.Address.ToString();
            }
            return host;
        }
    }
}
