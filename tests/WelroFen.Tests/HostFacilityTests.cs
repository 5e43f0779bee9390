/*
 * Each test builds a log with TestLog.With and writes entries at several levels. It then reads the
 * facility back directly: EventLog entries, counter raw values, control text and selection
 * colours, open message box forms, or the current HttpContext. Most tests also check what ClearLog
 * empties. HttpContext.Current and MONO_EVENTLOG_TYPE are process-wide. Dispose clears the
 * context, and StartRequest makes the context that the ASP.NET targets write to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Windows.Forms;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    /// <summary>
    /// Targets on the Windows facilities that Mono provides: the event log (kept in files), custom
    /// performance counters, WinForms controls under Xvfb and an ASP.NET context made by hand.
    /// </summary>
    public class HostFacilityTests : IDisposable
    {
        private readonly string _folder = TestLog.NewFolder();

        public void Dispose()
        {
            // The current context is static; it is cleared so that a request made here does not
            // reach later tests.
            HttpContext.Current = null;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void EventLogTargetWritesEachLevelAsItsEntryTypeAndClearLogClearsTheLog()
        {
            // Keeps the event log as files under the test folder, which Dispose removes.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _folder);
            var log = TestLog.With(new EventLogTarget { MessageFormat = "%Message%" });
            log.Debug("d"); log.Info("i"); log.Warn("w"); log.Error("e"); log.Fatal("f");
            var entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
            Assert.Equal(new[] { "d", "i", "w", "e", "f" }, entries.Select(e => e.Message));
            // Debug maps to SuccessAudit, Info to Information, Warn to Warning, and both Error and
            // Fatal to Error.
            Assert.Equal(new[] { "SuccessAudit", "Information", "Warning", "Error", "Error" }, entries.Select(e => e.EntryType.ToString()));
            log.ClearLog();
            Assert.Equal(0, new EventLog("Application").Entries.Count);
        }

        [Fact]
        public void PerfCounterTargetIncrementsTheCounterAndReopensItAfterClearLog()
        {
            // A unique category name for each run, so counts from earlier runs never add in.
            string category = "WelroFen" + Guid.NewGuid().ToString("N");
            var counters = new CounterCreationDataCollection
            {
                new CounterCreationData("Entries", "", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Other", "", PerformanceCounterType.NumberOfItems64)
            };
            // Both counters exist beforehand, so the target only has to open them.
            PerformanceCounterCategory.Create(category, "", PerformanceCounterCategoryType.MultiInstance, counters);
            var target = new PerfCounterTarget { Category = category, CounterName = "Entries", Instance = "app" };
            var log = TestLog.With(target);
            log.Info("1"); log.Info("2"); log.Error("3");
            // The switch takes effect only when the counter is reopened: entry 4 still goes to
            // Entries (1, 2, 3, 4 gives 4), and after ClearLog entry 5 goes to Other, which reads
            // 1.
            target.CounterName = "Other";
            log.Info("4");
            log.ClearLog();
            log.Info("5");
            // Opened read-only so that reading RawValue does not change it.
            Assert.Equal(4, new PerformanceCounter(category, "Entries", "app", true).RawValue);
            Assert.Equal(1, new PerformanceCounter(category, "Other", "app", true).RawValue);
            log.CloseAllConnections();

            // A category that does not exist yet is made with the target's counter.
            string made = "WelroFen" + Guid.NewGuid().ToString("N");
            var fresh = TestLog.With(new PerfCounterTarget { Category = made, CounterName = "Entries", Instance = "app", Type = PerformanceCounterType.NumberOfItems64 });
            // Without fail-safe logging, a failure to create the category would surface here as an
            // exception.
            fresh.Config.IsFailSafeLoggingEnabled = false;
            fresh.Info("1"); fresh.Info("2");
            Assert.Equal(2, new PerformanceCounter(made, "Entries", "app", true).RawValue);
            fresh.CloseAllConnections();
        }

        [Fact]
        public void TextboxTargetsAppendToTheControlsOfAShownForm()
        {
            using (var form = new Form())
            {
                var rich = new RichTextBox { Dock = DockStyle.Top };
                var plain = new TextBox { Multiline = true, Dock = DockStyle.Bottom };
                form.Controls.Add(rich);
                form.Controls.Add(plain);
                // Shown so that the controls have handles before the targets write to them.
                form.Show();
                var log = TestLog.With(new RichTextboxTarget { RichTextboxControl = rich, MessageFormat = "%Message%%NewLine%" },
                    new TextboxTarget { TextboxControl = plain, MessageFormat = "%Message%%NewLine%" });
                log.Info("all good");
                log.Error("broken");
                string expected = "all good\nbroken\n".Replace("\n", Environment.NewLine);
                Assert.Equal(expected, plain.Text);
                // The rich text box keeps line ends as a bare \n, while the plain one keeps
                // Environment.NewLine.
                Assert.Equal(expected.Replace(Environment.NewLine, "\n"), rich.Text);
                // "all good" takes positions 0 to 7, and the INFO line must be dark green.
                rich.Select(0, 8);
                Assert.Equal(Color.DarkGreen, rich.SelectionColor);
                // Position 8 is the \n, so "broken" starts at 9 and is 6 long; the ERROR line must
                // be dark red.
                rich.Select(9, 6);
                Assert.Equal(Color.DarkRed, rich.SelectionColor);
                log.ClearLog();
                Assert.Equal("", plain.Text);
                Assert.Equal("", rich.Text);
            }
        }

        [Fact]
        public void MessageBoxTargetShowsTheMessageWithTheLevelsIcon()
        {
            var shown = new List<string>();
            // A WinForms timer ticks on the UI thread while each modal box runs its message loop,
            // so it can record and close the box and let the log call return.
            var closer = new Timer { Interval = 200 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // Reads the box's private text and icon fields by reflection; each record is
                    // caption|text|icon.
                    Func<string, object> field = name => box.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    shown.Add(box.Text + "|" + field("msgbox_text") + "|" + field("alert_type"));
                    box.Close();
                }
            };
            closer.Start();
            try
            {
                var log = TestLog.With(new MessageBoxTarget { MessageFormat = "%LogLevel% %Message%" });
                log.Info("saved");
                log.Warn("slow");
                log.Fatal("lost");
            }
            finally
            {
                closer.Dispose();
            }
            // Info shows the information icon, Warn the warning icon and Fatal the error icon, all
            // under the caption Logging.
            Assert.Equal(new[] { "Logging|INFO saved|Information", "Logging|WARN slow|Warning", "Logging|FATAL lost|Error" }, shown);
        }

        /// <summary>
        /// Makes a bare request whose response writes into the returned StringWriter, and sets it
        /// as the current context.
        /// </summary>
        private static StringWriter StartRequest()
        {
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", "http://localhost/default.aspx", ""), new HttpResponse(output));
            return output;
        }

        [Fact]
        public void ResponseWriteTargetWritesTheEncodedEntryToTheResponse()
        {
            var target = new ResponseWriteTarget { MessageFormat = "%LogLevel% %Message%" };
            // With no current request, the target writes nothing and reports false.
            Assert.False(target.LogMessage(new LogEntry { Message = "no request" }));

            StringWriter output = StartRequest();
            TestLog.With(target).Warn("<b>bold</b> & more");
            // Flushed so that the buffered response text reaches the StringWriter.
            HttpContext.Current.Response.Flush();
            // The entry is HTML-encoded before it is written.
            Assert.Equal("WARN &lt;b&gt;bold&lt;/b&gt; &amp; more", output.ToString());
        }

        [Fact]
        public void AspTraceTargetPutsTheEntryInTheItemsAndTheTrace()
        {
            Assert.False(new AspTraceTarget().LogMessage(new LogEntry { Message = "no request" }));

            StartRequest();
            var log = TestLog.With(new AspTraceTarget { MessageFormat = "%LogLevel% %Message%" });
            log.Info("first");
            log.Error("second");
            // Items holds only the latest entry, because the second call overwrote the first.
            Assert.Equal("ERROR second", HttpContext.Current.Items["entry"]);

            // Mono keeps the trace in TraceContext's private data; each record is HTML-encoded.
            TraceContext trace = HttpContext.Current.Trace;
            Assert.True(trace.IsEnabled);
            object data = typeof(TraceContext).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(trace);
            // Each record's message is HTML-decoded, its non-breaking spaces are turned back into
            // spaces, and it is paired with its warning flag: the ERROR entry is traced as a
            // warning and the INFO one is not.
            var records = ((IEnumerable)data.GetType().GetField("info", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(data)).Cast<object>()
                .Select(r => HttpUtility.HtmlDecode((string)r.GetType().GetField("Message").GetValue(r)).Replace('\u00A0', ' ') + "|" + r.GetType().GetField("IsWarning").GetValue(r));
            Assert.Equal(new[] { "INFO first|False", "ERROR second|True" }, records);

            log.ClearLog();
            // ClearLog removes the entry from the current request's Items.
            Assert.Null(HttpContext.Current.Items["entry"]);

            // The next request gets the entries logged while it is current.
            StartRequest();
            log.Warn("next request");
            Assert.Equal("WARN next request", HttpContext.Current.Items["entry"]);
        }
    }
}
