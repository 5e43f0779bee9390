using System.Collections.Generic;

namespace WelroFen.Targets
{
    /// <summary>
    /// A wrapper around targets to handle log messages as a group before send to the target.
    /// </summary>
    public class BufferedWrapper : BaseTarget, ICloseConnection
    {
        /// <summary>
        /// Entries wait here until BufferSize is reached or Flush is called.
        /// </summary>
        private readonly List<LogEntry> _logEntries = new List<LogEntry>();

        /// <summary>
        /// Gets the number of messages currently waiting in the buffer before sending them to the target.
        /// </summary>
        public int BufferCount { get { return _logEntries.Count; } }

        /// <summary>
        /// The target that the messages will eventually be sent to.
        /// </summary>
        public BaseTarget WrappedTarget { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="wrappedTarget">The target that the messages will eventually be sent to.</param>
        public BufferedWrapper(BaseTarget wrappedTarget)
        {
            WrappedTarget = wrappedTarget;
            Setup();
        }

        /// <summary>
        /// A helper method for constructors.
        /// </summary>
        private void Setup()
        {
            // Requires a non-null wrapped target; the name is taken from it at construction only.
            Name = "Buffered" + WrappedTarget.Name;
        }

        /// <summary>
        /// Send the buffered log messages to their target.
        /// </summary>
        public override void Flush()
        {
            // The wrapped target's return value is not checked; LogCount is raised for every
            // entry.
            foreach (LogEntry entry in _logEntries)
            {
                WrappedTarget.LogMessage(entry);
                WrappedTarget.LogCount += 1;
            }

            _logEntries.Clear();
            // The wrapped target's connection is closed after every flush and is reopened by its
            // next write.
            CloseConnection();
        }

        public override void ClearLog()
        {
            base.ClearLog();
            WrappedTarget.ClearLog();
        }

        /// <summary>
        /// Handles sending message to the buffer and if the buffer is full flush the buffer.
        /// </summary>
        /// <param name="entry">The LogEntry to send to the logging target.</param>
        /// <returns>
        /// true if at least 1 flush succeeds, otherwise false.
        /// </returns>
        public override bool LogMessage(LogEntry entry)
        {
            _logEntries.Add(entry);
            // BufferSize comes from the base target; with a value of 1 or less every message is
            // flushed at once.
            if (BufferCount >= BufferSize)
                this.Flush();

            // Always true, including when the message is only buffered.
            return true;
        }

        /// <summary>
        /// Closes the connection from the wrapped target.
        /// </summary>
        public void CloseConnection()
        {
            ICloseConnection closeConnection = WrappedTarget as ICloseConnection;
            if (closeConnection != null) closeConnection.CloseConnection();
        }
    }
}
