using System;
using System.IO;
using WelroFen.Common;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to an HTML file.
    /// </summary>
    [Serializable]
    public sealed class HtmlTarget : BaseFileTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public HtmlTarget()
        {
            //set target name
            Name = "HtmlTarget";

            //setup this type target
            Setup();
        }

        /// <summary>
        /// Constructor that accepts a file path
        /// </summary>
        /// <param name="path"></param>
        public HtmlTarget(string path) : base(path)
        {
            //set target name
            Name = "HtmlTarget";

            // Setup runs after the base constructor so the header, footer and row format override
            // whatever defaults the base class set.
            Setup();
        }

        /// <summary>
        /// Ensures the TextWritter is created along with setting up the Header and Footer
        /// </summary>
        private void Setup()
        {   
            // The stylesheet is created first, from the expanded log path, so it sits beside the
            // log file that the header's relative "log.css" link points to.
            CreateCssFile();

            // The header opens the table and tbody that every row is written into; the footer
            // below must close them in the same order.
            Header = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd""><html xmlns=""http://www.w3.org/1999/xhtml""><head><title>Tortalia Logger</title><link href=""log.css"" rel=""stylesheet"" type=""text/css"" /></head><body><table><thead><tr id=""headerrow""><th>Log Time</th><th>Message</th><th>Additional</th><th>Total Milliseconds</th><th>Log Level</th><th>Machine Name</th><th>User Name</th><th>Process Name</th><th>Calling Method</th><th>Line Number</th></tr></thead><tbody>" + Environment.NewLine;
            Footer = "</tbody></table></body></html>" + Environment.NewLine;
            // Each row's class is the level name, which must match a selector in log.css, e.g.
            // level WARN gives class "WARN" and the .WARN colour.
            MessageFormat = @"<tr class=""%LogLevel%""><td>%LogTime%</td><td>%Message%</td><td>%Additional%</td><td>%TotalMilliseconds%</td><td>%LogLevel%</td><td>%MachineName%</td><td>%UserName%</td><td>%ProcessName%</td><td>%CallingMethod%</td><td>%LineNumber%</td></tr>%NewLine%";
        }

        /// <summary>
        /// Returns the file extension
        /// </summary>
        protected override string Extension
        {
            get { return ".htm"; }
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
            //clean up the input
            field = field ?? string.Empty;

            //replace new line with a tag
            field = field.Replace(Environment.NewLine, "|");

            // Newlines are swapped for "|" before XML escaping, so a multi-line message stays in
            // one table row.
            field = WelroFen.Common.Util.ReplaceXMLCharacters(field);
            
            return field;
        }

        /// <summary>
        /// Creates the Cascading Style Sheet for the HTML file
        /// </summary>
        private void CreateCssFile()
        {
            // The stylesheet location is derived from the log file path, so it follows any change
            // to that path.
            var logFile = base.LogFilePathExpanded;

            var cssfile = WelroFen.Common.Util.PathSlash(WelroFen.Common.Util.ExtractPath(logFile)) + "log.css";

            // An existing stylesheet is left untouched, so hand edits to log.css survive restarts.
            if(!File.Exists(cssfile))
            {
                var output = new StreamWriter(cssfile);

                output.WriteLine("#headerrow");
                output.WriteLine("{");
                output.WriteLine("\tcolor:White;");
                output.WriteLine("\tbackground-color: Black;");
                output.WriteLine("}");

                output.WriteLine("");
                // These class names are case-sensitive in CSS and must match the level text
                // written into each row's class attribute.
                output.WriteLine(".DEBUG");
                output.WriteLine("{");
                output.WriteLine("\tbackground-color: #99FFCC;");
                output.WriteLine("}");

                output.WriteLine("");
                output.WriteLine(".INFO");
                output.WriteLine("{");
                output.WriteLine("\tbackground-color: #99FFFF;");
                output.WriteLine("}");

                output.WriteLine("");
                output.WriteLine(".WARN");
                output.WriteLine("{");
                output.WriteLine("\tbackground-color: #FFFFCC;");
                output.WriteLine("}");

                output.WriteLine("");
                output.WriteLine(".ERROR");
                output.WriteLine("{");
                output.WriteLine("\tbackground-color: #FF99CC;");
                output.WriteLine("}");

                output.WriteLine("");
                output.WriteLine(".FATAL");
                output.WriteLine("{");
                output.WriteLine("\tbackground-color: #FA58F4;");
                output.WriteLine("}");

                // Close flushes the writer; without it the stylesheet could be left empty or
                // partly written.
                output.Close();
            }
        }
    }
}
