/*
 * Sends one text mail built from the command-line arguments through the given SMTP server, then
 * prints the SMTP conversation whether the send succeeds or fails; exit code 0 means sent, 1 means
 * a usage error or any exception.
 */
using System;
using EASendMail;

namespace SendMail
{
    /// <summary>
    /// Sends one mail and prints the SMTP conversation.
    /// Usage: SendMail server port from to subject body
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Arguments past the sixth are ignored.
            if (args.Length < 6)
            {
                Console.WriteLine("Usage: SendMail server port from to subject body");
                return 1;
            }

            SmtpMail mail = new SmtpMail("TryIt");
            mail.From = new MailAddress(args[2]);
            mail.To = new AddressCollection(args[3], false);
            mail.Subject = args[4];
            mail.TextBody = args[5];

            SmtpClient smtp = new SmtpClient();
            try
            {
                // A non-numeric port makes int.Parse throw inside this try, so it is reported as a
                // failure too.
                smtp.SendMail(new SmtpServer(args[0], int.Parse(args[1])), mail);
            }
            catch (Exception ep)
            {
                Console.WriteLine(smtp.SmtpConversation);
                Console.WriteLine(String.Format("Failed: {0}", ep.Message));
                return 1;
            }

            Console.WriteLine(smtp.SmtpConversation);
            return 0;
        }
    }
}
