using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to an HTML in isolated storage
    /// </summary>
    [Serializable]
    public sealed class IsolatedHtmlTarget : BaseIsolatedFileTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IsolatedHtmlTarget()
        {
            //set target name
            Name = "IsolatedHtmlTarget";

            //setup this type of target
            Setup();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path"></param>
        public IsolatedHtmlTarget(string path)
            : base(path)
        {
            // Only this constructor writes the stylesheet; the parameterless one relies on it
            // already being in the store.
            CreateCSSFile();
            
            //set target name
            Name = "IsolatedHtmlTarget";

            //setup this type of target
            Setup();
        }

        /// <summary>
        /// Ensures the TextWritter is created along with setting up the Header and Footer
        /// </summary>
        private void Setup()
        {   
            Header = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd""><html xmlns=""http://www.w3.org/1999/xhtml""><head><title>Tortalia Logger</title><link href=""log.css"" rel=""stylesheet"" type=""text/css"" /></head><body><table><thead><tr id=""headerrow""><th>Log Time</th><th>Message</th><th>Additional</th><th>Total Milliseconds</th><th>Log Level</th><th>Machine Name</th><th>User Name</th><th>Process Name</th><th>Calling Method</th><th>Line Number</th></tr></thead><tbody>" + Environment.NewLine;
            Footer = "</tbody></table></body></html>" + Environment.NewLine;
            // Each row's class is the level text, which must match a selector in log.css.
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
        /// Creates the Cascading Style Sheet for the HTML file
        /// </summary>
        private void CreateCSSFile()
        {
            // The stylesheet goes in the user's domain-scoped store, at the root, as the relative
            // "log.css" link expects.
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();
            // OpenOrCreate does not truncate, so rewriting a longer existing file leaves its old
            // tail after the new text.
            var stream = new IsolatedStorageFileStream("\\log.css", FileMode.OpenOrCreate, FileAccess.ReadWrite, store);
            var output = new StreamWriter(stream);

            output.WriteLine("#headerrow");
            output.WriteLine("{");
            output.WriteLine("\tcolor:White;");
            output.WriteLine("\tbackground-color: Black;");
            output.WriteLine("}");

            output.WriteLine("");
            // Unlike HtmlTarget's stylesheet this one has no FATAL rule, so FATAL rows stay
            // uncoloured; row classes must match these upper-case selectors.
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

            // Closing the writer also flushes and closes the store stream.
            output.Close();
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

            // Newlines become "|" before XML escaping so each entry stays in a single row.
            field = WelroFen.Common.Util.ReplaceXMLCharacters(field);
            
            return field;

        }
    }
}
