/*
 * Picks the logging configuration from the first source found. The order is a Log.Config XML file
 * in the application base directory, then a LoggingTargets section in the application
 * configuration, then a fixed target set chosen by the hosting environment. Static helpers
 * round-trip any class through XmlSerializer, to and from strings or files. The file variants pass
 * the path through Common.Util.ReplaceFilePathTags before opening it.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace WelroFen
{
    public class ConfigurationLogic
    {
        /// <summary>
        /// Joined to AppDomain.CurrentDomain.BaseDirectory; with a base directory of C:\App\ the
        /// file read is C:\App\Log.Config.
        /// </summary>
        internal const string CONFIG_FILE_NAME = "Log.Config";

        /// <summary>
        /// Log.Config wins even when app.config also has a LoggingTargets section. A null here
        /// means only that the file is absent, while an unreadable file throws out of this method.
        /// </summary>
        public Configuration LoadConfiguration()
        {
            var config = LoadFromConfigFile();

            if (config != null)
                return config;

            if (AppConfigExists())
                return LoadConfigFromAppConfig();
            else
                return LoadBasedOnWebVsDesktop();
        }

        /// <summary>
        /// Returns null only when the file does not exist. A malformed file makes XmlSerializer
        /// throw instead of falling back to the other sources.
        /// </summary>
        public Configuration LoadFromConfigFile()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE_NAME);

            if (File.Exists(configPath))
                return DeserializeFromXml<Configuration>(configPath);

            return null;
        }

        private bool AppConfigExists()
        {
            // Only the presence of the section decides, not whether it holds any targets.
            return (AppConfigLogic.CurrentConfiguration.Sections["LoggingTargets"] != null);
        }

        public Configuration LoadConfigFromAppConfig()
        {
            // Resets AppConfigLogic.CurrentConfiguration before AppConfigExists and the section
            // lookup below read it again.
            AppConfigLogic.CurrentConfiguration = null;

            var configuration = new Configuration();

            // Without the section the result has an empty Targets list, and the settings are
            // whatever Defaults currently holds.
            if (!AppConfigExists())
                return configuration;
            
            // Defaults are applied before targets, and both calls fill the same configuration
            // object.
            var defaults = AppConfigLogic.CreateDefaultConfigurationSection("Default");
            AppConfigLogic.InitializeConfigurationFromAppConfig(configuration, defaults);

            // The explicit cast throws InvalidCastException if the section registered under
            // LoggingTargets is of another type.
            var logTargets = (LoggingTargetConfigurationSection)AppConfigLogic.CurrentConfiguration.Sections["LoggingTargets"];
            AppConfigLogic.InitializeConfigurationFromAppConfig(configuration, logTargets);

            return configuration;
        }

        /// <summary>
        /// In a WinForms application this adds a file target and a console target. Outside
        /// WinForms, anything that is not a web service gets a ResponseWriteTarget. A web service
        /// gets no targets at all.
        /// </summary>
        public Configuration LoadBasedOnWebVsDesktop()
        {
            var configuration = new Configuration();

            if (Common.Util.InWinFormApplication())
            {
                configuration.Targets.Add(new WelroFen.Targets.FileTarget());
                configuration.Targets.Add(new WelroFen.Targets.ConsoleTarget());

                return configuration;
            }

            if (!Common.Util.InWebService())
                configuration.Targets.Add(new WelroFen.Targets.ResponseWriteTarget());

            return configuration;
        }

        /// <summary>
        /// Works on an in-memory string; unlike the file variants, no path tags are replaced.
        /// </summary>
        public static string SerializeToXmlString<T>(T value) where T : class
        {
            using (TextWriter stringWriter = new StringWriter())
            {
                var serializer = new XmlSerializer(typeof(T));

                serializer.Serialize(stringWriter, value);

                return stringWriter.ToString();
            }
        }

        public static T DeserializeFromXmlString<T>(string xmlString) where T : class
        {
            using (TextReader textReader = new StringReader(xmlString))
            {
                var serializer = new XmlSerializer(typeof(T));

                return (T)serializer.Deserialize(textReader);
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file at the resolved path.
        /// </summary>
        public static void SerializeToXml<T>(T value, string filePath) where T : class
        {
            using (var fileStream = new FileStream(Common.Util.ReplaceFilePathTags(filePath), FileMode.Create))
            {
                var serializer = new XmlSerializer(typeof(T));

                serializer.Serialize(fileStream, value);
            }
        }

        /// <summary>
        /// Exceptions from opening the file or from deserializing reach the caller unchanged.
        /// </summary>
        public static T DeserializeFromXml<T>(string filePath) where T : class
        {
            using (var streamReader = new StreamReader(Common.Util.ReplaceFilePathTags(filePath)))
            {
                var serializer = new XmlSerializer(typeof(T));

                return (T)serializer.Deserialize(streamReader);
            }
        }
    }
}
