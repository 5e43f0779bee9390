using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Target to send HTTP POST messages to another REST API
    /// </summary>
    [Serializable]
    public sealed class HttpPostTarget : BaseTarget
    {
        private string _uri;
        private string _lastResponse;
        private string _lastStatusCode;

        /// <summary>
        /// URL to use for HTTP POST method
        /// </summary>
        public string Uri { get { return _uri; } set { _uri = value; } }

        /// <summary>
        /// Last response of the logger
        /// </summary>
        [XmlIgnore]
        public string LastResponse { get { return _lastResponse; } private set { _lastResponse = value; } }

        [XmlIgnore]
        public string LastStatusCode { get { return _lastStatusCode; } private set { _lastStatusCode = value; } }

        public HttpPostTarget()
        {
            Name = nameof(HttpPostTarget);
            // ProcessField URL-encodes each value, so an '&' or '=' in a value stays inside its
            // form field.
            MessageFormat = @"Message=%Message%&LogTime=%LogTime%&LastMilliseconds=%TotalMilliseconds%&LogLevel=%LogLevel%&Machine=%MachineName%&User=%UserName%&Process=%ProcessName%&CallingMethod=%CallingMethod%&LineNumber=%LineNumber%&Additional=%Additional%";
        }

        protected override string ProcessField(string field)
        {
            return HttpUtility.UrlEncode(field);
        }

        public override bool LogMessage(LogEntry entry)
        {
            var formattedOutput = FormatMessage(entry);

            var req = (HttpWebRequest)WebRequest.Create(Uri);
            // A new HTTP/1.0 connection is used for each entry, with keep-alive off.
            req.KeepAlive = false;
            req.ProtocolVersion = HttpVersion.Version10;
            req.Method = "POST";
            // Characters outside ASCII become '?'. ContentLength is the byte count, not the
            // character count.
            var buffer = Encoding.ASCII.GetBytes(formattedOutput);
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = buffer.Length;
            var os = req.GetRequestStream();
            os.Write(buffer, 0, buffer.Length);
            os.Close();

            //Return the response; disposing it gives its connection back.
            using (var response = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                LastResponse = reader.ReadToEnd();
                LastStatusCode = response.StatusCode.ToString();
            }
            return true;
        }
    }
}
