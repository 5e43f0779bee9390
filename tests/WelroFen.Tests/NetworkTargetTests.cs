/*
 * Checks the targets that send entries over the network, each against a receiver on the loopback
 * address: a UDP socket, a TCP listener or an HttpListener. A receiver is bound to port 0, or to a
 * port from TestLog.FreePort, and that port is passed to the target; then one or more entries are
 * logged and the received bytes are parsed and compared. Reads carry 5-second timeouts, so a
 * target that sends nothing makes a test fail instead of hang. HTTP replies come from ServeOnce,
 * which serves one request on a pool thread while the test thread logs, and returns what the
 * target sent.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class NetworkTargetTests
    {
        private const string ReceiveTimeoutMessage = "nothing arrived";

        /// <summary>
        /// The receive timeout makes Receive throw a SocketException after 5 seconds instead of
        /// blocking forever; the sender endpoint is required by Receive's signature and is not
        /// used.
        /// </summary>
        private static string ReceiveDatagram(UdpClient receiver)
        {
            receiver.Client.ReceiveTimeout = 5000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(receiver.Receive(ref from));
        }

        private static UdpClient UdpReceiver()
        {
            // Port 0 lets the system choose a free port; PortOf reads back the one it chose.
            return new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        }

        private static int PortOf(UdpClient receiver)
        {
            return ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// TCP may split or join writes, so bytes are read until the end marker appears or the peer
        /// closes the connection, which makes Read return 0. The timeout makes a stalled stream
        /// throw.
        /// </summary>
        private static string ReadUntil(Stream stream, string end)
        {
            stream.ReadTimeout = 5000;
            var text = new StringBuilder();
            var buffer = new byte[4096];
            while (!text.ToString().Contains(end))
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0) break;
                text.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            return text.ToString();
        }

        private static XElement ParseEvent(string text, string prefix, string uri)
        {
            // Event fragments use a namespace prefix without declaring it, so they are wrapped in
            // a root that declares it; Single fails unless exactly one event arrived.
            return XElement.Parse("<root xmlns:" + prefix + "=\"" + uri + "\">" + text + "</root>").Elements().Single();
        }

        /// <summary>
        /// Holds the body, headers and content type of the request, read before the response is
        /// sent.
        /// </summary>
        private class Request
        {
            public string Body;
            public NameValueCollection Headers;
            public string ContentType;
        }

        /// <summary>
        /// Answers one request on a loopback HttpListener with the given text.
        /// </summary>
        private static Task<Request> ServeOnce(HttpListener listener, string reply)
        {
            return Task.Run(() =>
            {
                // GetContext blocks until the target's request arrives, which is why ServeOnce
                // runs on a pool thread and is started before the entry is logged.
                HttpListenerContext context = listener.GetContext();
                var request = new Request
                {
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                    Headers = context.Request.Headers,
                    ContentType = context.Request.ContentType
                };
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response completes it, so the target's request finishes and the
                // logging call can return.
                context.Response.Close();
                return request;
            });
        }

        private static HttpListener StartHttpListener(out string url)
        {
            // HttpListener prefixes must end in a slash; the port comes from TestLog.FreePort
            // because the listener cannot bind to port 0.
            url = "http://127.0.0.1:" + TestLog.FreePort() + "/log/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        [Fact]
        public void UdpTargetSendsEachEntryAsADatagram()
        {
            using (var receiver = UdpReceiver())
            {
                var log = TestLog.With(new UdpTarget { CurrentIpAddress = "127.0.0.1", Port = PortOf(receiver), MessageFormat = TestLog.SimpleFormat });
                log.Warn("over udp", "x");
                // SimpleFormat gives level, message and additional data joined by "|", followed by
                // a newline.
                Assert.Equal("WARN|over udp|x" + Environment.NewLine, ReceiveDatagram(receiver));
                log.CloseAllConnections();
            }
        }

        [Fact]
        public void Log4ViewUdpTargetSendsEscapedLog4netEvents()
        {
            using (var receiver = UdpReceiver())
            {
                // Only the port is set, and the receiver listens on loopback, so the target's
                // default address has to reach it.
                var log = TestLog.With(new Log4ViewUdpTarget { Port = PortOf(receiver) });
                log.Error("a < b & \"c\"");
                XNamespace log4net = "http://logging.apache.org/log4net/schemas/log4net-events-1.2/";
                XElement e = ParseEvent(ReceiveDatagram(receiver), "log4net", log4net.NamespaceName);
                Assert.Equal("ERROR", (string)e.Attribute("level"));
                Assert.Equal("a < b & \"c\"", e.Element(log4net + "message").Value);
                // The location info carries the calling test method's name.
                Assert.Equal(nameof(Log4ViewUdpTargetSendsEscapedLog4netEvents), (string)e.Element(log4net + "locationInfo").Attribute("method"));
                log.CloseAllConnections();
            }
        }

        [Fact]
        public void NLogViewerTargetSendsToTheUdpUrl()
        {
            using (var receiver = UdpReceiver())
            {
                var log = TestLog.With(new NLogViewerTarget { Url = "udp://127.0.0.1:" + PortOf(receiver), MessageFormat = TestLog.SimpleFormat });
                log.Info("to nlog");
                Assert.Equal("INFO|to nlog|" + Environment.NewLine, ReceiveDatagram(receiver));
                log.CloseAllConnections();
            }
        }

        [Fact]
        public void TcpIpTargetWritesToTheSocket()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var log = TestLog.With(new TcpIpTarget { CurrentIpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, MessageFormat = TestLog.SimpleFormat });
                // Both entries are sent before the connection is accepted; the listener's backlog
                // completes the target's connect, so logging does not wait for AcceptTcpClient.
                log.Info("one");
                log.Info("two");
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Assert.Equal("INFO|one|\nINFO|two|\n".Replace("\n", Environment.NewLine), ReadUntil(client.GetStream(), "two|" + Environment.NewLine));
                }
                log.CloseAllConnections();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TelnetTargetServesConnectedClientsUntilCloseConnection()
        {
            int port = TestLog.FreePort();
            // The telnet target is itself the server, listening on the given port for clients.
            var log = TestLog.With(new TelnetTarget { Port = port, MessageFormat = TestLog.SimpleFormat });
            // The first entry is logged on a pool thread, and the test waits for it only after a
            // client has connected.
            Task first = Task.Run(() => log.Info("first"));
            var client = new TcpClient();
            // Retries the connect until the target listens: failures are swallowed and retried 100
            // ms apart while tries is below 50, and the 51st failure propagates.
            for (int tries = 0; !client.Connected; tries++)
            {
                try { client.Connect(IPAddress.Loopback, port); }
                catch (SocketException) when (tries < 50) { System.Threading.Thread.Sleep(100); }
            }
            using (client)
            {
                Assert.True(first.Wait(10000));
                log.Warn("second");
                // Both entries reach the client, including the one logged before the connection
                // existed.
                Assert.Equal("INFO|first|\nWARN|second|\n".Replace("\n", Environment.NewLine), ReadUntil(client.GetStream(), "second|" + Environment.NewLine));

                log.CloseAllConnections();
                // A read returning 0 bytes shows that CloseAllConnections closed the client's
                // connection, and the refused new connect shows that the server socket was
                // stopped.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            }
        }

        [Fact]
        public void ChainSawTargetSendsWellFormedEventsOverUdpTcpAndHttp()
        {
            XNamespace log4j = "http://jakarta.apache.org/log4j/";
            const string message = "x < y & z";
            Func<string, XElement> parse = text => ParseEvent(text, "log4j", log4j.NamespaceName);

            using (var receiver = UdpReceiver())
            {
                // For UDP and TCP the address is host and port joined by a colon; the HTTP case
                // below passes the full URL.
                var log = TestLog.With(new ChainSawTarget { Address = "127.0.0.1:" + PortOf(receiver), NetworkType = NetworkType.UDP });
                log.Warn(message);
                XElement e = parse(ReceiveDatagram(receiver));
                Assert.Equal("WARN", (string)e.Attribute("level"));
                // The message element is trimmed because its text may be surrounded by whitespace.
                Assert.Equal(message, e.Element(log4j + "message").Value.Trim());
                // The first data property holds the application domain's friendly name.
                Assert.Equal(AppDomain.CurrentDomain.FriendlyName, (string)e.Descendants(log4j + "data").First().Attribute("value"));
                log.CloseAllConnections();
            }

            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            try
            {
                var log = TestLog.With(new ChainSawTarget { Address = "127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port, NetworkType = NetworkType.TCP });
                log.Error(message, "more & more");
                using (TcpClient client = tcp.AcceptTcpClient())
                {
                    XElement e = parse(ReadUntil(client.GetStream(), "</log4j:event>"));
                    // The additional data follows the message after a newline inside the same
                    // element, and the & is escaped on the wire.
                    Assert.Equal(message + Environment.NewLine + "more & more", e.Element(log4j + "message").Value.Trim());
                }
                log.CloseAllConnections();
            }
            finally
            {
                tcp.Stop();
            }

            string url;
            HttpListener http = StartHttpListener(out url);
            try
            {
                // The listener is answering before the entry is logged; the empty reply is enough
                // for the target.
                Task<Request> served = ServeOnce(http, "");
                TestLog.With(new ChainSawTarget { Address = url, NetworkType = NetworkType.HTTP }).Info(message);
                Assert.Equal(message, parse(served.Result.Body).Element(log4j + "message").Value.Trim());
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void HttpPostTargetPostsTheEncodedFormFields()
        {
            string url;
            HttpListener listener = StartHttpListener(out url);
            try
            {
                var target = new HttpPostTarget { Uri = url };
                Task<Request> served = ServeOnce(listener, "stored");
                TestLog.With(target).Info("salt & pepper = 2", "a+b%");
                // The body is decoded as a URL-encoded form, so &, =, + and % survive only if the
                // target encoded them.
                NameValueCollection form = HttpUtility.ParseQueryString(served.Result.Body);
                Assert.Equal("salt & pepper = 2", form["Message"]);
                Assert.Equal("a+b%", form["Additional"]);
                Assert.Equal("INFO", form["LogLevel"]);
                // The calling method is sent as the class name without its namespace, followed by
                // the method name.
                Assert.Equal("NetworkTargetTests." + nameof(HttpPostTargetPostsTheEncodedFormFields), form["CallingMethod"]);
                // The target keeps the reply body and the status description of the last post.
                Assert.Equal("stored", target.LastResponse);
                Assert.Equal("OK", target.LastStatusCode);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void WebserviceTargetSendsSoap11AndSoap12Requests()
        {
            string url;
            HttpListener listener = StartHttpListener(out url);
            try
            {
                // The same listener serves both rounds; each round starts a fresh ServeOnce before
                // logging.
                foreach (bool soap11 in new[] { true, false })
                {
                    var target = new WebserviceTarget { Url = url, IsSoap11Request = soap11, WebMethodName = "WriteLog", Namespace = "http://example.org/logging" };
                    // The ${...} placeholders are replaced with entry fields, and "fixed" is sent
                    // as written.
                    target.Parameters.Add("text", "${message}");
                    target.Parameters.Add("severity", "${level}");
                    target.Parameters.Add("caller", "${callingmethod}");
                    target.Parameters.Add("source", "fixed");
                    Task<Request> served = ServeOnce(listener, "<ok/>");
                    TestLog.With(target).Fatal("a < b");
                    Request request = served.Result;

                    // The SOAPAction header is the namespace and the method name joined by a
                    // slash, in both SOAP versions.
                    Assert.Equal("http://example.org/logging/WriteLog", request.Headers["SOAPAction"]);
                    Assert.StartsWith(soap11 ? "text/xml; charset=utf-8" : "application/soap+xml; charset=utf-8", request.ContentType);
                    XNamespace envelope = soap11 ? "http://schemas.xmlsoap.org/soap/envelope/" : "http://www.w3.org/2003/05/soap-envelope";
                    XNamespace service = "http://example.org/logging";
                    // A leading byte-order-mark character is removed before parsing; the method
                    // element sits in the service namespace inside the envelope's Body.
                    XElement method = XDocument.Parse(request.Body.TrimStart('\uFEFF')).Root.Element(envelope + "Body").Element(service + "WriteLog");
                    Assert.Equal(new[] { "a < b", "FATAL", "NetworkTargetTests." + nameof(WebserviceTargetSendsSoap11AndSoap12Requests), "fixed" },
                        new[] { "text", "severity", "caller", "source" }.Select(name => method.Element(service + name).Value));
                }
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Sends one entry through a SOAP 1.1 WebserviceTarget with a message parameter and the
        /// given ones, and returns the method element that the listener received.
        /// </summary>
        private static XElement CallWebservice(Action<NameValueCollection> addParameters)
        {
            string url;
            HttpListener listener = StartHttpListener(out url);
            try
            {
                var target = new WebserviceTarget { Url = url, IsSoap11Request = true, WebMethodName = "WriteLog", Namespace = "http://example.org/logging" };
                target.Parameters.Add("text", "${message}");
                addParameters(target.Parameters);
                Task<Request> served = ServeOnce(listener, "<ok/>");
                TestLog.With(target).Info("no attachment");
                // The wait fails with a readable message if no request arrives within 5 seconds,
                // rather than blocking on Result.
                Assert.True(served.Wait(5000), ReceiveTimeoutMessage);
                XNamespace envelope = "http://schemas.xmlsoap.org/soap/envelope/";
                // Single requires the Body to contain exactly one element, the method call.
                return XDocument.Parse(served.Result.Body.TrimStart('\uFEFF')).Root.Element(envelope + "Body").Elements().Single();
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void WebserviceTargetSendsAnEmptyBinaryDataForAnEntryWithoutAnAttachment()
        {
            XElement method = CallWebservice(parameters => parameters.Add("binarydata", "${binarydata}"));
            // The binarydata parameter is still sent, as an empty element after the message.
            Assert.Equal(new[] { "no attachment", "" }, method.Elements().Select(element => element.Value));
        }

        [Fact]
        public void WebserviceTargetSendsDatesInTheirSchemaFormInAnyCulture()
        {
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // A German culture would format dates with its own separators, so the value must still
            // parse as an XML schema date under it; the culture is restored in finally so it does
            // not leak into other tests on this thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XElement method = CallWebservice(parameters => parameters.Add("date", "${logdate}"));
                string date = method.Elements().Last().Value;
                // The round-trip mode keeps the time zone from the string, and the value must be
                // within a minute of now.
                Assert.True((DateTime.Now - XmlConvert.ToDateTime(date, XmlDateTimeSerializationMode.RoundtripKind)).TotalMinutes < 1, date);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WebserviceTargetLeavesOutAParameterAddedWithoutAValue()
        {
            XElement method = CallWebservice(parameters => parameters.Add("note", null));
            // Only the text parameter appears, so a parameter with a null value adds no element.
            Assert.Equal(new[] { "text" }, method.Elements().Select(element => element.Name.LocalName));
        }
    }
}
