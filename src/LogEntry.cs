using System;
using System.Diagnostics;
using System.Reflection;

namespace WelroFen
{
    /// <summary>
    /// One entry as every target formats it. A new entry takes the current time and, as Defaults
    /// asks, the environment names and the details of the method that logged it.
    /// </summary>
    [Serializable]
    public class LogEntry
    {
        public LogEntry()
        {
            LogDate = DateTime.Now;
            // Texts that are not filled stay empty rather than null, since the database targets cannot bind a null.
            MachineName = UserName = ProcessName = CurrentAppDomain = string.Empty;
            AssemblyName = Namespace = ClassName = MethodName = FileName = LineNumber = string.Empty;
            if (Defaults.GetEnvironmentInfo) FillEnvironmentInfo();
            if (Defaults.GetCallingMethodDetails) FillCallingMethodDetails();
        }

        public string Message { get; set; }

        public string AdditionalData { get; set; }

        public LoggingLevel Level { get; set; }

        public DateTime LogDate { get; set; }

        /// <summary>
        /// The time of the entry logged before this one; DateTime.MinValue when there was none.
        /// </summary>
        public DateTime LastLogTime { get; set; }

        public int StackIndent { get; set; }

        public byte[] BinaryData { get; set; }

        /// <summary>
        /// Set on entries that report a failure of the logger itself.
        /// </summary>
        public bool InternalFailure { get; set; }

        public string MachineName { get; set; }

        public string UserName { get; set; }

        public string ProcessName { get; set; }

        public string CurrentAppDomain { get; set; }

        public string AssemblyName { get; set; }

        public string Namespace { get; set; }

        public string ClassName { get; set; }

        public string MethodName { get; set; }

        public string FileName { get; set; }

        public string LineNumber { get; set; }

        /// <summary>
        /// The caller's class and method, for example "OrderForm.Save"; empty without caller details.
        /// </summary>
        public string CallingMethod
        {
            get { return string.IsNullOrEmpty(MethodName) ? string.Empty : ClassName + "." + MethodName; }
        }

        /// <summary>
        /// Time from the previous entry to this one; 0 when there was no earlier entry.
        /// </summary>
        public double ElapsedMilliseconds
        {
            get { return LastLogTime == DateTime.MinValue ? 0 : (LogDate - LastLogTime).TotalMilliseconds; }
        }

        public double ElapsedSeconds
        {
            get { return ElapsedMilliseconds / 1000; }
        }

        private void FillEnvironmentInfo()
        {
            MachineName = Environment.MachineName;
            UserName = Environment.UserName;
            ProcessName = Process.GetCurrentProcess().ProcessName;
            CurrentAppDomain = AppDomain.CurrentDomain.FriendlyName;
        }

        /// <summary>
        /// The caller is the first frame outside this assembly, then SkipFrames - 1 frames further
        /// out.
        /// </summary>
        private void FillCallingMethodDetails()
        {
            Assembly own = typeof(LogEntry).Assembly;
            StackFrame[] frames = new StackTrace(true).GetFrames() ?? new StackFrame[0];
            int first = Array.FindIndex(frames, f => f.GetMethod() != null && f.GetMethod().DeclaringType != null && f.GetMethod().DeclaringType.Assembly != own);
            if (first < 0) return;

            int index = Math.Min(first + Math.Max(Defaults.SkipFrames - 1, 0), frames.Length - 1);
            StackFrame frame = frames[index];
            MethodBase method = frame.GetMethod();
            Type type = method.DeclaringType;

            if (type != null)
            {
                AssemblyName = type.Assembly.GetName().Name;
                Namespace = type.Namespace ?? string.Empty;
                ClassName = type.Name;
            }
            MethodName = method.Name;
            FileName = frame.GetFileName() ?? string.Empty;
            LineNumber = frame.GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
