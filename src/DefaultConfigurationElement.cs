/*
 * Maps the attributes of a Default element in app.config onto typed properties that mirror the
 * settings in Defaults. Each property reads and writes the base ConfigurationElement indexer under
 * its attribute name. DefaultConfigurationElementCollection holds these elements under the tag
 * Default and keys them by their name attribute. DefaultConfigurationSection exposes that
 * collection.
 */
using System.Configuration;
using System.Configuration.Internal;

namespace WelroFen
{
    public class DefaultConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// No attribute declares a DefaultValue, so what an omitted attribute yields comes from
        /// System.Configuration, not from the Defaults class.
        /// </summary>
        [ConfigurationProperty("name")]
        public string Name
        {
            // ToString is called on whatever the indexer holds, so the getter depends on the
            // configuration system supplying a value.
            get { return this["name"].ToString(); }

            set { this["name"] = value; }
        }

        [ConfigurationProperty("defaultLoggingMode")]
        public LoggingMode DefaultLoggingMode
        {
            // The configuration system stores the value as the declared property type, and the
            // cast only unboxes it. The enum getters below and all the int and bool getters work
            // the same way.
            get { return (LoggingMode)this["defaultLoggingMode"]; }

            set { this["defaultLoggingMode"] = value; }
        }

        [ConfigurationProperty("defaultMessageFormat")]
        public string DefaultMessageFormat
        {
            get { return this["defaultMessageFormat"].ToString(); }

            set { this["defaultMessageFormat"] = value; }
        }

        [ConfigurationProperty("defaultMaxLogEntries")]
        public int DefaultMaxLogEntries
        {
            get { return (int)this["defaultMaxLogEntries"]; }

            set { this["defaultMaxLogEntries"] = value; }
        }

        [ConfigurationProperty("defaultFileRollingStyle")]
        public RollingStyle DefaultFileRollingStyle
        {
            get { return (RollingStyle)this["defaultFileRollingStyle"]; }

            set { this["defaultFileRollingStyle"] = value; }
        }

        /// <summary>
        /// Together with defaultFileRollingStyle and defaultFileRollingMaxArchiveFiles, this
        /// attribute carries the three file-rolling settings that Defaults starts at Daily,
        /// DiscardMaxLogEntries and 7.
        /// </summary>
        [ConfigurationProperty("defaultRollingTimePeriod")]
        public RollingTimePeriod DefaultRollingTimePeriod
        {
            get { return (RollingTimePeriod)this["defaultRollingTimePeriod"]; }

            set { this["defaultRollingTimePeriod"] = value; }
        }

        [ConfigurationProperty("defaultFileRollingMaxArchiveFiles")]
        public int DefaultFileRollingMaxArchiveFiles
        {
            get { return (int)this["defaultFileRollingMaxArchiveFiles"]; }

            set { this["defaultFileRollingMaxArchiveFiles"] = value; }
        }

        [ConfigurationProperty("defaultDateFormat")]
        public string DefaultDateFormat
        {
            get { return this["defaultDateFormat"].ToString(); }

            set { this["defaultDateFormat"] = value; }
        }

        [ConfigurationProperty("isDebugEnabled")]
        public bool IsDebugEnabled
        {
            get { return (bool)this["isDebugEnabled"]; }

            set { this["isDebugEnabled"] = value; }
        }

        [ConfigurationProperty("isInfoEnabled")]
        public bool IsInfoEnabled
        {
            get { return (bool)this["isInfoEnabled"]; }

            set { this["isInfoEnabled"] = value; }
        }

        [ConfigurationProperty("isWarnEnabled")]
        public bool IsWarnEnabled
        {
            get { return (bool)this["isWarnEnabled"]; }

            set { this["isWarnEnabled"] = value; }
        }

        [ConfigurationProperty("isErrorEnabled")]
        public bool IsErrorEnabled
        {
            get { return (bool)this["isErrorEnabled"]; }

            set { this["isErrorEnabled"] = value; }
        }

        [ConfigurationProperty("isFatalEnabled")]
        public bool IsFatalEnabled
        {
            get { return (bool)this["isFatalEnabled"]; }

            set { this["isFatalEnabled"] = value; }
        }

        [ConfigurationProperty("ignoreDuplicates")]
        public bool IgnoreDuplicates
        {
            get { return (bool)this["ignoreDuplicates"]; }

            set { this["ignoreDuplicates"] = value; }
        }

        /// <summary>
        /// The same unit as Defaults.StackInactivityTimeout, which the code treats as seconds.
        /// </summary>
        [ConfigurationProperty("stackInactivityTimeout")]
        public int StackInactivityTimeout
        {
            get { return (int)this["stackInactivityTimeout"]; }

            set { this["stackInactivityTimeout"] = value; }
        }

        [ConfigurationProperty("autoIncreaseLevel")]
        public bool AutoIncreaseLevel
        {
            get { return (bool)this["autoIncreaseLevel"]; }

            set { this["autoIncreaseLevel"] = value; }
        }

        [ConfigurationProperty("isFailSafeLoggingEnabled")]
        public bool IsFailSafeLoggingEnabled
        {
            get { return (bool)this["isFailSafeLoggingEnabled"]; }

            set { this["isFailSafeLoggingEnabled"] = value; }
        }

        /// <summary>
        /// The attribute name drops the Get prefix used by Configuration.GetCallingMethodDetails
        /// and Defaults.GetCallingMethodDetails.
        /// </summary>
        [ConfigurationProperty("callingMethodDetails")]
        public bool CallingMethodDetails
        {
            get { return (bool)this["callingMethodDetails"]; }

            set { this["callingMethodDetails"] = value; }
        }

        [ConfigurationProperty("environmentInfo")]
        public bool EnvironmentInfo
        {
            get { return (bool)this["environmentInfo"]; }

            set { this["environmentInfo"] = value; }
        }

        [ConfigurationProperty("defaultBufferSize")]
        public int DefaultBufferSize
        {
            get { return (int)this["defaultBufferSize"]; }

            set { this["defaultBufferSize"] = value; }
        }

        [ConfigurationProperty("maxDuplicates")]
        public int MaxDuplicates
        {
            get { return (int)this["maxDuplicates"]; }

            set { this["maxDuplicates"] = value; }
        }

        /// <summary>
        /// The same value as Defaults.SkipFrames, where 1 marks the first frame outside the library
        /// as the caller.
        /// </summary>
        [ConfigurationProperty("skipFrames")]
        public int SkipFrames
        {
            get { return (int)this["skipFrames"]; }

            set { this["skipFrames"] = value; }
        }
    }

    /// <summary>
    /// AddItemName and ElementName both equal Default, so each child tag must be Default for the
    /// collection to parse it.
    /// </summary>
    [ConfigurationCollection(typeof(DefaultConfigurationElement), CollectionType = ConfigurationElementCollectionType.BasicMap, AddItemName = "Default")]
    public class DefaultConfigurationElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// BaseAdd stores the element under the key returned by GetElementKey, which is its Name.
        /// </summary>
        public void Add(DefaultConfigurationElement element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// The lookup is by the name attribute, not by position; the result of BaseGet is cast
        /// straight to the element type.
        /// </summary>
        public DefaultConfigurationElement GetElementByName(string elementName)
        {
            return (DefaultConfigurationElement)BaseGet(elementName);
        }

        public void RemoveElement(string elementName)
        {
            BaseRemove(elementName);
        }

        /// <summary>
        /// Called by the configuration system for each Default tag it reads, before the attributes
        /// are filled in.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new DefaultConfigurationElement();
        }

        /// <summary>
        /// Two Default elements with the same name attribute produce the same key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DefaultConfigurationElement)element).Name;
        }

        protected override string ElementName
        {
            get { return "Default"; }
        }

        /// <summary>
        /// Matches the CollectionType in the attribute above, so the map style is the same whether
        /// read through the attribute or through this property.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }
    }
}
