using WelroFen.Targets;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to a text file
    /// </summary>
    [System.Serializable]
    public sealed class FileTarget : BaseFileTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FileTarget()
        {
            //set the target name
            Name = "FileTarget";
        }

        /// <summary>
        /// Constructor that accepts a file path
        /// </summary>
        /// <param name="path"></param>
        public FileTarget(string path) : base(path)
        {
            //set the target name
            Name = "FileTarget";
        }

        /// <summary>
        /// Returns the file extension
        /// </summary>
        protected override string Extension
        {
            // The extension is appended to the configured path by the base class, so changing it
            // changes which file an existing log is found in.
            get { return ".txt"; }
        }

        /// <summary>
        /// Determines how the message will be written to the target before displaying it
        /// </summary>
        protected override void ProcessLine()
        {
            // Plain text needs no field escaping, so the line is the formatted entry as it stands.
            CurrentLine = FormatMessage(CurrentEntry);
        }
    }
}
