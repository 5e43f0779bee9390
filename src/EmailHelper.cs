/*
 * Sends one email over SMTP using the values in EmailParameters. It first checks the required
 * fields, then splits the address lists on semicolons or commas, and adds file and stream
 * attachments. After sending, it disposes the file attachments, the message and the client in a
 * finally block. Attachment files are checked for existence before sending, so a missing file
 * stops the whole send.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.Net;
using System.IO;

namespace WelroFen
{
    internal class EmailHelper
    {
        readonly char[] _delimiters = new char[] { ';', ',' };

        /// <summary>
        /// Holds only attachments created from file paths, so SendEmail can dispose them and
        /// release the files.
        /// </summary>
        readonly List<Attachment> _attachmentsToDispose = new List<Attachment>();

        /// <summary>
        /// Only a port of zero is rejected; any other value passes. Password, Subject and Body are
        /// not checked.
        /// </summary>
        void ValidateParameters(EmailParameters parameters)
        {
            if (parameters.SmtpPort == 0)
                throw new ArgumentOutOfRangeException("parameters", "SmtpPort is zero");

            if (string.IsNullOrEmpty(parameters.FromEmail))
                throw new ArgumentNullException("parameters", "FromEmail blank");

            if (string.IsNullOrEmpty(parameters.ToEmail))
                throw new ArgumentNullException("parameters", "ToEmail blank");

            if (string.IsNullOrEmpty(parameters.SmtpServer))
                throw new ArgumentNullException("parameters", "SmtpServer blank");

            if (string.IsNullOrEmpty(parameters.UserName))
                throw new ArgumentNullException("parameters", "UserName blank");
        }
        
        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public void SendEmail(EmailParameters parameters)
        {
            ValidateParameters(parameters);

            // The client is created before the try block, so a failure while it is being set up
            // skips the finally below.
            SmtpClient smtpClient = new SmtpClient(parameters.SmtpServer, parameters.SmtpPort);

            smtpClient.EnableSsl = parameters.UseSsl;

            // The value is in milliseconds, so a send that takes longer than 10 seconds throws.
            smtpClient.Timeout = 10000;

            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            smtpClient.UseDefaultCredentials = false;

            // Credentials is assigned after UseDefaultCredentials because that setter also writes
            // the client's credentials.
            smtpClient.Credentials = new NetworkCredential(parameters.UserName, parameters.Password);

            // The finally block releases file attachments, the message and the client even when
            // building the message or sending it throws.
            MailMessage mailMessage = null;
            try
            {
                mailMessage = BuildMailMessage(parameters);

                BuildAttachments(mailMessage, parameters);
                
                smtpClient.Send(mailMessage);
            }
            finally
            {
                DisposeAttachments();
                mailMessage?.Dispose();
                smtpClient.Dispose();
            }
        }

        void DisposeAttachments()
        {
            foreach (Attachment attachment in _attachmentsToDispose)
            {
                attachment.Dispose();
            }
        }

        /// <summary>
        /// Builds the attachments.
        /// </summary>
        /// <param name="mailMessage">The mail message.</param>
        /// <param name="parameters">The parameters.</param>
        void BuildAttachments(MailMessage mailMessage, EmailParameters parameters)
        {
            Attachment attachmentToAdd;

            if (parameters.Attachments != null)
            {
                // A missing file throws before anything is sent; attachments added before it are
                // still disposed in SendEmail's finally.
                foreach (string attachmentPath in parameters.Attachments)
                {
                    if (!File.Exists(attachmentPath))
                    {
                        throw new FileNotFoundException("File does not exist: " + attachmentPath);
                    }

                    attachmentToAdd = new Attachment(attachmentPath);

                    mailMessage.Attachments.Add(attachmentToAdd);

                    _attachmentsToDispose.Add(attachmentToAdd);
                }
            }

            if (parameters.AttachmentStreams != null)
            {
                foreach (EmailAttachmentStream stream in parameters.AttachmentStreams)
                {
                    // The stream is attached as given, and FileName sets the name the recipient
                    // sees.
                    attachmentToAdd = new Attachment(stream.AttachmentStream, stream.FileName);

                    mailMessage.Attachments.Add(attachmentToAdd);
                }
            }
        }
        
        /// <summary>
        /// Builds the mail message.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        MailMessage BuildMailMessage(EmailParameters parameters)
        {
            // The From address is trimmed; a malformed address makes MailAddress throw
            // FormatException.
            MailMessage mailMessage = new MailMessage { From = new MailAddress(parameters.FromEmail.Trim()) };

            mailMessage.BodyEncoding = Encoding.UTF8;

            // Asks the server for a delivery notice only when delivery fails.
            mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

            foreach (string email in parameters.ToEmail.Split(_delimiters))
            {
                if (email.Trim().Length == 0)
                    continue;

                mailMessage.To.Add(new MailAddress(email.Trim()));
            }

            // Cc and Bcc are optional and parsed the same way as To.
            if (!string.IsNullOrEmpty(parameters.Cc))
            {
                foreach (string email in parameters.Cc.Split(_delimiters))
                {
                    if (email.Trim().Length == 0)
                        continue;

                    mailMessage.CC.Add(new MailAddress(email.Trim()));
                }
            }

            if (!string.IsNullOrEmpty(parameters.Bcc))
            {
                foreach (string email in parameters.Bcc.Split(_delimiters))
                {
                    if (email.Trim().Length == 0)
                        continue;

                    mailMessage.Bcc.Add(new MailAddress(email.Trim()));
                }
            }

            mailMessage.Subject = parameters.Subject;

            mailMessage.Body = parameters.Body;

            // Tells mail clients whether Body is HTML or plain text.
            mailMessage.IsBodyHtml = parameters.IsBodyHtml;

            return mailMessage;
        }
    }
}
