using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Fires log information at a web service (SOAP service)
    /// </summary>
    /// <remarks>
    /// ************** Sample ***************
    /// 
    /// <System.Web.Services.WebMethodAttribute(), _
    /// System.Web.Services.Protocols.SoapHeaderAttribute("Credentials")> _
    /// Public Sub SaveLoggedMessageObject(ByVal logger As String, ByVal level As String, _
    /// ByVal logdate As DateTime, ByVal lastlogtime As DateTime, ByVal username As String, _
    /// ByVal machinename As String, ByVal assemblyname As String, ByVal namespace As String, _
    /// ByVal methodname As String, ByVal filename As String, ByVal linenumber As String, _
    /// ByVal processname As String, ByVal elapsedmilliseconds As Long, ByVal elapsedseconds As Long, _
    /// ByVal callingmethod As String, ByVal additionaldata As String, ByVal binarydata As Byte(), _
    /// ByVal message As String)
    /// 
    ///
    ///     Config.xml.....
    /// <logger name="Webservice" enabled="true">
    /// 
    /// <logtarget type="WebserviceTarget">
    /// 
    /// <webService url="http://localhost/LogServiceStub/ws_Logger.asmx" method="SaveLoggedMessageObject" isSoap11Request="false" encoding="utf-8" namespace="http://logging.example" headers="" >
    /// 
    /// <parameters>        
    ///      
    ///     <parameter name="logger" value="${logger}" type="String"/>        
    ///     <parameter name="level" value="${level}" type="String" />
    ///     <parameter name="logdate" value="${logdate}" type="DateTime" />
    ///     <parameter name="lastlogtime" value="${lastlogtime}" type="DateTime" />        
    ///     <parameter name="username" value="${username}" type="String" />
    ///     <parameter name="machinename" value="${machinename}" type="String" />
    ///     <parameter name="assemblyname" value="${assemblyname}" type="String" />
    ///     <parameter name="namespace" value="${namespace}" type="String" />
    ///     <parameter name="methodname" value="${methodname}" type="String" />
    ///     <parameter name="filename" value="${filename}" type="String" />
    ///     <parameter name="linenumber" value="${linenumber}" type="String" />
    ///     <parameter name="processname" value="${processname}" type="String" />
    ///     <parameter name="elapsedmilliseconds" value="${elapsedmilliseconds}" type="Long" />
    ///     <parameter name="elapsedseconds" value="${elapsedseconds}" type="Long" />
    ///     <parameter name="callingmethod" value="${callingmethod}" type="String" />
    ///     <parameter name="additionaldata" value="${additionaldata}" type="String" />
    ///     <parameter name="binarydata" value="${binarydata}" type="Binary" />
    ///     <parameter name="message" value="${message}" type="String" />
    ///   
    /// </parameters>  
    /// </webService>
    /// </logtarget>   
    /// </logger>
    /// </remarks>
    [Serializable]
    public class WebserviceTarget : BaseTarget
    {

        #region Fields

        string _url;
        /// <summary>
        /// Must be set before logging. new Uri throws on null or on a relative address.
        /// </summary>
        public string Url { get => _url; set => _url = value; }
        bool _isSoap11Request;
        public bool IsSoap11Request { get => _isSoap11Request; set => _isSoap11Request = value; }
        string _webMethodName;
        public string WebMethodName { get => _webMethodName; set => _webMethodName = value; }
        string _namespace;
        public string Namespace { get => _namespace; set => _namespace = value; }
        /// <summary>
        /// Used both for the charset in Content-Type and for the XML writer, so the declared and
        /// actual encodings agree.
        /// </summary>
        Encoding _currentEncoding;
        [XmlIgnore]
        public Encoding CurrentEncoding { get => _currentEncoding; set => _currentEncoding = value; }
        /// <summary>
        /// Each key becomes a child element name under the method element. Its first value is
        /// either a ${...} placeholder or literal text sent unchanged.
        /// </summary>
        NameValueCollection _parameters;
        [XmlIgnore]
        public NameValueCollection Parameters { get => _parameters; set => _parameters = value; }
        #endregion

        #region Properties

        public WebserviceTarget() : base()
        {
            Name = "WebserviceTarget";
            Parameters = new NameValueCollection();
            CurrentEncoding = Encoding.UTF8;
        }

        #endregion

        #region Methods
        private void SetRequestHeaders(HttpWebRequest request)
        {

            if (Namespace.EndsWith("/", StringComparison.Ordinal))
            {
                request.Headers["SOAPAction"] = Namespace + WebMethodName;
            }
            else
            {
                request.Headers["SOAPAction"] = Namespace + "/" + WebMethodName;
            }
        }

        /// <summary>
        /// Wraps a byte array into a well-formed SOAP request.
        /// </summary>
        private byte[] GetRequestData(HttpWebRequest request, LogEntry entry)
        {

            request.Method = "POST";

            // SOAP 1.1 uses text/xml and SOAP 1.2 uses application/soap+xml. The envelope
            // namespace written below follows the same flag.
            if (IsSoap11Request)
            {
                request.ContentType = "text/xml; charset=" + CurrentEncoding.WebName;
            }
            else
            {
                request.ContentType = "application/soap+xml; charset=" + CurrentEncoding.WebName;
            }

            request.KeepAlive = true;
            SetRequestHeaders(request);

            using (var ms = new MemoryStream())
            {
                // Output is buffered in the writer. The Flush before ToArray is what moves the XML
                // into the stream.
                var writer = XmlWriter.Create(ms, new XmlWriterSettings
                {
                    Encoding = CurrentEncoding
                });

                //' Build Soap Message

                if (IsSoap11Request)
                {
                    //<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" >
                    writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");

                    //<soap:Body>
                    writer.WriteStartElement("Body", "http://schemas.xmlsoap.org/soap/envelope/");
                }
                else
                {
                    //<soap12:Envelope xmlns:soap12="http://www.w3.org/2003/05/soap-envelope" >
                    writer.WriteStartElement("soap12", "Envelope", "http://www.w3.org/2003/05/soap-envelope");

                    //<soap12:Body>
                    writer.WriteStartElement("Body", "http://www.w3.org/2003/05/soap-envelope");
                }

                //' Soap body content

                //<MethodName xmlns:"Namespace">
                writer.WriteStartElement(WebMethodName, Namespace);
                for (int i = 0; i < Parameters.Count; i++)
                {
                    string logValueName, currentLogValue;

                    // Keys added without a value are skipped, so no element is written for them.
                    if (Parameters.GetValues(i) != null)
                    {
                        logValueName = Parameters.GetValues(i)[0];
                        currentLogValue = logValueName;

                        // Placeholders are compared case-sensitively. Any other value, such as
                        // "${Message}", is sent as literal text.
                        if (logValueName.CompareTo("${message}") == 0)
                        {
                            currentLogValue = entry.Message;
                        }
                        else if (logValueName.CompareTo("${logger}") == 0)
                        {
                            currentLogValue = entry.ClassName;
                        }
                        else if (logValueName.CompareTo("${level}") == 0)
                        {
                            currentLogValue = entry.Level.ToString();
                        }
                        else if (logValueName.CompareTo("${logdate}") == 0)
                        {
                            // Dates and numbers go in their XML schema form, whatever the culture.
                            currentLogValue = XmlConvert.ToString(entry.LogDate, XmlDateTimeSerializationMode.RoundtripKind);
                        }
                        else if (logValueName.CompareTo("${lastlogtime}") == 0)
                        {
                            currentLogValue = XmlConvert.ToString(entry.LastLogTime, XmlDateTimeSerializationMode.RoundtripKind);
                        }
                        else if (logValueName.CompareTo("${username}") == 0)
                        {
                            currentLogValue = entry.UserName;
                        }
                        else if (logValueName.CompareTo("${machinename}") == 0)
                        {
                            currentLogValue = entry.MachineName;
                        }
                        else if (logValueName.CompareTo("${currentappdomain}") == 0)
                        {
                            currentLogValue = entry.CurrentAppDomain;
                        }
                        else if (logValueName.CompareTo("${assemblyname}") == 0)
                        {
                            currentLogValue = entry.AssemblyName;
                        }
                        else if (logValueName.CompareTo("${namespace}") == 0)
                        {
                            currentLogValue = entry.Namespace;
                        }
                        else if (logValueName.CompareTo("${methodname}") == 0)
                        {
                            currentLogValue = entry.MethodName;
                        }
                        else if (logValueName.CompareTo("${filename}") == 0)
                        {
                            currentLogValue = entry.FileName;
                        }
                        else if (logValueName.CompareTo("${linenumber}") == 0)
                        {
                            currentLogValue = entry.LineNumber;
                        }
                        else if (logValueName.CompareTo("${processname}") == 0)
                        {
                            currentLogValue = entry.ProcessName;
                        }
                        else if (logValueName.CompareTo("${elapsedmilliseconds}") == 0)
                        {
                            currentLogValue = XmlConvert.ToString(entry.ElapsedMilliseconds);
                        }
                        else if (logValueName.CompareTo("${elapsedseconds}") == 0)
                        {
                            currentLogValue = XmlConvert.ToString(entry.ElapsedSeconds);
                        }
                        else if (logValueName.CompareTo("${callingmethod}") == 0)
                        {
                            currentLogValue = entry.CallingMethod;
                        }
                        else if (logValueName.CompareTo("${additionaldata}") == 0)
                        {
                            currentLogValue = entry.AdditionalData;
                        }
                        else if (logValueName.CompareTo("${binarydata}") == 0)
                        {
                            // Binary data is decoded as text in CurrentEncoding, not sent as
                            // base64; an entry without an attachment sends an empty element.
                            currentLogValue = entry.BinaryData == null ? string.Empty : CurrentEncoding.GetString(entry.BinaryData);
                        }

                        //<param1 /> <param2 /> ... 
                        writer.WriteElementString(Parameters.Keys[i], currentLogValue);
                    }
                }

                // Closes method, Body and Envelope in that order. The Body element reuses the soap
                // or soap12 prefix already declared for its namespace.
                writer.WriteEndElement(); // </MethodName>
                writer.WriteEndElement(); // </soap:Body>
                writer.WriteEndElement(); // </soap:Envelope>

                writer.Flush();

                return ms.ToArray();
            }
        }
        /// <summary>
        /// Sends a log message as a SOAP message to a Webservice.
        /// </summary>
        /// <param name="entry"></param>
        public override bool LogMessage(LogEntry entry)
        {
            // A new request is made per message. The body is built before the request stream is
            // opened because method, headers and content type must be set first.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Url));
            byte[] soapMessage = GetRequestData(request, entry);

            if (soapMessage != null && soapMessage.Length > 0)
            {
                using (Stream stm = request.GetRequestStream())
                    stm.Write(soapMessage, 0, soapMessage.Length);
            }

            // An HTTP error status makes GetResponse throw WebException, so reaching the return
            // means the service answered without error. The response body is read but not used.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // Read the response stream
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                reader.ReadToEnd();
            }
            return true;
        }
        #endregion
    }
}
