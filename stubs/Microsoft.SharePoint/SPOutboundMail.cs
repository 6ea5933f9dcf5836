// Stand-in for SharePoint 2010's outgoing e-mail (SPUtility.SendEmail and the farm's outbound mail
// settings): not SharePoint. The server, its port and the sender address are the application's
// system.net/mailSettings/smtp setting, and the mail goes out through System.Net.Mail.SmtpClient.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    internal static class SPOutboundMail
    {
        /// <summary>The application's system.net/mailSettings/smtp section (host, port, from).</summary>
        internal static SmtpSection Settings
        {
            get { return (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp"); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>
        /// Sends an HTML mail with the headers to, cc, bcc, from, reply-to and subject through the web
        /// application's outbound server; without a from header the application's sender address is
        /// used. False when the server refuses it.
        /// </summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            SPWebApplication application = web.Site.WebApplication;
            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(messageHeaders["from"] ?? application.OutboundMailSenderAddress);
                AddAddresses(message.To, messageHeaders["to"]);
                AddAddresses(message.CC, messageHeaders["cc"]);
                AddAddresses(message.Bcc, messageHeaders["bcc"]);
                AddAddresses(message.ReplyToList, messageHeaders["reply-to"]);
                message.Subject = messageHeaders["subject"];
                message.Body = messageBody;
                message.IsBodyHtml = true;
                message.SubjectEncoding = message.BodyEncoding = Encoding.GetEncoding(application.OutboundMailCodePage);
                try
                {
                    new SmtpClient(application.OutboundMailServiceInstance.Server.Address).Send(message);
                    return true;
                }
                catch (SmtpException)
                {
                    return false;
                }
            }
        }

        /// <summary>Addresses separated by commas or semicolons.</summary>
        private static void AddAddresses(MailAddressCollection addresses, string value)
        {
            if (value == null) return;
            foreach (string address in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (address.Trim().Length > 0) addresses.Add(address.Trim());
        }
    }
}
