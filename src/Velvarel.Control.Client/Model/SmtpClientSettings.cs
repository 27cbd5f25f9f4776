/*
 * Holds the settings for sending mail over SMTP: server port and host, user name, password and
 * domain, and the sender address and display name.
 */
namespace Velvarel.Control.Client.Model
{
    public class SmtpClientSettings
    {
        public SmtpClientSettings() { }

        public int SmtpClientPort { get; set; }
        public string SmtpClientHost { get; set; }
        public string SmptClientUserName { get; set; }
        public string SmtpClientPassword { get; set; }
        public string SmtpClientDomain { get; set; }
        public string MailMessageFromEmail { get; set; }
        public string MailMessageFromDisplayName { get; set; }

    }
}
