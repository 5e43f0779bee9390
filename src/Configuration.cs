/*
 * Holds one logging setup: a list of targets plus a set of global settings. Every setting property
 * reads and writes the static Defaults store, so an instance keeps no setting values of its own.
 * Only the target list belongs to the instance. ConfigurationLogic builds instances from a
 * Log.Config XML file, from app.config sections, or from the hosting environment.
 */
using System;
using System.Collections.Generic;
using WelroFen.Targets;

namespace WelroFen
{
    [Serializable]
    public class Configuration
    {
        /// <summary>
        /// Because this and each property down to MaxDuplicates pass straight through to Defaults,
        /// two Configuration objects always report the same values. Setting a value on one of them,
        /// including a set made by XmlSerializer while it reads Log.Config, changes the value for
        /// the whole process.
        /// </summary>
        public int SkipFrames { get { return Defaults.SkipFrames; } set { Defaults.SkipFrames = value; } }

        public int DefaultMaxLogEntries { get { return Defaults.DefaultMaxLogEntries; } set { Defaults.DefaultMaxLogEntries = value; } }

        public string DefaultMessageFormat { get { return Defaults.DefaultMessageFormat; } set { Defaults.DefaultMessageFormat = value; } }

        public RollingStyle DefaultFileRollingStyle { get { return Defaults.DefaultFileRollingStyle; } set { Defaults.DefaultFileRollingStyle = value; } }

        public RollingTimePeriod DefaultRollingTimePeriod { get { return Defaults.DefaultRollingTimePeriod; } set { Defaults.DefaultRollingTimePeriod = value; } }

        public int DefaultFileRollingMaxArchiveFiles { get { return Defaults.DefaultFileRollingMaxArchiveFiles; } set { Defaults.DefaultFileRollingMaxArchiveFiles = value; } }

        public string DefaultDateFormat { get { return Defaults.DefaultDateFormat; } set { Defaults.DefaultDateFormat = value; } }

        public bool IsDebugEnabled { get { return Defaults.IsDebugEnabled; } set { Defaults.IsDebugEnabled = value; } }

        public bool IsInfoEnabled { get { return Defaults.IsInfoEnabled; } set { Defaults.IsInfoEnabled = value; } }

        public bool IsWarnEnabled { get { return Defaults.IsWarnEnabled; } set { Defaults.IsWarnEnabled = value; } }

        public bool IsErrorEnabled { get { return Defaults.IsErrorEnabled; } set { Defaults.IsErrorEnabled = value; } }

        public bool IsFatalEnabled { get { return Defaults.IsFatalEnabled; } set { Defaults.IsFatalEnabled = value; } }

        public bool IgnoreDuplicates { get { return Defaults.IgnoreDuplicates; } set { Defaults.IgnoreDuplicates = value; } }

        /// <summary>
        /// The value is in seconds, as stored in Defaults; 180 unless changed.
        /// </summary>
        public int StackInactivityTimeout { get { return Defaults.StackInactivityTimeout; } set { Defaults.StackInactivityTimeout = value; } }

        public bool AutoIncreaseLevel { get { return Defaults.AutoIncreaseLevel; } set { Defaults.AutoIncreaseLevel = value; } }

        public bool IsFailSafeLoggingEnabled { get { return Defaults.IsFailSafeLoggingEnabled; } set { Defaults.IsFailSafeLoggingEnabled = value; } }

        public LoggingMode DefaultLoggingMode { get { return Defaults.DefaultLoggingMode; } set { Defaults.DefaultLoggingMode = value; } }

        /// <summary>
        /// The matching app.config attribute in DefaultConfigurationElement is named
        /// callingMethodDetails, without the Get prefix; GetEnvironmentInfo below likewise maps to
        /// environmentInfo.
        /// </summary>
        public bool GetCallingMethodDetails { get { return Defaults.GetCallingMethodDetails; } set { Defaults.GetCallingMethodDetails = value; } }

        public bool GetEnvironmentInfo { get { return Defaults.GetEnvironmentInfo; } set { Defaults.GetEnvironmentInfo = value; } }

        public int DefaultBufferSize { get { return Defaults.DefaultBufferSize; } set { Defaults.DefaultBufferSize = value; } }

        public int MaxDuplicates { get { return Defaults.MaxDuplicates; } set { Defaults.MaxDuplicates = value; } }

        /// <summary>
        /// Starts with an empty list so that loaders can add to Targets at once without a null
        /// check.
        /// </summary>
        public Configuration()
        {
            Targets = new List<BaseTarget>();
        }

        /// <summary>
        /// This list is the only state kept per instance. The public setter lets XmlSerializer or a
        /// caller replace it, null included.
        /// </summary>
        public List<BaseTarget> Targets
        { get; set; }
    }
}
