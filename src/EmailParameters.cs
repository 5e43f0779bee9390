using System.Collections.Generic;

namespace WelroFen
{
    /// <summary>
    /// Everything EmailHelper needs to send one mail: the addresses, the SMTP server and the
    /// attachments, given as file paths or as streams.
    /// </summary>
    public class EmailParameters
    {
        public EmailParameters()
        {
            Attachments = new List<string>();
            AttachmentStreams = new List<EmailAttachmentStream>();
        }

        public string FromEmail { get; set; }

        /// <summary>
        /// One or more addresses, separated by semicolons or commas; so are Cc and Bcc.
        /// </summary>
        public string ToEmail { get; set; }

        public string Cc { get; set; }

        public string Bcc { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool IsBodyHtml { get; set; }

        public string SmtpServer { get; set; }

        public int SmtpPort { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool UseSsl { get; set; }

        /// <summary>
        /// Paths of the files to attach.
        /// </summary>
        public List<string> Attachments { get; set; }

        public List<EmailAttachmentStream> AttachmentStreams { get; set; }
    }
}
