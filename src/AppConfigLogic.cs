/*
 * Moves logging settings between the in-memory Configuration and .NET configuration files. It
 * opens one System.Configuration.Configuration and caches it in a static field: the web root
 * config, the executable's own config, or an external file. The save methods write a Default
 * section and a LoggingTargets section from Log.Config or from a given configuration. The load
 * methods copy a Default section onto a configuration and build targets from a LoggingTargets
 * section by reflection. ExternalConfigurationFilePath must be set before the first
 * CurrentConfiguration read. Otherwise CurrentConfiguration must be set to null so that the next
 * read reopens the file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using WelroFen.Common;
using WelroFen.Targets;

namespace WelroFen
{
    public class AppConfigLogic
    {
        /// <summary>
        /// Cached configuration shared by every caller in the process. While it is null, the next
        /// CurrentConfiguration read opens a configuration again.
        /// </summary>
        private static System.Configuration.Configuration _config;
        /// <summary>
        /// File to open instead of the executable's own config. It is read only while the cache is
        /// empty, and never in a web application.
        /// </summary>
        private static string _externalConfigurationFilePath;

        public static string ExternalConfigurationFilePath
        {
            get { return _externalConfigurationFilePath; }
            set { _externalConfigurationFilePath = value; }
        }

        public static System.Configuration.Configuration CurrentConfiguration
        {
            get
            {
                // The configuration is opened on the first read and cached. In a web application
                // the root config is opened and ExternalConfigurationFilePath plays no part.
                if (_config == null)
                {
                    if (!Util.InWinFormApplication())
                    {
                        _config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~/");
                    }
                    else
                    {
                        // With no external path, the running executable's own config file is
                        // opened.
                        if (string.IsNullOrEmpty(ExternalConfigurationFilePath))
                        {
                            _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        }
                        else
                        {
                            if (File.Exists(ExternalConfigurationFilePath))
                            {
                                // A path ending in .config is mapped and opened as given. Any
                                // other path is taken as an executable, and OpenExeConfiguration
                                // opens that path with .config appended, so tool.exe gives
                                // tool.exe.config. The check is case-sensitive, so a name ending
                                // in .CONFIG takes the second branch.
                                if (ExternalConfigurationFilePath.EndsWith(".config"))
                                {
                                    _config =
                                    ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ExternalConfigurationFilePath }, ConfigurationUserLevel.None);
                                }
                                else
                                {
                                    _config = ConfigurationManager.OpenExeConfiguration(ExternalConfigurationFilePath);
                                }
                            }
                            else
                            {
                                // A missing file leaves the cache null, so the next read tries
                                // again.
                                throw new Exception("External configuration file not found.");
                            }
                        }
                    }
                }
                return _config;
            }
            // Setting null makes the next read reopen, which is how a changed
            // ExternalConfigurationFilePath takes effect.
            set { _config = value; }
        }


        /// <summary>
        /// Writes the defaults and then the targets, both from the static Log.Config, and saves the
        /// file once for each half. The target section is emptied and rebuilt, so targets no longer
        /// in Log.Config are dropped from the file.
        /// </summary>
        public static void SaveConfiguration()
        {
            DefaultConfigurationSection defaultSection = CreateDefaultConfigurationSection("Default");
            CreateDefaultConfigurationElement(defaultSection, Log.Config);
            SaveConfiguration(defaultSection, "Default");

            LoggingTargetConfigurationSection section = CreateConfigurationSection("LoggingTargets");
            // The names are copied into a list first, because removing elements while enumerating
            // the same collection would break the enumeration.
            List<string> targetNames = section.Targets.Cast<TargetConfigurationElement>().Select(target => target.Name).ToList();
            foreach (string targetName in targetNames)
            {
                section.Targets.RemoveElement(targetName);
            }
            foreach (BaseTarget target in Log.Config.Targets)
            {
                CreateConfigurationElement(section, target);
            }
            SaveConfiguration(section, "LoggingTargets");
        }

        /// <summary>
        /// Looks up the fixed key LoggingTargets. When that key is absent, a new section is
        /// returned that is not yet part of the configuration; SaveConfiguration attaches it. A
        /// section of another type under that key makes the cast throw.
        /// </summary>
        public static LoggingTargetConfigurationSection CreateConfigurationSection(string sectionName)
        {
            var section = (LoggingTargetConfigurationSection)CurrentConfiguration.Sections["LoggingTargets"];
            if (CurrentConfiguration.Sections["LoggingTargets"] == null)
            {
                section = new LoggingTargetConfigurationSection();
            }
            return section;
        }

        /// <summary>
        /// Same pattern for the fixed key Default, with the same attach-on-save behaviour.
        /// </summary>
        public static DefaultConfigurationSection CreateDefaultConfigurationSection(string sectionName)
        {
            var section = (DefaultConfigurationSection)CurrentConfiguration.Sections["Default"];
            if (CurrentConfiguration.Sections["Default"] == null)
            {
                section = new DefaultConfigurationSection();
            }
            return section;
        }

        /// <summary>
        /// Replaces any element with the same Name, so names act as keys. Two targets both named
        /// FileTarget leave one element, built from whichever came later.
        /// </summary>
        public static void CreateConfigurationElement(LoggingTargetConfigurationSection section, BaseTarget target)
        {
            if (section.Targets.GetElementByName(target.Name) != null) section.Targets.RemoveElement(target.Name);

            TargetConfigurationElement element = BuildTargetConfigurationElement(target);
            section.Targets.Add(element);
        }

        /// <summary>
        /// The defaults section holds a single element under the name Default, the same name
        /// BuildDefaultConfigurationElement sets.
        /// </summary>
        public static void CreateDefaultConfigurationElement(DefaultConfigurationSection section, Configuration configuration)
        {
            if (section.Defaults.GetElementByName("Default") != null) section.Defaults.RemoveElement("Default");

            DefaultConfigurationElement element = BuildDefaultConfigurationElement(configuration);
            section.Defaults.Add(element);
        }

        /// <summary>
        /// The section is added only when the key is missing, because a section that is already
        /// attached was changed in place. Save with Modified writes the changed parts.
        /// RefreshSection makes ConfigurationManager read the named section from disk again on its
        /// next access.
        /// </summary>
        public static void SaveConfiguration(LoggingTargetConfigurationSection section, string sectionName)
        {
            if (CurrentConfiguration.Sections["LoggingTargets"] == null)
            {
                CurrentConfiguration.Sections.Add("LoggingTargets", section);
            }
            CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(sectionName);
        }

        public static void SaveConfiguration(DefaultConfigurationSection section, string sectionName)
        {
            if (CurrentConfiguration.Sections["Default"] == null)
            {
                CurrentConfiguration.Sections.Add("Default", section);
            }
            CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(sectionName);
        }

        /// <summary>
        /// Writes only the targets of the given configuration and leaves the Default section as it
        /// is. A missing section is created and attached before it is filled.
        /// </summary>
        public static void SaveConfiguration(Configuration configuration)
        {
            LoggingTargetConfigurationSection section;
            if (CurrentConfiguration.Sections["LoggingTargets"] == null)
            {
                section = new LoggingTargetConfigurationSection();
                CurrentConfiguration.Sections.Add("LoggingTargets", section);
            }
            else
            {
                section = (LoggingTargetConfigurationSection)CurrentConfiguration.Sections["LoggingTargets"];
            }

            List<string> targetNames = section.Targets.Cast<TargetConfigurationElement>().Select(target => target.Name).ToList();
            foreach (string targetName in targetNames)
            {
                section.Targets.RemoveElement(targetName);
            }
            foreach (BaseTarget target in configuration.Targets)
            {
                CreateConfigurationElement(section, target);
            }
            SaveConfiguration(section, "LoggingTargets");
        }


        /// <summary>
        /// Reads the targets into the shared Log.Config.
        /// </summary>
        public static void InitializeConfigurationFromAppConfig(LoggingTargetConfigurationSection section)
        {
            InitializeConfigurationFromAppConfig(Log.Config, section);
        }

        /// <summary>
        /// Copies every setting of each element onto the configuration. With several elements the
        /// last one wins; an empty section leaves the configuration unchanged.
        /// </summary>
        public static void InitializeConfigurationFromAppConfig(Configuration configuration, DefaultConfigurationSection section)
        {
            foreach (DefaultConfigurationElement element in section.Defaults)
            {
                configuration.AutoIncreaseLevel = element.AutoIncreaseLevel;
                configuration.GetCallingMethodDetails = element.CallingMethodDetails;
                configuration.DefaultBufferSize = element.DefaultBufferSize;
                configuration.DefaultDateFormat = element.DefaultDateFormat;
                configuration.DefaultFileRollingMaxArchiveFiles = element.DefaultFileRollingMaxArchiveFiles;
                configuration.DefaultFileRollingStyle = element.DefaultFileRollingStyle;
                configuration.DefaultLoggingMode = element.DefaultLoggingMode;
                configuration.DefaultMaxLogEntries = element.DefaultMaxLogEntries;
                configuration.DefaultMessageFormat = element.DefaultMessageFormat;
                configuration.DefaultRollingTimePeriod = element.DefaultRollingTimePeriod;
                configuration.GetEnvironmentInfo = element.EnvironmentInfo;
                configuration.IgnoreDuplicates = element.IgnoreDuplicates;
                configuration.IsFatalEnabled = element.IsFatalEnabled;
                configuration.IsDebugEnabled = element.IsDebugEnabled;
                configuration.IsErrorEnabled = element.IsErrorEnabled;
                configuration.IsFailSafeLoggingEnabled = element.IsFailSafeLoggingEnabled;
                configuration.IsInfoEnabled = element.IsInfoEnabled;
                configuration.IsWarnEnabled = element.IsWarnEnabled;
                configuration.MaxDuplicates = element.MaxDuplicates;
                configuration.SkipFrames = element.SkipFrames;
                configuration.StackInactivityTimeout = element.StackInactivityTimeout;
            }
        }

        /// <summary>
        /// Each element's Name must be a class name in the WelroFen.Targets namespace. An unknown name
        /// gives a null type, and CreateInstance then throws.
        /// </summary>
        public static void InitializeConfigurationFromAppConfig(Configuration configuration, LoggingTargetConfigurationSection section)
        {
            Type type;
            BaseTarget newTarget;
            PropertyInfo setInfo;

            foreach (TargetConfigurationElement element in section.Targets)
            {
                // A name that is not assembly-qualified is looked up only in the calling assembly
                // and the core library, so target classes must live there.
                type = Type.GetType("WelroFen.Targets." + element.Name);
                newTarget = (BaseTarget)Activator.CreateInstance(type);

                // Values are copied by matching property names. Properties that are missing on the
                // target, left out of the element or null on it are skipped, so the target keeps its own value.
                foreach (PropertyInfo getInfo in element.GetType().GetProperties())
                {
                    setInfo = newTarget.GetType().GetProperty(getInfo.Name);
                    var attribute = (ConfigurationPropertyAttribute)Attribute.GetCustomAttribute(getInfo, typeof(ConfigurationPropertyAttribute));
                    // A property whose read or set throws is skipped silently. One bad value
                    // therefore doesn't stop the other properties or targets.
                    try
                    {
                        if (setInfo != null && getInfo.GetValue(element, null) != null
                            && (attribute == null || element.ElementInformation.Properties[attribute.Name].ValueOrigin != PropertyValueOrigin.Default))
                        {
                            setInfo.SetValue(newTarget, getInfo.GetValue(element, null), null);
                        }
                    }
                    catch { }
                }

                // New targets are appended, and any targets already in the configuration stay.
                configuration.Targets.Add(newTarget);
            }
        }


        /// <summary>
        /// Copies each public property of the target onto the element property with the same name.
        /// Null values and values whose text is empty, such as an empty string, are skipped, so the
        /// element keeps its own default. A zero or false is still copied, because its text is "0"
        /// or "False".
        /// </summary>
        private static TargetConfigurationElement BuildTargetConfigurationElement(BaseTarget target)
        {
            var element = new TargetConfigurationElement();

            PropertyInfo setInfo;
            foreach (PropertyInfo getInfo in target.GetType().GetProperties())
            {
                setInfo = element.GetType().GetProperty(getInfo.Name);

                if (setInfo != null && getInfo.GetValue(target, null) != null && getInfo.GetValue(target, null).ToString() != string.Empty)
                {
                    setInfo.SetValue(element, getInfo.GetValue(target, null), null);
                }
            }
            return element;
        }

        /// <summary>
        /// Mirrors the Default-section reader field for field. It also sets Name to Default, the
        /// key that CreateDefaultConfigurationElement replaces.
        /// </summary>
        private static DefaultConfigurationElement BuildDefaultConfigurationElement(Configuration configuration)
        {
            var element = new DefaultConfigurationElement()
            {
                AutoIncreaseLevel = configuration.AutoIncreaseLevel,
                CallingMethodDetails = configuration.GetCallingMethodDetails,
                DefaultBufferSize = configuration.DefaultBufferSize,
                DefaultDateFormat = configuration.DefaultDateFormat,
                DefaultFileRollingMaxArchiveFiles = configuration.DefaultFileRollingMaxArchiveFiles,
                DefaultFileRollingStyle = configuration.DefaultFileRollingStyle,
                DefaultLoggingMode = configuration.DefaultLoggingMode,
                DefaultMaxLogEntries = configuration.DefaultMaxLogEntries,
                DefaultMessageFormat = configuration.DefaultMessageFormat,
                DefaultRollingTimePeriod = configuration.DefaultRollingTimePeriod,
                EnvironmentInfo = configuration.GetEnvironmentInfo,
                IgnoreDuplicates = configuration.IgnoreDuplicates,
                IsFatalEnabled = configuration.IsFatalEnabled,
                IsDebugEnabled = configuration.IsDebugEnabled,
                IsErrorEnabled = configuration.IsErrorEnabled,
                IsFailSafeLoggingEnabled = configuration.IsFailSafeLoggingEnabled,
                IsInfoEnabled = configuration.IsInfoEnabled,
                IsWarnEnabled = configuration.IsWarnEnabled,
                MaxDuplicates = configuration.MaxDuplicates,
                Name = "Default",
                SkipFrames = configuration.SkipFrames,
                StackInactivityTimeout = configuration.StackInactivityTimeout
            };
            return element;
        }
    }
}
