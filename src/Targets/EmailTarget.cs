/*
 * Sends each log entry as one e-mail. The public properties hold the sender, recipients, subject,
 * body format and SMTP connection settings, and the constructor gives some of them defaults.
 * LogMessage copies every setting into a new EmailParameters object, adds the formatted entry as
 * the body, and hands it to EmailHelper.SendEmail.
 */
using System;
using WelroFen.Targets;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes errors to an e-mail address
    /// </summary>
    [Serializable]
    public class EmailTarget : BaseTarget
    {
        private string _fromEmail;
        private string _toEmail;
        private string _bcc;
        private string _cc;
        private string _subject;
        private bool _isBodyHtml;
        private string _smtpServer;
        private int _smtpPort;
        private string _userName;
        private string _password;
        private bool _useSsl;

        public EmailTarget()
        {
            // Defaults give a plain-text mail on SMTP port 25 without SSL; FromEmail, ToEmail,
            // SmtpServer and the credentials stay null until configured and are passed on as they
            // stand.
            Name = "EmailTarget";

            IsBodyHtml = false;
            SmtpPort = 25;
            UseSsl = false;
            Subject = "Tortalia Logger";
        }

        public string FromEmail
        {
            get { return _fromEmail; }
            set { _fromEmail = value; }
        }

        public string ToEmail
        {
            get { return _toEmail; }
            set { _toEmail = value; }
        }    

        public string Bcc
        {
            get { return _bcc; }
            set { _bcc = value; }
        }

        public string Cc
        {
            get { return _cc; }
            set { _cc = value; }
        }   

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public bool IsBodyHtml
        {
            get { return _isBodyHtml; }
            set { _isBodyHtml = value; }
        }     

        public string SmtpServer
        {
            get { return _smtpServer; }
            set { _smtpServer = value; }
        }

        public int SmtpPort
        {
            get { return _smtpPort; }
            set { _smtpPort = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public bool UseSsl
        {
            get { return _useSsl; }
            set { _useSsl = value; }
        }

        /// <summary>
        /// Logs a message to the target
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Boolean - true if entry was succesfully written, 
        /// false if there was an error</returns>
        public override bool LogMessage(LogEntry entry)
        {
            // A new parameter object is built for every entry from the current property values, so
            // a changed property applies from the next message on.
            var p = new EmailParameters();
            p.FromEmail = this.FromEmail;
            p.ToEmail = this.ToEmail;
            p.Bcc = this.Bcc;
            p.Cc = this.Cc;
            p.IsBodyHtml = this.IsBodyHtml;
            p.SmtpServer = this.SmtpServer;
            p.SmtpPort = this.SmtpPort;
            p.UserName = this.UserName;
            p.Password = this.Password;
            p.UseSsl = this.UseSsl;
            p.Subject = this.Subject;
            // Only the body depends on the entry; the subject is the same for every message.
            p.Body = FormatMessage(entry);

            var eh =  new EmailHelper();
            eh.SendEmail(p);
            
            // True is returned once SendEmail comes back; any exception it throws is not caught
            // here and reaches the caller.
            return true;
        }
    }
}
