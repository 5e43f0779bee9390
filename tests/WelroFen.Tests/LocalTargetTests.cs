/*
 * Exercises the targets that write locally: rolling text files, CSV, HTML, XML, log4j XML, the
 * paged binary file, isolated storage, the console, the trace listeners and the in-memory targets.
 * Each test builds its targets, hands them to a log through TestLog.With, logs entries, usually
 * calls CloseAllConnections so the output is complete, and then reads the result back with the
 * framework's own file, XML or CSV readers. Every test instance gets its own temporary folder,
 * which Dispose deletes with its contents, so the tests do not see each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class LocalTargetTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder from
        /// TestLog.NewFolder.
        /// </summary>
        private readonly string _folder = TestLog.NewFolder();

        public void Dispose()
        {
            // The recursive delete also removes archive files and side files such as the HTML
            // target's stylesheet.
            Directory.Delete(_folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        /// <summary>
        /// The format writes only the message and a newline, so the expected file text is just the
        /// messages, one per line; maxEntries defaults to 3, which the rolling tests rely on.
        /// </summary>
        private FileTarget File(RollingStyle style, int maxEntries = 3)
        {
            return new FileTarget(PathOf("app.txt")) { FileRollingStyle = style, MaxLogEntries = maxEntries, MessageFormat = "%Message%%NewLine%" };
        }

        private static void LogAll(ConcreteLog log, params string[] messages)
        {
            foreach (string message in messages) log.Info(message);
        }

        /// <summary>
        /// Reads the whole file in one call, so the target must have released or flushed it before
        /// this is called.
        /// </summary>
        private string Read(string name)
        {
            return System.IO.File.ReadAllText(PathOf(name));
        }

        [Fact]
        public void DiscardMaxLogEntriesKeepsTheNewestEntries()
        {
            // With a limit of 3 entries, logging 1 to 10 leaves only 8, 9 and 10 in the file.
            var log = TestLog.With(File(RollingStyle.DiscardMaxLogEntries));
            LogAll(log, "1", "2", "3", "4", "5", "6", "7", "8", "9", "10");
            log.CloseAllConnections();
            Assert.Equal("8\n9\n10\n".Replace("\n", Environment.NewLine), Read("app.txt"));

            // The file already holds 8, 9 and 10, so the limit also applies after reopening: of
            // these five new entries only 13, 14 and 15 remain; the non-ASCII text also checks
            // that the encoding round-trips.
            LogAll(log, "größe 11", "größe 12", "größe 13", "größe 14", "größe 15");
            log.CloseAllConnections();
            Assert.Equal("größe 13\ngröße 14\ngröße 15\n".Replace("\n", Environment.NewLine), Read("app.txt"));
        }

        [Fact]
        public void ArchiveMaxLogEntriesMovesTheFileAndKeepsAtMostTheArchiveCount()
        {
            // Each batch below writes 4 entries against the limit of 3, so every batch moves the
            // file into an archive.
            var target = File(RollingStyle.ArchiveMaxLogEntries);
            target.FileRollingMaxArchiveFiles = 2;
            var log = TestLog.With(target);
            foreach (string batch in new[] { "a", "b", "c" })
            {
                LogAll(log, batch + 1, batch + 2, batch + 3, batch + 4);
                log.CloseAllConnections();
            }
            // After the third close the live file is gone. The newest archive takes number 1
            // (batch c) and the older one number 2 (batch b). Batch a's archive was dropped
            // because at most 2 archive files are kept.
            Assert.False(System.IO.File.Exists(PathOf("app.txt")));
            Assert.StartsWith("c1", Read("app-Archive-1.txt"));
            Assert.StartsWith("b1", Read("app-Archive-2.txt"));
            Assert.False(System.IO.File.Exists(PathOf("app-Archive-3.txt")));

            // ClearArchiveFiles leaves the folder empty, which also shows that no live file
            // remained.
            target.ClearArchiveFiles();
            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Fact]
        public void ArchiveSizeMovesTheFileOnceItPassesTheSize()
        {
            var target = File(RollingStyle.ArchiveSize);
            // The first entry is 25 characters plus a newline, still under the 30-character limit;
            // a later entry pushes the file past it. The assertions only fix the start of the
            // first archive and that the live file holds just the last entry.
            target.FileRollingMaxSize = 30;
            var log = TestLog.With(target);
            LogAll(log, "first entry, twenty chars", "second entry, and more", "third");
            log.CloseAllConnections();
            Assert.StartsWith("first entry", Read("app-Archive-1.txt"));
            Assert.Equal("third" + Environment.NewLine, Read("app.txt"));
        }

        [Fact]
        public void ArchiveTimePeriodMovesAFileOlderThanTheMinute()
        {
            var target = File(RollingStyle.ArchiveTimePeriod);
            target.FileRollingTimePeriod = RollingTimePeriod.Minute;
            var log = TestLog.With(target);
            log.Info("young");
            log.CloseAllConnections();
            // A file written moments ago is younger than the one-minute period, so no archive
            // exists yet.
            Assert.False(System.IO.File.Exists(PathOf("app-Archive-1.txt")));

            log.Info("old");
            // Both the creation time and the last-write time are set back two minutes, so the file
            // counts as old whichever of the two the target compares with the period.
            System.IO.File.SetCreationTime(PathOf("app.txt"), DateTime.Now.AddMinutes(-2));
            System.IO.File.SetLastWriteTime(PathOf("app.txt"), DateTime.Now.AddMinutes(-2));
            log.CloseAllConnections();
            // The next entry finds the old file, archives it with both earlier entries, and starts
            // a new file holding only "new".
            log.Info("new");
            log.CloseAllConnections();
            Assert.Equal("young\nold\n".Replace("\n", Environment.NewLine), Read("app-Archive-1.txt"));
            Assert.Equal("new" + Environment.NewLine, Read("app.txt"));
        }

        [Fact]
        public void HeaderAndFooterStayAroundTheEntriesAndClearLogDeletesTheFile()
        {
            var target = File(RollingStyle.NoRolling);
            target.Header = "<begin>" + Environment.NewLine;
            target.Footer = "<énd>" + Environment.NewLine;
            var log = TestLog.With(target);
            LogAll(log, "1", "2");
            log.CloseAllConnections();
            log.Info("3");
            log.CloseAllConnections();
            // The file was closed and reopened between entries 2 and 3, yet the header appears
            // once and the footer only after the last entry, so appending keeps the footer at the
            // end; the accented footer checks the encoding.
            Assert.Equal("<begin>\n1\n2\n3\n<énd>\n".Replace("\n", Environment.NewLine), Read("app.txt"));
            log.ClearLog();
            Assert.False(System.IO.File.Exists(PathOf("app.txt")));
        }

        [Fact]
        public void TheFileClosesItselfAboutASecondAfterTheLastWrite()
        {
            var log = TestLog.With(File(RollingStyle.NoRolling));
            log.Info("before");
            // The pause outlasts the target's idle close. The delete and the later content, which
            // holds only "after", show that the next entry recreated the file rather than writing
            // to the old handle.
            Thread.Sleep(2500);
            System.IO.File.Delete(PathOf("app.txt"));
            log.Info("after");
            log.CloseAllConnections();
            Assert.Equal("after" + Environment.NewLine, Read("app.txt"));
        }

        [Fact]
        public void ADataDirectoryPathWithoutADataDirectorySetGoesToTheBaseFolder()
        {
            // The file lands in the application's base folder, outside the per-test folder, so the
            // name is made unique with a GUID and the file is deleted by hand at the end.
            string name = "welrofen-" + Guid.NewGuid().ToString("N") + ".txt";
            var log = TestLog.With(new FileTarget("|DataDirectory|/" + name));
            log.Info("here");
            log.CloseAllConnections();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            // The default format surrounds the message with other fields; the assertion only
            // checks the text around the message.
            Assert.Contains("] here,", System.IO.File.ReadAllText(path));
            System.IO.File.Delete(path);
        }

        [Fact]
        public void CsvTargetQuotesFieldsSoEachEntryKeepsItsColumns()
        {
            var log = TestLog.With(new CsvTarget(PathOf("log.csv")));
            // The message holds a quote and a comma, and the additional data holds a newline; both
            // must be quoted or replaced so that each record stays on one row.
            log.Info("she said \"hi\", then left", "two" + Environment.NewLine + "lines");
            log.Warn("plain", "carriage\rreturn");
            log.CloseAllConnections();
            using (var parser = new TextFieldParser(PathOf("log.csv")) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true })
            {
                // The first row is the header, with the same 10 columns as each entry row.
                Assert.Equal(10, parser.ReadFields().Length);
                string[] first = parser.ReadFields();
                Assert.Equal(10, first.Length);
                Assert.Equal("she said \"hi\", then left", first[1]);
                // The embedded Environment.NewLine was written as "|", so "two", newline, "lines"
                // reads back as "two|lines".
                Assert.Equal("two|lines", first[2]);
                Assert.Equal("INFO", first[4]);
                string[] second = parser.ReadFields();
                Assert.Equal("WARN", second[4]);
                // A lone carriage return is kept inside the quoted field rather than replaced.
                Assert.Equal("carriage\rreturn", second[2]);
            }
        }

        [Fact]
        public void HtmlTargetWritesRowsWhoseClassesLogCssColours()
        {
            var log = TestLog.With(new HtmlTarget(PathOf("log.htm")));
            log.Debug("d"); log.Info("<i>"); log.Warn("w"); log.Error("e"); log.Fatal("f");
            log.CloseAllConnections();
            string html = Read("log.htm");
            // The HTML target also writes a stylesheet next to the page, which holds one rule per
            // level.
            string css = Read("log.css");
            Assert.Contains("<td>&lt;i&gt;</td>", html);
            // The closing tags are in place after CloseAllConnections, so the page is complete.
            Assert.EndsWith("</tbody></table></body></html>" + Environment.NewLine, html);
            foreach (string level in new[] { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" })
            {
                Assert.Contains("<tr class=\"" + level + "\">", html);
                Assert.Contains("." + level + Environment.NewLine, css);
            }
        }

        [Fact]
        public void XmlTargetStaysWellFormedAfterSeveralEntries()
        {
            var log = TestLog.With(new XmlTarget(PathOf("log.xml")));
            log.Info("a < b & \"c\"");
            // Closing and reopening between entries tests that appending keeps a single root
            // element.
            log.CloseAllConnections();
            log.Warn("second");
            log.Error("third");
            log.CloseAllConnections();
            var entries = XDocument.Load(PathOf("log.xml")).Root.Elements("LogEntry").ToList();
            Assert.Equal(3, entries.Count);
            // The attribute value reads back unescaped, so the XML writer escaped <, & and the
            // quote.
            Assert.Equal("a < b & \"c\"", (string)entries[0].Attribute("message"));
            Assert.Equal("ERROR", (string)entries[2].Attribute("logLevel"));
        }

        [Fact]
        public void XmlLog4jTargetWritesEscapedLog4jEvents()
        {
            var log = TestLog.With(new XmlLog4jTarget(PathOf("log4j.xml")));
            log.Error("x < y & z");
            log.Info("second");
            log.CloseAllConnections();
            XNamespace log4j = "http://jakarta.apache.org/log4j/";
            // The log4j file holds bare events with no root element or namespace declaration, so
            // it is wrapped in a root that declares the log4j prefix before parsing.
            var root = XElement.Parse("<root xmlns:log4j=\"" + log4j + "\">" + Read("log4j.xml") + "</root>");
            var events = root.Elements(log4j + "event").ToList();
            Assert.Equal(2, events.Count);
            Assert.Equal("ERROR", (string)events[0].Attribute("level"));
            Assert.Equal("x < y & z", events[0].Element(log4j + "message").Value);
            Assert.Equal("WelroFen.Tests.LocalTargetTests", (string)events[0].Element(log4j + "locationInfo").Attribute("class"));
        }

        [Fact]
        public void BinaryFileTargetReadsEntriesBackByPageAcrossIndexSections()
        {
            // With an index size of 2, the 5 entries span three index sections, so paging has to
            // cross section boundaries.
            var target = new BinaryFileTarget(PathOf("log.bin")) { IndexSize = 2 };
            var log = TestLog.With(target);
            for (int i = 1; i <= 5; i++) log.Info("entry " + i, i == 3 ? null : "extra " + i);
            // Pages are numbered from 1: page 2 of size 2 holds entries 3 and 4; page 3 holds only
            // entry 5, and page 4 is empty.
            Assert.Equal(new[] { "entry 3", "entry 4" }, target.GetLogEntries(2, 2).Select(e => e.Message));
            Assert.Equal(new[] { "entry 5" }, target.GetLogEntries(3, 2).Select(e => e.Message));
            Assert.Empty(target.GetLogEntries(4, 2));
            target.CloseConnection();

            // A new target on the same file appends after the existing 5 entries, giving 6. Entry
            // 3's null additional data reads back as null, and entry 2's text is kept.
            var reopened = new BinaryFileTarget(PathOf("log.bin")) { IndexSize = 2 };
            TestLog.With(reopened).Warn("entry 6");
            var all = reopened.GetLogEntries(1, 10);
            Assert.Equal(6, all.Count);
            Assert.Equal("extra 2", all[1].AdditionalData);
            Assert.Null(all[2].AdditionalData);
            Assert.Equal(LoggingLevel.WARN, all[5].Level);
            Assert.Equal(nameof(BinaryFileTargetReadsEntriesBackByPageAcrossIndexSections), all[5].MethodName);
            reopened.CloseConnection();

            var single = new BinaryFileTarget(PathOf("single.bin")) { IndexSize = 1 };
            // Two entries with an index size of 1 each need their own section. Reading after
            // CloseConnection still returns them, and CloseConnection is then called again on the
            // reading target.
            LogAll(TestLog.With(single), "one", "two");
            single.CloseConnection();
            Assert.Equal(new[] { "one", "two" }, single.GetLogEntries(1, 10).Select(e => e.Message));
            single.CloseConnection();
        }

        [Fact]
        public void BinaryFileTargetRefusesACorruptedFile()
        {
            var target = new BinaryFileTarget(PathOf("log.bin"));
            var log = TestLog.With(target);
            log.Info("one");
            log.Info("two");
            target.CloseConnection();
            byte[] bytes = System.IO.File.ReadAllBytes(PathOf("log.bin"));
            // One byte near the end is inverted and one header byte is overwritten before the file
            // is opened again.
            bytes[bytes.Length - 30] ^= 0xFF;
            bytes[4] = 9;
            System.IO.File.WriteAllBytes(PathOf("log.bin"), bytes);

            var broken = new BinaryFileTarget(PathOf("log.bin"));
            // The exact type Exception is required here, together with the message.
            Assert.Equal("The log file is corrupted", Assert.Throws<Exception>(() => broken.GetLogEntries(1, 10)).Message);
        }

        [Fact]
        public void IsolatedTargetsWriteToTheirPathInIsolatedStorage()
        {
            // Isolated storage is shared between runs and the test has no folder to delete, so the
            // names are made unique and ClearLog removes the files at the end.
            string id = Guid.NewGuid().ToString("N");
            var file = new IsolatedFileTarget(id + ".txt") { MessageFormat = "%Message%%NewLine%", Footer = "énd" };
            var csv = new IsolatedCsvTarget(id + ".csv");
            var html = new IsolatedHtmlTarget(id + ".htm");
            var xml = new IsolatedXmlTarget(id + ".xml");
            var log = TestLog.With(file, csv, html, xml);
            log.Info("a, <b>");
            log.Warn("second");
            Func<BaseIsolatedFileTarget, string> text = t => Encoding.UTF8.GetString(t.GetFileBytes(t.LogFilePath));
            // The footer has no newline, so the text ends right after "énd". GetFileBytes reads
            // the bytes directly, without a prior CloseAllConnections.
            Assert.Equal("a, <b>\nsecond\nénd".Replace("\n", Environment.NewLine), text(file));
            Assert.Contains(",\"a, <b>\",", text(csv));
            // The CSV output starts with its header row, and the message containing a comma is
            // quoted.
            Assert.StartsWith("Log Time,Message", text(csv));
            Assert.Contains("<tr class=\"WARN\">", text(html));
            Assert.Contains("<td>a, &lt;b&gt;</td>", text(html));
            Assert.Equal(2, XDocument.Parse(text(xml)).Root.Elements("LogEntry").Count());
            log.ClearLog();
            Assert.False(file.FileExists(file.LogFilePath));
            Assert.False(xml.FileExists(xml.LogFilePath));
        }

        [Fact]
        public void ConsoleTargetsWriteToTheConsole()
        {
            // Console output is redirected into a StringWriter and restored in finally, along with
            // the colours that the coloured target may have changed, so other tests see the real
            // console.
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var log = TestLog.With(new ConsoleTarget { MessageFormat = "plain %Message%%NewLine%" },
                    new ColoredConsoleTarget { MessageFormat = "colored %Message%%NewLine%" });
                log.Error("e");
            }
            finally
            {
                Console.SetOut(original);
                Console.ResetColor();
            }
            Assert.Equal("plain e\ncolored e\n".Replace("\n", Environment.NewLine), output.ToString());
        }

        [Fact]
        public void DebugAndTraceTargetsWriteToTheTraceListeners()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            // The listener receives the debug target's output as well as the trace target's, and
            // it is removed in finally so it does not collect output from other tests.
            Trace.Listeners.Add(listener);
            try
            {
                TestLog.With(new DebugTarget { MessageFormat = "debug %Message%|" }, new TraceTarget { MessageFormat = "trace %Message%|" }).Warn("w");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Only the trace output carries the level as a "WARN: " prefix; the debug output is
            // the bare format.
            Assert.Equal("debug w|WARN: trace w|", output.ToString());
        }

        [Fact]
        public void MemoryTargetsHoldTheEntriesUntilClearLog()
        {
            var own = new MemoryStream();
            // The target writes into a caller-supplied stream, which is read back with ToArray.
            var stream = new MemoryStreamTarget { MessageFormat = TestLog.SimpleFormat, MemStream = own };
            var table = new DataTableTarget();
            // The table is captured before logging, so the rows asserted on it show that the
            // target fills this same instance.
            System.Data.DataTable bound = table.DataTable;
            var nothing = new NullTarget();
            var log = TestLog.With(stream, table, nothing);
            log.Info("a");
            log.Error("b", "more");
            Assert.Equal("INFO|a|\nERROR|b|more\n".Replace("\n", Environment.NewLine), Encoding.UTF8.GetString(own.ToArray()));
            Assert.Equal(new object[] { "INFO", "ERROR" }, bound.Rows.Cast<System.Data.DataRow>().Select(r => r["Level"]));
            Assert.Equal("b", table.DataTable.Rows[1]["Message"]);
            // The null target writes nothing but still counts both entries.
            Assert.Equal(2, nothing.LogCount);
            log.ClearLog();
            // ClearLog empties the stream and the table in place; the stream's length drops to
            // zero.
            Assert.Equal(0, stream.MemStream.Length);
            Assert.Equal(0, table.DataTable.Rows.Count);
        }
    }
}
