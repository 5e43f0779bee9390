/*
 * Exercises ConcreteLog end to end through the TestLog helpers: level methods and switches,
 * message format placeholders, per-target filters and minimum levels, duplicate suppression,
 * logging of exceptions, objects, data, XML, attachments and stack traces, the method stack,
 * buffered and asynchronous modes, and fail-safe error handling. Most tests attach
 * StringBuilderTarget instances and compare their Lines, and the assertions expect TestLog.Builder
 * targets to write each entry as LEVEL|message|additional. Some tests read DataTableTarget rows
 * instead to see the caller and environment fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class CoreTests
    {
        [Fact]
        public void EachLevelAndExVariantReachesTheTargetWithItsAdditionalInfo()
        {
            var sb = TestLog.Builder();
            // Leaving the using block disposes the log before its lines are read.
            using (var log = TestLog.With(sb))
            {
                // Info and Fatal take a second argument that appears as the additional info; the
                // Ex variants format their text with the arguments and leave the additional part
                // empty.
                log.Debug("d"); log.Info("i", "more"); log.Warn("w"); log.Error("e"); log.Fatal("f", "x");
                log.DebugEx("{0}-d", 1); log.InfoEx("{0}-i", 2); log.WarnEx("{0}-w", 3); log.ErrorEx("{0}-e", 4); log.FatalEx("{0}-f", 5);
            }
            Assert.Equal(new[] { "DEBUG|d|", "INFO|i|more", "WARN|w|", "ERROR|e|", "FATAL|f|x",
                "DEBUG|1-d|", "INFO|2-i|", "WARN|3-w|", "ERROR|4-e|", "FATAL|5-f|" }, sb.Lines());
        }

        [Fact]
        public void MessagePrefixIsPutBeforeEveryMessage()
        {
            var sb = TestLog.Builder();
            var log = TestLog.With(sb);
            // The prefix becomes part of the message text, so it shows inside the message field.
            log.MessagePrefix = "[svc] ";
            log.Info("started");
            Assert.Equal(new[] { "INFO|[svc] started|" }, sb.Lines());
        }

        [Fact]
        public void LevelSwitchesTurnEachLevelOff()
        {
            var sb = TestLog.Builder();
            var log = TestLog.With(sb);
            log.Config.IsDebugEnabled = false;
            log.Config.IsWarnEnabled = false;
            log.Config.IsFatalEnabled = false;
            // FatalEx is dropped too, so the switch also covers the Ex variant.
            log.Debug("d"); log.Info("i"); log.Warn("w"); log.Error("e"); log.Fatal("f"); log.FatalEx("{0}", "f");
            Assert.Equal(new[] { "INFO|i|", "ERROR|e|" }, sb.Lines());
        }

        [Fact]
        public void FormatPlaceholdersAreReplaced()
        {
            var sb = new StringBuilderTarget
            {
                Name = "fmt",
                DateFormat = "yyyy",
                MessageFormat = "%Indent%<%LoggerName%><%LogTime%><%LastLogTime%><%TotalMilliseconds%><%Attachment%>%NewLine%"
            };
            var log = TestLog.With(sb);
            log.Info("first");
            log.PushMethod("C", "M");
            log.LogAttachment(LoggingLevel.INFO, "second", "a.bin", new MemoryStream(new byte[] { 1, 2, 3 }));

            string[] lines = sb.Lines();
            string year = DateTime.Now.ToString("yyyy");
            // The first entry has no earlier one, so LastLogTime formats as 0001, the year of an
            // unset DateTime, and TotalMilliseconds is 0; with no attachment the %Attachment%
            // token stays in the text and the indent is empty.
            Assert.Equal("<fmt><" + year + "><0001><0><%Attachment%>", lines[0]);
            // lines[1] is the BEGIN line written by PushMethod, so the attachment entry is
            // lines[2], indented four spaces by the one pushed method and with the first entry's
            // year as LastLogTime.
            Assert.StartsWith("    <fmt><" + year + "><" + year + "><", lines[2]);
            // The attached bytes 1, 2, 3 give the Base64 text AQID.
            Assert.EndsWith("><AQID>", lines[2]);
        }

        [Fact]
        public void MinimumLevelOfATargetDropsLowerLevels()
        {
            var all = TestLog.Builder("all");
            var errors = TestLog.Builder("errors");
            // all has no minimum level and takes both entries; errors drops the WARN one.
            errors.MinimumLevel = LoggingLevel.ERROR;
            var log = TestLog.With(all, errors);
            log.Warn("w");
            log.Error("e");
            Assert.Equal(2, all.Lines().Length);
            Assert.Equal(new[] { "ERROR|e|" }, errors.Lines());
        }

        [Fact]
        public void NameFiltersMatchExactlyOrByPrefix()
        {
            var prefix = TestLog.Builder("prefix");
            // The caller is CoreTests in namespace WelroFen.Tests, so Core* matches by prefix, the
            // method name matches exactly, Other.Namespace does not match and * matches any
            // machine.
            prefix.ClassNameFilter = "Core*";
            var exact = TestLog.Builder("exact");
            exact.MethodNameFilter = "NameFiltersMatchExactlyOrByPrefix";
            var other = TestLog.Builder("other");
            other.NamespaceFilter = "Other.Namespace";
            var star = TestLog.Builder("star");
            star.MachineNameFilter = "*";
            var thread = TestLog.Builder("thread");
            // The test's own thread does not match worker*, while the thread named worker 1 below
            // does, so this target ends with only the worker's entry.
            thread.ThreadNameFilter = "worker*";
            var log = TestLog.With(prefix, exact, other, star, thread);
            log.Info("m");
            Assert.Single(prefix.Lines());
            Assert.Single(exact.Lines());
            Assert.Empty(other.Lines());
            Assert.Single(star.Lines());
            Assert.Empty(thread.Lines());
            var worker = new Thread(() => log.Info("from the worker")) { Name = "worker 1" };
            worker.Start();
            worker.Join();
            Assert.Equal(new[] { "INFO|from the worker|" }, thread.Lines());
        }

        [Fact]
        public void DuplicatesAreDroppedPastMaxDuplicatesOnEveryTarget()
        {
            var first = TestLog.Builder("first");
            var second = TestLog.Builder("second");
            var log = TestLog.With(first, second);
            log.Config.IgnoreDuplicates = true;
            log.Config.MaxDuplicates = 3;
            // With MaxDuplicates 3, three of the five same entries pass; other passes, and the
            // next same passes again, so 3 + 1 + 1 = 5 per target. Had the count not restarted
            // after other, there would be four.
            for (int i = 0; i < 5; i++) log.Info("same");
            log.Info("other");
            log.Info("same");
            Assert.Equal(5, first.Lines().Length);
            Assert.Equal(5, second.Lines().Length);
        }

        [Fact]
        public void LogExceptionRaisesTheLevelsWhenAutoIncreaseLevelIsOn()
        {
            var sb = TestLog.Builder();
            var log = TestLog.With(sb);
            log.Config.IsErrorEnabled = false;
            log.Config.IsDebugEnabled = false;
            // With ERROR and DEBUG off, nothing is written while AutoIncreaseLevel is false.
            log.LogException(new InvalidOperationException("off"));
            Assert.Empty(sb.Lines());

            log.Config.AutoIncreaseLevel = true;
            // With AutoIncreaseLevel on, the exception is written at ERROR with the inner
            // exception's message too, the formatted text goes to the additional part, and the
            // later Debug entry shows DEBUG was switched on as well.
            log.LogExceptionEx(new InvalidOperationException("boom", new ArgumentException("inner")), "order {0}", 7);
            log.Debug("now on");
            string text = sb.Builder.ToString();
            Assert.StartsWith("ERROR|", text);
            Assert.Contains("Message: boom", text);
            Assert.Contains("Message: inner", text);
            Assert.Contains("|order 7", text);
            Assert.EndsWith("DEBUG|now on|" + Environment.NewLine, text);
        }

        /// <summary>
        /// A public field, a property and an indexer; LogObject is expected to write the first two
        /// and skip the indexer.
        /// </summary>
        public class Order
        {
            public int Id = 7;
            public string Customer { get { return "Ann"; } }
            public string this[int i] { get { return "indexed"; } }
        }

        [Fact]
        public void LogObjectWritesPublicFieldsAndProperties()
        {
            var sb = TestLog.Builder();
            TestLog.With(sb).LogObject(LoggingLevel.INFO, new Order());
            string text = sb.Builder.ToString();
            Assert.Contains("INFO|Object|", text);
            Assert.Contains("Customer = Ann [System.String]", text);
            // Names are padded to the longest one, Customer with eight characters, so Id is
            // followed by six spaces before the spaced equals sign.
            Assert.Contains("Id       = 7 [System.Int32]", text);
            Assert.DoesNotContain("indexed", text);
        }

        [Fact]
        public void LogDataTableDataSetAndDataViewWriteTheRows()
        {
            var table = new DataTable("T");
            table.Columns.Add("Name").Caption = "Customer name";
            table.Rows.Add("alpha");
            table.Rows.Add("beta");
            var set = new DataSet();
            set.Tables.Add(table);
            var sb = TestLog.Builder();
            var log = TestLog.With(sb);
            // A row limit of 1 keeps only alpha from the table; the DataSet call with 10 takes
            // both rows, and the view's filter keeps only beta.
            log.LogDataTable(LoggingLevel.INFO, table, 1);
            log.LogDataSet(LoggingLevel.INFO, set, 10);
            log.LogDataView(LoggingLevel.INFO, new DataView(table, "Name = 'beta'", null, DataViewRowState.CurrentRows), 10);
            // Splitting on the level prefix gives one entry per call, each starting with the kind
            // of object logged.
            string[] entries = sb.Builder.ToString().Split(new[] { "INFO|" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("DataTable|", entries[0]);
            Assert.Contains("alpha", entries[0]);
            Assert.DoesNotContain("beta", entries[0]);
            Assert.StartsWith("DataSet|", entries[1]);
            Assert.Contains("beta", entries[1]);
            Assert.StartsWith("DataView|", entries[2]);
            Assert.Contains("beta", entries[2]);
            Assert.DoesNotContain("alpha", entries[2]);
        }

        [Fact]
        public void LogXmlDocumentWritesTheDocument()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<order id=\"7\"><item>tea</item></order>");
            var sb = TestLog.Builder();
            TestLog.With(sb).LogXmlDocument(LoggingLevel.WARN, doc);
            Assert.StartsWith("WARN|XmlDocument|", sb.Builder.ToString());
            Assert.Contains("<item>tea</item>", sb.Builder.ToString());
        }

        [Fact]
        public void LogAttachmentTakesAFileOrAStream()
        {
            string file = Path.Combine(TestLog.NewFolder(), "report.txt");
            File.WriteAllText(file, "file body");
            var sb = new StringBuilderTarget { MessageFormat = "%Message%|%Additional%|%Attachment%%NewLine%" };
            var log = TestLog.With(sb);
            // For a path, the file's name goes to the additional part and its whole content,
            // Base64-encoded, to the attachment.
            log.LogAttachment(LoggingLevel.INFO, "by path", file);
            var stream = new MemoryStream(Encoding.UTF8.GetBytes("xxstream body"));
            // The stream's position is 2, so the attachment starts after xx; only the unpadded
            // Base64 of the remaining bytes is required as a prefix of the attachment field.
            stream.Position = 2;
            log.LogAttachment(LoggingLevel.INFO, "by stream", "s.txt", stream);
            string[] lines = sb.Lines();
            Assert.Equal("by path|report.txt|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("file body")), lines[0]);
            Assert.StartsWith("by stream|s.txt|", lines[1]);
            Assert.StartsWith(Convert.ToBase64String(Encoding.UTF8.GetBytes("stream body")).TrimEnd('='), lines[1].Split('|')[2]);
        }

        [Fact]
        public void LogStackTraceLogsTheStackAsDebug()
        {
            var sb = TestLog.Builder();
            // The stack is written at DEBUG and includes this test method's frame.
            TestLog.With(sb).LogStackTrace(0);
            Assert.StartsWith("DEBUG|", sb.Builder.ToString());
            Assert.Contains(nameof(LogStackTraceLogsTheStackAsDebug), sb.Builder.ToString());
        }

        [Fact]
        public void PushAndPopIndentTheEntriesAndGiveTheElapsedTime()
        {
            var sb = new StringBuilderTarget { MessageFormat = "%Indent%%Message%%NewLine%" };
            var log = TestLog.With(sb);
            // Each pushed method writes its own BEGIN line and adds four spaces of indent to later
            // entries; PopMethod removes one level and writes an END line with the elapsed
            // milliseconds, here at least the 50 slept.
            log.PushMethod("Outer", "Run");
            log.PushMethod("Inner", "Step");
            log.Info("work");
            Thread.Sleep(50);
            log.PopMethod("Inner", "Step");
            log.PopMethod("Outer", "Run");
            string[] lines = sb.Lines();
            Assert.Equal("==BEGIN Run (Outer)", lines[0]);
            Assert.Equal("    ==BEGIN Step (Inner)", lines[1]);
            Assert.Equal("        work", lines[2]);
            Assert.StartsWith("    ==END Step (Inner), Elapsed Milliseconds: ", lines[3]);
            // The elapsed time is the text after the first colon.
            Assert.True(double.Parse(lines[3].Split(':')[1]) >= 50);
            Assert.StartsWith("==END Run (Outer)", lines[4]);
        }

        [Fact]
        public void ThreadsPushingAndPoppingOnOneLogLeaveItsStackEmpty()
        {
            var sb = new StringBuilderTarget { MessageFormat = "%Indent%%Message%%NewLine%" };
            var log = TestLog.With(sb);
            // The BEGIN and END lines are DEBUG entries, so with DEBUG off only after is written;
            // its lack of indent shows all 8000 pushes from the four tasks were popped.
            log.Config.IsDebugEnabled = false;
            System.Threading.Tasks.Task.WaitAll(Enumerable.Range(0, 4).Select(t => System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 2000; i++)
                {
                    log.PushMethod("Worker", "Run" + t);
                    log.PopMethod("Worker", "Run" + t);
                }
            })).ToArray());
            log.Info("after");
            Assert.Equal(new[] { "after" }, sb.Lines());
        }

        [Fact]
        public void BufferedModeHoldsEntriesUntilTheBufferFillsOrFlush()
        {
            var sb = TestLog.Builder();
            sb.Mode = LoggingMode.Buffered;
            // Entries are held until there are three; the third write sends all three, and the
            // fourth stays held until Flush.
            sb.BufferSize = 3;
            var log = TestLog.With(sb);
            log.Info("1"); log.Info("2");
            Assert.Empty(sb.Lines());
            log.Info("3");
            Assert.Equal(3, sb.Lines().Length);
            log.Info("4");
            sb.Flush();
            Assert.Equal(4, sb.Lines().Length);
        }

        [Fact]
        public void AsynchronousModeWritesEverythingBeforeFlushReturns()
        {
            var sb = TestLog.Builder();
            sb.Mode = LoggingMode.Asynchronous;
            var log = TestLog.With(sb);
            for (int i = 0; i < 2000; i++) log.Info("entry " + i);
            // Flush returns true once the queue has drained within the 10 second timeout, and the
            // last line shows the order was kept.
            Assert.True(log.Flush(10000));
            Assert.Equal(0, log.QueueLength);
            Assert.Equal(2000, sb.Lines().Length);
            Assert.Equal("INFO|entry 1999|", sb.Lines().Last());
        }

        /// <summary>
        /// Keeps the messages instead of writing a file; its CloseConnection, which the
        /// asynchronous worker calls once the queue is empty, signals and then takes a while.
        /// </summary>
        private sealed class SlowClosingTarget : BaseFileTarget
        {
            public readonly List<string> Messages = new List<string>();
            public readonly ManualResetEventSlim Closing = new ManualResetEventSlim();

            public override bool LogMessage(LogEntry entry)
            {
                lock (Messages) Messages.Add(entry.Message);
                return true;
            }

            public override void CloseConnection()
            {
                Closing.Set();
                // Keeps the worker in its closing step long enough for the test to queue second
                // while it is there.
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void AnEntryQueuedWhileTheWorkerEndsIsStillWritten()
        {
            var target = new SlowClosingTarget { Mode = LoggingMode.Asynchronous };
            var log = TestLog.With(target);
            log.Info("first");
            // Waits until the worker has emptied the queue and begun closing before queuing the
            // second entry.
            Assert.True(target.Closing.Wait(5000));
            log.Info("second");
            Assert.True(log.Flush(3000));
            Assert.Equal(new[] { "first", "second" }, target.Messages);
        }

        [Fact]
        public void ClearLogCountsAndLookupsActOnEveryTarget()
        {
            var first = TestLog.Builder("first");
            var second = TestLog.Builder("second");
            var log = TestLog.With(first, second);
            log.Info("a");
            log.Info("b");
            // Two entries on two targets count as four.
            Assert.Equal(4, log.TotalLogCount);
            Assert.Same(second, log.GetTargetByName("second"));
            Assert.Null(log.GetTargetByName("none"));
            log.ClearLog();
            Assert.Equal(0, log.TotalLogCount);
            Assert.Empty(first.Lines());
            Assert.Empty(second.Lines());
        }

        [Fact]
        public void CloseAllConnectionsAndDisposeCloseTheFiles()
        {
            string folder = TestLog.NewFolder();
            var file = new FileTarget(Path.Combine(folder, "app.txt"));
            var log = TestLog.With(file);
            log.Info("a");
            // After closing, the file is deleted; writing b creates it again, so only b is in it.
            // Dispose is then called twice and must not throw.
            log.CloseAllConnections();
            File.Delete(Path.Combine(folder, "app.txt"));
            log.Info("b");
            log.Dispose();
            log.Dispose();
            string text = File.ReadAllText(Path.Combine(folder, "app.txt"));
            Assert.DoesNotContain("] a,", text);
            Assert.Contains("] b,", text);
            File.Delete(Path.Combine(folder, "app.txt"));
        }

        [Fact]
        public void ValidateUserNameAndKeyAcceptsTheLog()
        {
            var sb = TestLog.Builder();
            var log = TestLog.With(sb);
            // Both options return true and neither writes an entry.
            Assert.True(log.ValidateUserNameAndKey(InvalidNotifyOptions.ThrowError));
            Assert.True(log.ValidateUserNameAndKey(InvalidNotifyOptions.LogToAllLocations));
            Assert.Empty(sb.Lines());
        }

        [Fact]
        public void FailSafeLoggingKeepsGoingAndReportsTheFailureToTheOtherTargets()
        {
            // This TcpIpTarget has no CurrentIpAddress, so writing to it fails.
            var broken = new TcpIpTarget { Name = "broken" };
            var sb = new StringBuilderTarget { MessageFormat = "%LogLevel%|%Message%%NewLine%" };
            var log = TestLog.With(broken, sb);
            log.Info("kept");
            // With fail-safe logging on, the error is kept in LoggingException and written as an
            // ERROR entry to the working target ahead of the entry that failed.
            Assert.IsType<Exception>(log.LoggingException);
            string text = sb.Builder.ToString();
            Assert.StartsWith("ERROR|\r\n    Message: CurrentIpAddress cannot be null or empty", text);
            Assert.EndsWith("INFO|kept" + Environment.NewLine, text);

            // With fail-safe logging off, the exception reaches the caller and the working target
            // does not receive the entry.
            log.Config.IsFailSafeLoggingEnabled = false;
            Assert.Throws<Exception>(() => log.Info("lost"));
            Assert.DoesNotContain("lost", sb.Builder.ToString());
        }

        [Fact]
        public void AnEntryCarriesTheCallerAndTheEnvironment()
        {
            var table = new DataTableTarget();
            TestLog.With(table).Info("who");
            DataRow row = table.DataTable.Rows[0];
            // The caller fields name this test's assembly, namespace, class and method, and the
            // machine, user and app domain fields match the running process.
            Assert.Equal("WelroFen.Tests", row["AssemblyName"]);
            Assert.Equal("WelroFen.Tests", row["Namespace"]);
            Assert.Equal("CoreTests", row["ClassName"]);
            Assert.Equal(nameof(AnEntryCarriesTheCallerAndTheEnvironment), row["MethodName"]);
            Assert.Equal(Environment.MachineName, row["MachineName"]);
            Assert.Equal(Environment.UserName, row["UserName"]);
            Assert.Equal(AppDomain.CurrentDomain.FriendlyName, row["CurrentAppDomain"]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, row["ThreadName"]);
        }

        [Fact]
        public void SkipFramesMovesTheCallerOutwardsAndTheSwitchesTurnDetailsOff()
        {
            var table = new DataTableTarget();
            var log = TestLog.With(table);
            // With SkipFrames 2 the recorded method is this test, not LogFromHelper, which made
            // the Info call.
            log.Config.SkipFrames = 2;
            LogFromHelper(log);
            // With both switches off, the caller and environment columns are left empty.
            log.Config.GetCallingMethodDetails = false;
            log.Config.GetEnvironmentInfo = false;
            log.Info("bare");
            Assert.Equal(nameof(SkipFramesMovesTheCallerOutwardsAndTheSwitchesTurnDetailsOff), table.DataTable.Rows[0]["MethodName"]);
            Assert.Equal("", table.DataTable.Rows[1]["MethodName"]);
            Assert.Equal("", table.DataTable.Rows[1]["MachineName"]);
        }

        /// <summary>
        /// NoInlining keeps LogFromHelper as a real stack frame, so the frame count that SkipFrames
        /// relies on holds.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void LogFromHelper(ConcreteLog log)
        {
            log.Info("from helper");
        }
    }
}
