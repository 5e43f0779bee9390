using System;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to a text file stored in the running apps isolated storage
    /// </summary>
    [Serializable]
    public sealed class IsolatedFileTarget : BaseIsolatedFileTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IsolatedFileTarget()
        {
            //set the target name
            Name = "IsolatedFileTarget";
        }

        /// <summary>
        /// Constructor that accepts a file path
        /// </summary>
        /// <param name="path"></param>
        public IsolatedFileTarget(string path) : base(path)
        {
            //set the target name
            Name = "IsolatedFileTarget";
        }

        /// <summary>
        /// Returns the file extension
        /// </summary>
        protected override string Extension
        {
            // Appended to the configured path by the base class.
            get { return ".txt"; }
        }

        /// <summary>
        /// Determines how the message will be written to the target before displaying it
        /// </summary>
        protected override void ProcessLine()
        {
            // Plain text needs no escaping, so the line is the formatted entry unchanged.
            CurrentLine = FormatMessage(CurrentEntry);
        }
    }
}
