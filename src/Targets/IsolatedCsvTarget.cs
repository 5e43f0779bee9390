using System;
using System.IO.IsolatedStorage;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes a csv file in the app store of running application. 
    /// </summary>
    /// <remarks>
    /// <para>
    /// Not advised to use this class on a web server as it has high memory usage. It will cache the 
    /// file for as long as the web site lives using a TextWriter. If the TextWriter is closed
    /// on each write, it will cause a performance hit.
    /// </para>
    /// </remarks>
    [Serializable]
    public sealed class IsolatedCsvTarget : BaseIsolatedFileTarget 
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IsolatedCsvTarget()
        {
            //set target name
            Name = "IsolatedCsvTarget";
            
            //setup this type target
            Setup();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path"></param>
        public IsolatedCsvTarget(string path)
            : base(path)
        {
            //set target name
            Name = "IsolatedCsvTarget";
            
            // Setup runs after the base constructor so these settings replace the base defaults.
            Setup();
        }

        /// <summary>
        /// Ensures the TextWritter is created along with setting up the Header and Footer
        /// </summary>
        private void Setup()
        {   
            // The header columns must stay in the same order as the fields in MessageFormat, or
            // values land under the wrong heading.
            Header = "Log Time,Message,Additional,Total Milliseconds,Log Level,Machine Name,User Name,Process Name,Calling Method,Line Number" + Environment.NewLine;
            // CSV has no closing section, so the footer is empty.
            Footer = string.Empty;
            MessageFormat = MessageFormatList.CsvFormat;
        }

        /// <summary>
        /// Returns the file extension
        /// </summary>
        protected override string Extension
        {
            get { return ".csv"; }
        }

        /// <summary>
        /// Determines how the message will be written to the target before displaying it
        /// </summary>
        protected override void ProcessLine()
        {
            CurrentLine = FormatMessage(CurrentEntry);
        }

        /// <summary>
        /// Processess a given field
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        protected override string ProcessField(string field)
        {
            // Every field is CSV-escaped so commas or quotes inside a message don't shift the
            // later columns.
            return WelroFen.Common.Util.EscapeCsvCharacters(field);
        }
    }
}
