/*
 * Writes log entries to a .csv file through the base file target. Both constructors name the
 * target and call Setup, which sets a ten-column header ending in a newline, an empty footer and
 * the CSV message format. Each entry then becomes one formatted line, with every field
 * CSV-escaped.
 */
using System;

using WelroFen.Common;

namespace WelroFen.Targets
{
    [Serializable]
    public sealed class CsvTarget : BaseFileTarget
    {
        public CsvTarget()
        {
            Name = nameof(CsvTarget);
            Setup();
        }

        public CsvTarget(string path)
            : base(path)
        {
            Name = nameof(CsvTarget);
            Setup();
        }

        private void Setup()
        {
            Header = string.Format("Log Time,Message,Additional,Total Milliseconds,Log Level,Machine Name,User Name,Process Name,Calling Method,Line Number{0}", Environment.NewLine);
            Footer = string.Empty;
            MessageFormat = MessageFormatList.CsvFormat;
        }

        
        protected override string Extension { get { return ".csv"; } }
        protected override void ProcessLine()
        {
            CurrentLine = FormatMessage(CurrentEntry);
        }

        protected override string ProcessField(string field)
        {
            return Util.EscapeCsvCharacters(field);        
        }
    }
}
