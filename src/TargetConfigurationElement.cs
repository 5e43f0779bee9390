/*
 * Maps the attributes of one Target element in the configuration file onto typed properties, each
 * stored in and read from the ConfigurationElement property bag under its attribute name. The same
 * element holds settings for many kinds of target: formatting, level, filters, mail, database,
 * rolling files, network, event log, message queue, performance counter and web service. String
 * getters call ToString on the stored value, while the filter getters turn a missing value into an
 * empty string and their setters ignore null. The currentEncoding attribute passes through the
 * nested converter on its way to and from an Encoding.
 */
namespace WelroFen
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Declares no fields of its own; every value lives in the base class's property collection, so
    /// the string used in each indexer must match the name in the ConfigurationProperty attribute
    /// above it.
    /// </summary>
    public class TargetConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Name is the value TargetConfigurationElementCollection uses as this element's key, so it
        /// is what GetElementByName and RemoveElement look up.
        /// </summary>
        [ConfigurationProperty("name")]
        public string Name { get { return this["name"].ToString(); } set { this["name"] = value; } }

        [ConfigurationProperty("header")]
        public string Header { get { return this["header"].ToString(); } set { this["header"] = value; } }

        [ConfigurationProperty("footer")]
        public string Footer { get { return this["footer"].ToString(); } set { this["footer"] = value; } }

        [ConfigurationProperty("messageFormat")]
        public string MessageFormat { get { return this["messageFormat"].ToString(); } set { this["messageFormat"] = value; } }

        /// <summary>
        /// The stored value is unboxed straight to LoggingMode; the configuration system has
        /// already turned the attribute text, such as mode="Asynchronous", into the enum.
        /// </summary>
        [ConfigurationProperty("mode")]
        public LoggingMode Mode { get { return (LoggingMode)this["mode"]; } set { this["mode"] = value; } }

        [ConfigurationProperty("dateFormat")]
        public string DateFormat { get { return this["dateFormat"].ToString(); } set { this["dateFormat"] = value; } }

        [ConfigurationProperty("minimumLevel")]
        public LoggingLevel MinimumLevel { get { return (LoggingLevel)this["minimumLevel"]; } set { this["minimumLevel"] = value; } }

        /// <summary>
        /// When no value is stored the getter returns an empty string instead of calling ToString
        /// on null, and the setter drops null, so assigning null keeps whatever value was there
        /// before.
        /// </summary>
        [ConfigurationProperty("assemblyNameFilter")]
        public string AssemblyNameFilter { get { return this["assemblyNameFilter"] != null ? this["assemblyNameFilter"].ToString() : string.Empty; } set { if (value != null) this["assemblyNameFilter"] = value; } }

        /// <summary>
        /// Same null handling as AssemblyNameFilter; the same holds for the other filter properties
        /// below.
        /// </summary>
        [ConfigurationProperty("namespaceFilter")]
        public string NamespaceFilter { get { return this["namespaceFilter"] != null ? this["namespaceFilter"].ToString() : string.Empty; } set { if (value != null) this["namespaceFilter"] = value; } }

        [ConfigurationProperty("classNameFilter")]
        public string ClassNameFilter { get { return this["classNameFilter"] != null ? this["classNameFilter"].ToString() : string.Empty; } set { if (value != null) this["classNameFilter"] = value; } }
    
        [ConfigurationProperty("methodNameFilter")]
        public string MethodNameFilter { get { return this["methodNameFilter"] != null ? this["methodNameFilter"].ToString() : string.Empty; } set { if (value != null) this["methodNameFilter"] = value; } }

        [ConfigurationProperty("threadNameFilter")]
        public string ThreadNameFilter { get { return this["threadNameFilter"] != null ? this["threadNameFilter"].ToString() : string.Empty; } set { if (value != null) this["threadNameFilter"] = value; } }

        [ConfigurationProperty("userNameFilter")]
        public string UserNameFilter { get { return this["userNameFilter"] != null ? this["userNameFilter"].ToString() : string.Empty; } set { if (value != null) this["userNameFilter"] = value; } }

        [ConfigurationProperty("machineNameFilter")]
        public string MachineNameFilter { get { return this["machineNameFilter"] != null ? this["machineNameFilter"].ToString() : string.Empty; } set { if (value != null) this["machineNameFilter"] = value; } }

        [ConfigurationProperty("connectionString")]
        public string ConnectionString { get { return this["connectionString"].ToString(); } set { this["connectionString"] = value; } }

        /// <summary>
        /// Zero, a negative value or none means no limit and reads back as null; for example
        /// maxEntries="0" gives null, maxEntries="500" gives 500.
        /// </summary>
        [ConfigurationProperty("maxEntries")]
        public int? MaxEntries { get { return (int?)this["maxEntries"] > 0 ? (int?)this["maxEntries"] : null; } set { this["maxEntries"] = value; } }

        /// <summary>
        /// fromEmail through password form the mail settings; addresses are kept as single strings
        /// exactly as written in the file.
        /// </summary>
        [ConfigurationProperty("fromEmail")]
        public string FromEmail { get { return this["fromEmail"].ToString(); } set { this["fromEmail"] = value; } }

        [ConfigurationProperty("toEmail")]
        public string ToEmail { get { return this["toEmail"].ToString(); } set { this["toEmail"] = value; } }

        [ConfigurationProperty("bcc")]
        public string Bcc { get { return this["bcc"].ToString(); } set { this["bcc"] = value; } }

        [ConfigurationProperty("cc")]
        public string Cc { get { return this["cc"].ToString(); } set { this["cc"] = value; } }

        [ConfigurationProperty("subject")]
        public string Subject { get { return this["subject"].ToString(); } set { this["subject"] = value; } }

        [ConfigurationProperty("body")]
        public string Body { get { return this["body"].ToString(); } set { this["body"] = value; } }

        /// <summary>
        /// Unboxed directly to bool, like CreateNewQueue and IsSoap11Request further down.
        /// </summary>
        [ConfigurationProperty("isBodyHtml")]
        public bool IsBodyHtml { get { return (bool)this["isBodyHtml"]; } set { this["isBodyHtml"] = value; } }

        [ConfigurationProperty("smtpServer")]
        public string SmtpServer { get { return this["smtpServer"].ToString(); } set { this["smtpServer"] = value; } }

        [ConfigurationProperty("smtpPort")]
        public int SmtpPort { get { return (int)this["smtpPort"]; } set { this["smtpPort"] = value; } }

        [ConfigurationProperty("userName")]
        public string UserName { get { return this["userName"].ToString(); } set { this["userName"] = value; } }

        [ConfigurationProperty("password")]
        public string Password { get { return this["password"].ToString(); } set { this["password"] = value; } }

        [ConfigurationProperty("tableName")]
        public string TableName { get { return this["tableName"].ToString(); } set { this["tableName"] = value; } }

        /// <summary>
        /// A plain int, unlike MaxEntries: the getter returns the stored number as it is, with no
        /// mapping of zero or negative values to null.
        /// </summary>
        [ConfigurationProperty("maxLogEntries")]
        public int MaxLogEntries { get { return (int)this["maxLogEntries"]; } set { this["maxLogEntries"] = value; } }

        /// <summary>
        /// fileRollingStyle, fileRollingMaxArchiveFiles, fileRollingMaxSize and
        /// fileRollingTimePeriod together describe how a file target rolls.
        /// </summary>
        [ConfigurationProperty("fileRollingStyle")]
        public RollingStyle FileRollingStyle { get { return (RollingStyle)this["fileRollingStyle"]; } set { this["fileRollingStyle"] = value; } }

        [ConfigurationProperty("fileRollingMaxArchiveFiles")]
        public int FileRollingMaxArchiveFiles { get { return (int)this["fileRollingMaxArchiveFiles"]; } set { this["fileRollingMaxArchiveFiles"] = value; } }

        [ConfigurationProperty("fileRollingMaxSize")]
        public int FileRollingMaxSize { get { return (int)this["fileRollingMaxSize"]; } set { this["fileRollingMaxSize"] = value; } }

        /// <summary>
        /// The only attribute in this class with an explicit DefaultValue, so an element that omits
        /// fileRollingTimePeriod reads back as Daily.
        /// </summary>
        [ConfigurationProperty("fileRollingTimePeriod", DefaultValue = RollingTimePeriod.Daily)]
        public RollingTimePeriod FileRollingTimePeriod { get { return (RollingTimePeriod)this["fileRollingTimePeriod"]; } set { this["fileRollingTimePeriod"] = value; } }

        [ConfigurationProperty("logFilePath")]
        public string LogFilePath { get { return this["logFilePath"].ToString(); } set { this["logFilePath"] = value; } }

        [ConfigurationProperty("storedProcedureName")]
        public string StoredProcedureName { get { return this["storedProcedureName"].ToString(); } set { this["storedProcedureName"] = value; } }

        [ConfigurationProperty("address")]
        public string Address { get { return this["address"].ToString(); } set { this["address"] = value; } }

        /// <summary>
        /// Unlike every other attribute here, the name starts with a capital letter, and
        /// configuration attribute names are matched by exact case, so the file must spell it
        /// NetworkType.
        /// </summary>
        [ConfigurationProperty("NetworkType")]
        public NetworkType NetworkType { get { return (NetworkType)this["NetworkType"]; } set { this["NetworkType"] = value; } }

        [ConfigurationProperty("eventLogName")]
        public string EventLogName { get { return this["eventLogName"].ToString(); } set { this["eventLogName"] = value; } }

        [ConfigurationProperty("eventLogSource")]
        public string EventLogSource { get { return this["eventLogSource"].ToString(); } set { this["eventLogSource"] = value; } }

        [ConfigurationProperty("queue")]
        public string Queue { get { return this["queue"].ToString(); } set { this["queue"] = value; } }

        [ConfigurationProperty("messageLabel")]
        public string MessageLabel { get { return this["messageLabel"].ToString(); } set { this["messageLabel"] = value; } }

        [ConfigurationProperty("createNewQueue")]
        public bool CreateNewQueue { get { return (bool)this["createNewQueue"]; } set { this["createNewQueue"] = value; } }

        /// <summary>
        /// Typed as System.Messaging.MessagePriority, so the attribute takes one of that enum's
        /// names, for example priority="High".
        /// </summary>
        [ConfigurationProperty("priority")]
        public System.Messaging.MessagePriority Priority { get { return (System.Messaging.MessagePriority)this["priority"]; } set { this["priority"] = value; } }

        [ConfigurationProperty("url")]
        public string Url { get { return this["url"].ToString(); } set { this["url"] = value; } }

        [ConfigurationProperty("counterName")]
        public string CounterName { get { return this["counterName"].ToString(); } set { this["counterName"] = value; } }

        [ConfigurationProperty("instance")]
        public string Instance { get { return this["instance"].ToString(); } set { this["instance"] = value; } }

        [ConfigurationProperty("category")]
        public string Category { get { return this["category"].ToString(); } set { this["category"] = value; } }

        /// <summary>
        /// counterName, instance, category and type describe a performance counter; type is unboxed
        /// to System.Diagnostics.PerformanceCounterType.
        /// </summary>
        [ConfigurationProperty("type")]
        public System.Diagnostics.PerformanceCounterType Type { get { return (System.Diagnostics.PerformanceCounterType)this["type"]; } set { this["type"] = value; } }

        [ConfigurationProperty("currentIpAddress")]
        public string CurrentIpAddress { get { return this["currentIpAddress"].ToString(); } set { this["currentIpAddress"] = value; } }

        [ConfigurationProperty("port")]
        public int Port { get { return (int)this["port"]; } set { this["port"] = value; } }

        /// <summary>
        /// The configuration system converts the attribute text to a Uri; the getter only casts the
        /// stored object.
        /// </summary>
        [ConfigurationProperty("uri")]
        public Uri Uri { get { return (Uri)this["uri"]; } set { this["uri"] = value; } }

        [ConfigurationProperty("isSoap11Request")]
        public bool IsSoap11Request { get { return (bool)this["isSoap11Request"]; } set { this["isSoap11Request"] = value; } }

        [ConfigurationProperty("webMethodName")]
        public string WebMethodName { get { return this["webMethodName"].ToString(); } set { this["webMethodName"] = value; } }
        
        [ConfigurationProperty("namespace")]
        public string Namespace { get { return this["namespace"].ToString(); } set { this["namespace"] = value; } }

        /// <summary>
        /// The attribute holds the encoding's web name, such as "utf-8".
        /// </summary>
        [ConfigurationProperty("currentEncoding")]
        [TypeConverter(typeof(EncodingConverter))]
        public Encoding CurrentEncoding { get { return (Encoding)this["currentEncoding"]; } set { this["currentEncoding"] = value; } }

        /// <summary>
        /// Turns the currentEncoding attribute into its Encoding and back into its web name.
        /// </summary>
        internal sealed class EncodingConverter : ConfigurationConverterBase
        {
            /// <summary>
            /// Receives the raw attribute text when the element is read.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                // Encoding.GetEncoding throws for a name it does not know, so a misspelled
                // encoding makes reading this property fail instead of falling back to a default.
                return Encoding.GetEncoding((string)value);
            }

            /// <summary>
            /// Used when the element is written back to the file.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                // Writes the web name, so Encoding.UTF8 is saved as "utf-8", which ConvertFrom
                // turns back into the same encoding.
                return ((Encoding)value).WebName;
            }
        }
    }
}
