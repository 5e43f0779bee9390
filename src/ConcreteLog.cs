/*
 * Sends log messages to the targets listed in a Configuration. Each level method checks its
 * enabled flag and then calls LogToTargets. LogToTargets builds an entry for every target and
 * applies the target's minimum level, its name filters and duplicate suppression before handing
 * the entry over. PushMethod and PopMethod keep a stack of method frames: they write BEGIN and END
 * timing lines, and the stack depth goes into each entry. Configuration is loaded from and saved
 * to XML files or app and web config through ConfigurationLogic and AppConfigLogic. Setting Config
 * also replaces the static Log.Config. One static lock, shared by all instances, guards the
 * configuration swap, the method stack and the target loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using WelroFen.Targets;

namespace WelroFen
{
    public class ConcreteLog: ILog, IDisposable
    {
        /// <summary>
        /// The last message and additional text seen by the duplicate check. _duplicateCount counts
        /// repeats of that exact pair.
        /// </summary>
        private string _lastMessage;
        private string _lastAdditional;
        private Configuration _config;
        private bool _disposed;
        /// <summary>
        /// Frames pushed by PushMethod. The current depth becomes each entry's StackIndent.
        /// </summary>
        private readonly Stack<StackEntry> _methodStack = new Stack<StackEntry>();
        private int _duplicateCount;
        private bool _licensingChecked;
        private bool _licenseValid;
        /// <summary>
        /// Time of the last entry any target accepted. The next entry carries it as LastLogTime.
        /// </summary>
        private DateTime _lastLogTime = DateTime.MinValue;
        private string _licenseAdditionalInfo = string.Empty;
        /// <summary>
        /// Static, so every ConcreteLog instance contends on this one lock.
        /// </summary>
        private static readonly object Locker = new object();
        private string _messagePrefix;
        public string MessagePrefix
        {
            get { return _messagePrefix; }
            set { _messagePrefix = value; }
        }

        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _licenseKey;
        public string LicenseKey
        {
            get { return _licenseKey; }
            set { _licenseKey = value; }
        }

        /// <summary>
        /// Last exception thrown by a target while logging. Flush stops waiting once it is set, and
        /// nothing here clears it.
        /// </summary>
        private Exception _loggingException;
        public Exception LoggingException
        {
            get { return _loggingException; }
            set { _loggingException = value; }
        }

        /// <summary>
        /// Sum of the targets' queued entries, read without taking the lock.
        /// </summary>
        public long QueueLength
        {
            get { return _config.Targets.Sum(target => target.QueueLength); }
        }

        public Configuration Config
        {
            get
            {
                lock (Locker)
                {
                    return _config;
                }
            }
            // Also replaces the static Log.Config, so the configuration assigned last by any
            // instance becomes the shared one.
            set
            {
                lock (Locker)
                {
                    _config = value;
                    Log.Config = value;
                }
            }
        }

        public long TotalLogCount
        {
            get
            {
                return Config.Targets.Sum(o => o.LogCount);
            }
        }

        public string ConfigurationXml
        {
            get { return ConfigurationLogic.SerializeToXmlString(Config); }
            // Goes through the Config setter, so it also replaces Log.Config.
            set { Config = ConfigurationLogic.DeserializeFromXmlString<Configuration>(value); }
        }

        public ConcreteLog()
        {
            // The configuration is loaded at construction, so targets exist before the first log
            // call.
            LoadConfiguration();
        }

        public void SaveConfigurationToXmlFile()
        {
            // Serializes Log.Config, which is this instance's Config unless another instance
            // assigned a configuration later.
            ConfigurationLogic.SerializeToXml(Log.Config, ConfigurationLogic.CONFIG_FILE_NAME);
        }

        public void SaveConfigurationToXmlFile(string filePath)
        {
            ConfigurationLogic.SerializeToXml(Log.Config, filePath);
        }

        public void SaveConfigurationToAppConfigOrWebConfig()
        {
            AppConfigLogic.SaveConfiguration();
        }

        /// <summary>
        /// Points AppConfigLogic at the file and drops its cached configuration, so the next access
        /// opens that file. The path stays set for later saves and loads. In a web application the
        /// path is ignored.
        /// </summary>
        public void SaveConfigurationToAppConfigOrWebConfig(string filePath)
        {
            AppConfigLogic.ExternalConfigurationFilePath = filePath;
            AppConfigLogic.CurrentConfiguration = null;
            AppConfigLogic.SaveConfiguration();
        }

        public void CloseAllConnections()
        {
            foreach (BaseTarget target in Config.Targets)
            {
                var closeConnection = target as ICloseConnection;
                if (closeConnection != null)
                {
                    closeConnection.CloseConnection();
                }
            }
        }

        public void LoadConfiguration()
        {
            // Starts from a fresh Configuration and then replaces it with whatever
            // ConfigurationLogic loads.
            ResetConfiguration();

            var cl = new ConfigurationLogic();
            Config = cl.LoadConfiguration();
        }

        public void LoadConfigurationFromXml(string filePath)
        {
            Config = ConfigurationLogic.DeserializeFromXml<Configuration>(filePath);
        }

        public void LoadConfigurationFromAppConfig(string filePath)
        {
            ResetConfiguration();

            var cl = new ConfigurationLogic();
            AppConfigLogic.ExternalConfigurationFilePath = filePath;
            Config = cl.LoadConfigFromAppConfig();
        }

        public void LogAttachment(LoggingLevel level, string message, string filePath)
        {
            // The attachment name is only the file name, without its folder. The whole file is
            // read into memory.
            LogToTargets(level, message, Path.GetFileName(filePath), File.ReadAllBytes(filePath));
        }

        public void LogAttachment(LoggingLevel level, string message, string attachmentName, Stream attachmentStream)
        {
            var br = new BinaryReader(attachmentStream);
            // Reads Length bytes from the current position, with the count cast to int. ReadBytes
            // returns fewer bytes if the stream ends first.
            var bytes = br.ReadBytes((int)attachmentStream.Length);
            LogToTargets(level, message, attachmentName, bytes);
        }

        public void LogStackTrace(int skipFrame)
        {
            var st = new StackTrace(skipFrame);
            Debug(st.ToString());
        }

        public void LogStackTrace()
        {
            // Skips this method's frame and the frame of its direct caller.
            var st = new StackTrace(2);
            Debug(st.ToString());
        }

        public void Debug(string message, string additionalInfo)
        {
            // Each level method returns before any work when its flag is off, so nothing is logged
            // or counted.
            if (!Config.IsDebugEnabled) return;
            LogToTargets(LoggingLevel.DEBUG, message, additionalInfo, null);
        }

        public void Debug(string message)
        {
            if (!Config.IsDebugEnabled) return;
            LogToTargets(LoggingLevel.DEBUG, message, string.Empty, null);
        }

        public void DebugEx(string format, params object[] args)
        {            
            // The Ex variants format before the level check, so string.Format runs even when the
            // level is off. A placeholder with no matching argument throws FormatException.
            string message = string.Format(format, args);
            Debug(message);
        }
        public void InfoEx(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Info(message);
        }

        public void WarnEx(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Warn(message);
        }

        public void ErrorEx(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Error(message);
        }

        public void FatalEx(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Fatal(message);
        }

        public void Info(string message)
        {
            if (!Config.IsInfoEnabled) return;
            LogToTargets(LoggingLevel.INFO, message,string.Empty, null);
        }

        public void Info(string message, string additionalInfo)
        {
            if (!Config.IsInfoEnabled) return;
            LogToTargets(LoggingLevel.INFO, message, additionalInfo, null);
        }

        public void Warn(string message)
        {
            if (!Config.IsWarnEnabled) return;
            LogToTargets(LoggingLevel.WARN, message, string.Empty, null);
        }

        public void Warn(string message, string additionalInfo)
        {
            if (!Config.IsWarnEnabled) return;
            LogToTargets(LoggingLevel.WARN, message, additionalInfo, null);
        }

        public void Error(string message)
        {
            if (!Config.IsErrorEnabled) return;
            LogToTargets(LoggingLevel.ERROR, message, string.Empty, null);
        }

        public void Error(string message, string additionalInfo)
        {
            if (!Config.IsErrorEnabled) return;
            LogToTargets(LoggingLevel.ERROR, message, additionalInfo, null);
        }

        public void Fatal(string message)
        {
            if (!Config.IsFatalEnabled) return;
            LogToTargets(LoggingLevel.FATAL, message, string.Empty, null);
        }

        public void Fatal(string message, string additionalInfo)
        {
            if (!Config.IsFatalEnabled) return;
            LogToTargets(LoggingLevel.FATAL, message, additionalInfo, null);
        }

        public BaseTarget GetTargetByName(string name)
        {
            return Config.Targets.FirstOrDefault(o => o.Name == name);
        }

        public void LogObject<T>(LoggingLevel level, T value) where T : class
        {
            // These object methods check no level flag; only each target's MinimumLevel filters
            // them. The message is fixed text naming the kind of value, and the rendered lines go
            // into AdditionalData.
            string lines = ObjectLogging.GetObjectLines(value);
            LogToTargets(level, "Object", lines, null);
        }

        public void LogDataTable(LoggingLevel level, DataTable table, int maxRows)
        {
            string lines = ObjectLogging.GetDataTableLines(table, maxRows);
            LogToTargets(level, "DataTable", lines, null);
        }

        public void LogDataSet(LoggingLevel level, DataSet dataset, int maxRows)
        {
            string lines = ObjectLogging.GetDataSetLines(dataset, maxRows);
            LogToTargets(level, "DataSet", lines, null);
        }

        public void LogDataView(LoggingLevel level, DataView view, int maxRows)
        {
            string lines = ObjectLogging.GetDataViewLines(view, maxRows);
            LogToTargets(level, "DataView", lines, null);
        }

        public void LogXmlDocument(LoggingLevel level, XmlDocument document)
        {
            string lines = ObjectLogging.GetXmlDocumentString(document);
            LogToTargets(level, "XmlDocument", lines, null);
        }

        public void ClearLog()
        {
            foreach (BaseTarget target in Config.Targets)
            {
                target.ClearLog();
            }
        }

        public void PushMethod(string className, string methodName)
        {
            ClearStackWhenThereIsInactivity();
            var stack = new StackEntry
            {
                ClassName = className,
                MethodName = methodName,
                PushTime = DateTime.Now
            };
            // BEGIN is logged before the push, and PopMethod pops before logging END, so both
            // lines of a pair carry the same StackIndent. For example, with an empty stack
            // PushMethod A logs BEGIN at depth 0 and leaves depth 1; PopMethod A returns to depth
            // 0 and logs END at 0.
            string message = string.Format("==BEGIN {0} ({1})", methodName, className);
            Debug(message);
            lock (Locker) _methodStack.Push(stack);
        }

        public void PopMethod(string className, string methodName)
        {
            ClearStackWhenThereIsInactivity();
            // Pops until the matching frame is found, discarding unmatched inner frames. If
            // nothing matches, the stack ends up empty and no END line is written. The stack is
            // shared by the threads that log here, so it is only touched under the lock.
            lock (Locker)
            {
                while (_methodStack.Count > 0)
                {
                    var stack = _methodStack.Pop();
                    if (stack.ClassName == className && stack.MethodName == methodName)
                    {
                        var span = DateTime.Now - stack.PushTime;
                        string message = string.Format("==END {0} ({1}), Elapsed Milliseconds: {2}",
                            methodName, className, span.TotalMilliseconds);
                        // Debug runs while Locker is held. LogToTargets takes the same lock again,
                        // which Monitor allows on the same thread.
                        Debug(message);
                        return;
                    }
                }
            }
        }

        public void LogException(Exception ex)
        {
            // Turns on every level before logging, so later Debug and Info calls are also recorded.
            // The change is never undone here.
            AutoIncreaseLevelIfEnabled();
            Error(ObjectLogging.GetExceptionLines(ex,string.Empty));
        }

        public void LogException(Exception ex, string additionalInfo)
        {
            // Raises the levels first, so the Error call below is not dropped when error logging
            // was off and AutoIncreaseLevel is on.
            AutoIncreaseLevelIfEnabled();
            Error(ObjectLogging.GetExceptionLines(ex,string.Empty), additionalInfo);
        }

        public void LogExceptionEx(Exception ex, string format, params object[] args)
        {
            AutoIncreaseLevelIfEnabled();
            string additionalInfo = string.Format(format, args);
            Error(ObjectLogging.GetExceptionLines(ex,string.Empty), additionalInfo);
        }

        public void ResetConfiguration()
        {
            // Defaults.Initialize runs after the new configuration is in place in both Config and
            // Log.Config.
            Config = new Configuration();
            Defaults.Initialize();
        }

        public bool Flush(int maxMillisecondsToWait)
        {
            // Waits in 500 ms steps and checks the limit only after sleeping. With
            // maxMillisecondsToWait = 1200 it sleeps until 1500 ms; with 0 it still sleeps once.
            // Returns whether the queues are empty at the end.
            int millisecondsSlept = 0;
            while (QueueLength > 0)
            {
                // A logging failure ends the wait at once, since the queue may not drain.
                if (LoggingException == null)
                {
                    // --- sleep 1/2 second ---
                    Thread.Sleep(500);
                    millisecondsSlept += 500;
                    if (millisecondsSlept >= maxMillisecondsToWait)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            return QueueLength == 0;
        }

        public void EmailLogFile(EmailParameters parameters)
        {
            // For each file target, closes its connection so the file can be attached, then sends
            // one email. Attachments is never cleared between targets, so the second email carries
            // both files.
            foreach (BaseTarget target in Config.Targets)
            {
                var fileTarget = target as BaseFileTarget;
                if (fileTarget != null)
                {
                    fileTarget.CloseConnection();
                    parameters.Attachments.Add(Common.Util.ReplaceFilePathTags(fileTarget.LogFilePath));
                    var helper = new EmailHelper();
                    helper.SendEmail(parameters);
                }
            }
        }

        public bool ValidateUserNameAndKey(InvalidNotifyOptions notifyOptions)
        {
            // CheckLicense sets the flags that decide the result. When the result is not valid,
            // the notify option chooses between throwing, logging the reason to every target, or
            // just returning false.
            CheckLicense();

            if (_licenseValid)
            {
                return true;
            }

            string error = _licenseAdditionalInfo;

            if (notifyOptions == InvalidNotifyOptions.ThrowError)
            {
                throw new Exception(error);
            }

            if (notifyOptions == InvalidNotifyOptions.LogToAllLocations)
            {
                LogToTargets(LoggingLevel.ERROR, error, string.Empty, null);
            }

            return false;
        }

        public void EmailLogFile(EmailParameters parameters, BaseFileTarget fileTarget)
        {
            // Unlike the overload above, this one doesn't close the target's connection before
            // attaching its file.
            parameters.Attachments.Add(Common.Util.ReplaceFilePathTags(fileTarget.LogFilePath));
            var helper = new EmailHelper();
            helper.SendEmail(parameters);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Targets are disposed only when called through Dispose(); a second call does nothing.
            // Disposed targets stay in Config.
            if (!_disposed)
            {
                if (disposing)
                {
                    foreach (BaseTarget target in Config.Targets)
                    {
                        target.Dispose();
                    }
                }
            }
            _disposed = true;
        }

        private void CheckLicense()
        {
            _licensingChecked = true;
            _licenseValid = true;
        }

        private void AutoIncreaseLevelIfEnabled()
        {
            // Turns on every level at once and leaves them on for the life of this configuration.
            if (Config.AutoIncreaseLevel)
            {
                Config.IsDebugEnabled = true;
                Config.IsInfoEnabled = true;
                Config.IsWarnEnabled = true;
                Config.IsErrorEnabled = true;
                Config.IsFatalEnabled = true;
            }
        }

        private void ClearStackWhenThereIsInactivity()
        {
            lock (Locker)
            {
                // Only the most recent frame is checked. If it was pushed more than
                // StackInactivityTimeout seconds ago, the whole stack is discarded: with a timeout
                // of 120, a frame pushed 150 s ago clears it.
                if (_methodStack.Count > 0)
                {
                    var stack = _methodStack.Peek();
                    if (DateTime.Now.Subtract(stack.PushTime).TotalSeconds > Config.StackInactivityTimeout)
                    {
                        _methodStack.Clear();
                    }
                }
            }
        }

        private void LogToTargets(LoggingLevel level, string message, string additionalInfo, byte[] bytes)
        {
            // The license is checked once per instance, on the first log call.
            if (!_licensingChecked)
            {
                CheckLicense();
            }

            if (!_licenseValid)
            {
                message = _licenseAdditionalInfo;
                additionalInfo = string.Empty;
            }

            // The prefix is added before the duplicate check, so duplicates are compared with the
            // prefix included.
            if (!string.IsNullOrEmpty(MessagePrefix)) message = MessagePrefix + message;

            lock (Locker)
            {
                // Worked out once per call, before the targets. Because of the short circuit, the
                // duplicate counter only moves while IgnoreDuplicates is on.
                bool duplicate = Config.IgnoreDuplicates && HasReachedMaxDuplicates(message, additionalInfo);
                foreach (BaseTarget target in Config.Targets)
                {
                    try
                    {
                        ValidateTarget(target);
                        target.ParentLog = this;
                        // A new entry is built for each target, so targets never share an entry
                        // object.
                        var entry = BuildLogEntry(level, message, bytes);
                        entry.AdditionalData = additionalInfo;
                        if (!FilteredOut(target, entry, duplicate))
                        {
                            target.LogMessageEntry(entry);
                            target.LogCount++;
                            _lastLogTime = entry.LogDate;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingException = ex;
                        LogInternalFailureLogic.LogException(ex);
                        if (!Config.IsFailSafeLoggingEnabled) throw;
                    }
                }
            }
        }

        private void ValidateTarget(ITarget target)
        {
            if (target == null) throw new Exception("target is null");
        }

        private LogEntry BuildLogEntry(LoggingLevel level, string message, byte[] bytes)
        {
            // StackIndent is the method stack's depth at this moment.
            return new LogEntry {Message = message, Level = level, LastLogTime = _lastLogTime, StackIndent = _methodStack.Count,
                BinaryData = bytes};
        }

        /// <summary>
        /// Returns true when the target must skip the entry. The level test relies on the enum
        /// order of LoggingLevel. Each non-empty filter must match its value, or the entry is
        /// dropped.
        /// </summary>
        private bool FilteredOut(ITarget target, LogEntry entry, bool duplicate)
        {
            if (entry.Level < target.MinimumLevel) return true;

            if (target.AnyFilters)
            {
                if (!string.IsNullOrEmpty(target.AssemblyNameFilter) && OneFilter(target.AssemblyNameFilter, entry.AssemblyName)) return true;
                if (!string.IsNullOrEmpty(target.NamespaceFilter) && OneFilter(target.NamespaceFilter, entry.Namespace)) return true;
                if (!string.IsNullOrEmpty(target.ClassNameFilter) && OneFilter(target.ClassNameFilter, entry.ClassName)) return true;
                if (!string.IsNullOrEmpty(target.MethodNameFilter) && OneFilter(target.MethodNameFilter, entry.MethodName)) return true;
                // ThreadNameFilter is matched against the name of the logging thread; an unnamed one is "".
                if (!string.IsNullOrEmpty(target.ThreadNameFilter) && OneFilter(target.ThreadNameFilter, Thread.CurrentThread.Name ?? string.Empty)) return true;
                if (!string.IsNullOrEmpty(target.UserNameFilter) && OneFilter(target.UserNameFilter, entry.UserName)) return true;
                if (!string.IsNullOrEmpty(target.MachineNameFilter) && OneFilter(target.MachineNameFilter, entry.MachineName)) return true;
            }

            // The duplicate check runs once per call, before the targets, so every target drops the
            // same repeats.
            if (duplicate) return true;

            return false;
        }

        private bool HasReachedMaxDuplicates(string message, string additionalInfo)
        {
            // With MaxDuplicates = 2, the first A is stored (count 0), the second A gives count 1
            // and is logged, and the third A gives count 2 and is dropped. Any different message
            // or additional text resets the count.
            if (message == _lastMessage && additionalInfo == _lastAdditional)
            {
                _duplicateCount++;

                if (_duplicateCount >= Config.MaxDuplicates) return true;
            }
            else
            {
                _duplicateCount = 0;
                _lastMessage = message;
                _lastAdditional = additionalInfo;
            }

            return false;
        }

        private bool OneFilter(string filter, string value)
        {
            // Returns true when the value fails the filter. "*" passes everything. "App*" passes
            // AppCore but not Web, because only the part before the star is compared as a prefix.
            // Any other filter must equal the value exactly, case included.
            if (filter == "*") return false;
            if (filter.EndsWith("*")) return !value.StartsWith(filter.Substring(0, filter.Length - 1));
            return (filter != value);
        }        
    }
}
