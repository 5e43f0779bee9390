/*
 * Checks mail sending against SMTP receivers on the loopback address. A netDumbster server on a
 * random port takes the mails that EmailTarget sends for entries. A hand-driven TcpListener takes
 * the EmailLogFile helper's mails, which carry file attachments. The received raw data is parsed
 * with MimeKit to compare sender, recipients, subject, body and attachments. Parameters gives a
 * complete set aimed at the netDumbster server, and each test changes only what it needs, such as
 * the port of its own listener.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using netDumbster.smtp;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// A fresh server for each test instance, bound to loopback on a free port and stopped in
        /// Dispose.
        /// </summary>
        private readonly SimpleSmtpServer _server = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        private readonly string _folder = TestLog.NewFolder();

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds parameters that pass every check; the refusal test breaks one field at a time
        /// from this baseline.
        /// </summary>
        private EmailParameters Parameters()
        {
            return new EmailParameters
            {
                FromEmail = "app@example.org", ToEmail = "ops@example.org", Subject = "log file", Body = "attached",
                SmtpServer = "127.0.0.1", SmtpPort = _server.Configuration.Port, UserName = "app", Password = "secret"
            };
        }

        private MimeMessage Received(int index)
        {
            // netDumbster keeps each mail as raw text; loading it through MimeKit gives parsed
            // headers such as Subject and Cc.
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(_server.ReceivedEmail[index].Data)));
        }

        private FileTarget FileTarget(string name)
        {
            // The format holds only the message and a newline, so an attachment's content is
            // exactly the logged text, e.g. "entry" followed by Environment.NewLine.
            var target = new FileTarget(Path.Combine(_folder, name)) { Name = name, MessageFormat = "%Message%%NewLine%" };
            return target;
        }

        [Fact]
        public void EmailTargetSendsOneMailPerEntry()
        {
            var target = new EmailTarget
            {
                FromEmail = "app@example.org", ToEmail = "ops@example.org; dev@example.org", Cc = "lead@example.org", Bcc = "audit@example.org",
                Subject = "App log", SmtpServer = "127.0.0.1", SmtpPort = _server.Configuration.Port, UserName = "app", Password = "secret",
                MessageFormat = TestLog.SimpleFormat
            };
            var log = TestLog.With(target);
            log.Error("disk full", "drive C");
            log.Fatal("gave up");

            // Each entry is its own mail, so two calls give two mails.
            Assert.Equal(2, _server.ReceivedEmailCount);
            SmtpMessage raw = _server.ReceivedEmail[0];
            Assert.Equal("app@example.org", raw.FromAddress.Address);
            // The semicolon-separated ToEmail is split into two recipients.
            Assert.Equal(new[] { "ops@example.org", "dev@example.org" }, raw.ToAddresses.Select(a => a.Address));
            // Bcc is checked on netDumbster's own record of the mail, while Cc below is read from
            // the parsed headers.
            Assert.Equal("audit@example.org", raw.BccAddresses.Single().Address);
            Assert.Equal("App log", Received(0).Subject);
            Assert.Equal(new[] { "lead@example.org" }, Received(0).Cc.Mailboxes.Select(m => m.Address));
            // Bodies have a leading byte order mark and line endings trimmed and are then sorted,
            // so the check does not depend on which mail arrived first; an entry with no
            // additional text ends in an empty last field.
            Assert.Equal(new[] { "ERROR|disk full|drive C", "FATAL|gave up|" }, new[] { 0, 1 }.Select(i => Received(i).TextBody.Trim('\uFEFF', '\r', '\n')).OrderBy(b => b));
        }

        /// <summary>
        /// netDumbster drops mails with attachments under Mono (its SmtpMessage reads
        /// Attachment.ContentId, which Mono leaves null), so these are taken by a bare SMTP
        /// conversation on a loopback listener, one mail per connection.
        /// </summary>
        private static Task<List<MimeMessage>> ReceiveMails(TcpListener listener, int count)
        {
            // Runs on a worker so that the listener accepts while the test thread sends. Every
            // command other than DATA gets 250. After DATA, the lines up to the lone dot are
            // gathered. QUIT or a closed stream ends the conversation. Each accepted connection
            // yields one parsed mail, so count must match the number of sends, or the wait below
            // returns false.
            return Task.Run(() =>
            {
                var mails = new List<MimeMessage>();
                for (int i = 0; i < count; i++)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        // The greeting has to come first, since an SMTP client waits for it before
                        // sending commands.
                        writer.WriteLine("220 localhost");
                        var data = new StringBuilder();
                        for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                        {
                            if (!line.StartsWith("DATA")) { writer.WriteLine("250 OK"); continue; }
                            writer.WriteLine("354 go on");
                            // Each line is kept with CRLF restored so that MimeKit reads the
                            // message as it was sent.
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine()) data.Append(line).Append("\r\n");
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                        mails.Add(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                    }
                }
                return mails;
            });
        }

        private static string Text(MimePart attachment)
        {
            // Undoes the attachment's transfer encoding, such as base64, and reads the bytes as
            // UTF-8.
            var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            return Encoding.UTF8.GetString(content.ToArray());
        }

        [Fact]
        public void EmailLogFileAttachesTheFileOfEachFileTarget()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Started before any send, so both mails are accepted in the order they are sent.
                Task<List<MimeMessage>> received = ReceiveMails(listener, 2);
                FileTarget first = FileTarget("first.txt"), second = FileTarget("second.txt");
                // The first mail must carry first.txt alone, so the other target given to this log
                // adds no attachment.
                var log = TestLog.With(first, TestLog.Builder());
                log.Info("entry");
                EmailParameters parameters = Parameters();
                parameters.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                log.EmailLogFile(parameters);
                TestLog.With(second).Warn("other");
                // Cleared before reuse so that the second mail carries only the file of the target
                // passed in.
                parameters.Attachments.Clear();
                log.EmailLogFile(parameters, second);

                // Both mails must arrive within ten seconds.
                Assert.True(received.Wait(10000));
                MimeMessage mail = received.Result[0];
                Assert.Equal("attached", mail.TextBody.TrimStart('\uFEFF'));
                MimePart attachment = mail.Attachments.OfType<MimePart>().Single();
                Assert.Equal("first.txt", attachment.FileName);
                Assert.Equal("entry" + Environment.NewLine, Text(attachment));
                Assert.Equal(new[] { "second.txt" }, received.Result[1].Attachments.OfType<MimePart>().Select(a => a.FileName));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void EmailLogFileAttachesTheExpandedFileOfATaggedPath()
        {
            // A unique name, because the file lands in the user's local application data folder,
            // outside the test folder, and is deleted in finally.
            string name = "welrofen-" + Guid.NewGuid().ToString("N") + ".txt";
            // CreateDirectory returns the existing folder or makes it, so the path exists before
            // the target writes there.
            string local = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).FullName;
            // The %LocalApplicationData% tag has to be expanded both when the file is written and
            // when EmailLogFile picks the file to attach.
            var target = new FileTarget(Path.Combine("%LocalApplicationData%", name)) { MessageFormat = "%Message%%NewLine%" };
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<List<MimeMessage>> received = ReceiveMails(listener, 2);
                var log = TestLog.With(target);
                log.Info("tagged");
                EmailParameters parameters = Parameters();
                parameters.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                log.EmailLogFile(parameters);
                parameters.Attachments.Clear();
                log.EmailLogFile(parameters, target);

                Assert.True(received.Wait(10000));
                // Both the all-targets call and the single-target call must attach the expanded
                // file with the logged text.
                foreach (MimeMessage mail in received.Result)
                {
                    Assert.Equal("tagged" + Environment.NewLine, Text(mail.Attachments.OfType<MimePart>().Single()));
                }
            }
            finally
            {
                listener.Stop();
                File.Delete(Path.Combine(local, name));
            }
        }

        [Fact]
        public void EmailHelperRefusesIncompleteParametersAndMissingFilesBeforeSending()
        {
            FileTarget file = FileTarget("app.txt");
            var log = TestLog.With(file);
            log.Info("entry");
            log.CloseAllConnections();

            // Builds a fresh valid parameter set, applies one change and requires exactly that
            // exception type, since Assert.IsType does not accept subclasses.
            Action<Action<EmailParameters>, Type> refused = (change, exception) =>
            {
                EmailParameters parameters = Parameters();
                change(parameters);
                Assert.IsType(exception, Record.Exception(() => log.EmailLogFile(parameters, file)));
            };
            refused(p => p.SmtpServer = null, typeof(ArgumentNullException));
            // An empty sender counts as missing, just like null.
            refused(p => p.FromEmail = "", typeof(ArgumentNullException));
            refused(p => p.ToEmail = null, typeof(ArgumentNullException));
            refused(p => p.UserName = null, typeof(ArgumentNullException));
            refused(p => p.SmtpPort = 0, typeof(ArgumentOutOfRangeException));
            refused(p => p.Attachments.Add(Path.Combine(_folder, "missing.txt")), typeof(FileNotFoundException));
            // Nothing reached the server, so every refusal came before any mail was sent.
            Assert.Equal(0, _server.ReceivedEmailCount);
        }
    }
}
