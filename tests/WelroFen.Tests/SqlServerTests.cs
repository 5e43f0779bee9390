using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using SqlServerStandIn;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    /// <summary>
    /// SqlServerTarget and AzureTarget against the SQL Server stand-in of stubs/SqlServer, started
    /// here on 127.0.0.1 and a free port.
    /// </summary>
    public class SqlServerTests : IDisposable
    {
        /// <summary>
        /// A fresh, empty server per test is what lets the tests use Single() and exact row counts.
        /// </summary>
        private readonly SqlServer _server = new SqlServer();

        private string ConnectionString
        {
            get { return ConnectionStringTo(_server); }
        }

        private static string ConnectionStringTo(SqlServer server)
        {
            // With Pooling=false, each open makes a new connection to the given port rather than
            // reusing a pooled one from an earlier server.
            return "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=welrofen;User ID=sa;Password=stand-in;Encrypt=false;Pooling=false";
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private static void LogTen(ConcreteLog log)
        {
            // Ten entries, message 1 to 10, each with matching additional text; with MaxEntries =
            // 3, only 8, 9 and 10 should remain.
            for (int i = 1; i <= 10; i++) log.Info("message " + i, "additional " + i);
        }

        private static void AssertNewestThree(List<Dictionary<string, object>> rows)
        {
            // Rows are expected oldest first, so rows[2] is the newest entry, "message 10".
            Assert.Equal(new object[] { "message 8", "message 9", "message 10" }, rows.Select(r => r["Message"]));
            Dictionary<string, object> row = rows[2];
            Assert.Equal("additional 10", row["Additional"]);
            Assert.Equal("INFO", row["LogLevel"]);
            Assert.Equal(Environment.MachineName, row["MachineName"]);
            Assert.Equal(Environment.UserName, row["UserName"]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, row["ProcessName"]);
            // CallingMethod records the direct caller of log.Info, which is LogTen and not the
            // test method, in "Class.Method" form.
            Assert.Equal("SqlServerTests." + nameof(LogTen), row["CallingMethod"]);
            // The line number is stored as text and is expected to be "0".
            Assert.Equal("0", row["LineNumber"]);
        }

        [Fact]
        public void SqlServerTargetCreatesItsTableAndProcedureAndKeepsMaxEntries()
        {
            var log = TestLog.With(new SqlServerTarget { ConnectionString = ConnectionString, MaxEntries = 3 });
            LogTen(log);
            Assert.True(_server.Database.HasProcedure("spinsert_tblLog"));
            List<Dictionary<string, object>> rows = _server.Database.Rows("tblLog");
            AssertNewestThree(rows);
            // LogDate is local time and must fall within the last minute.
            Assert.InRange((DateTime)rows[2]["LogDate"], DateTime.Now.AddMinutes(-1), DateTime.Now);

            // ClearLog must empty the table, not just trim it.
            log.ClearLog();
            Assert.Empty(_server.Database.Rows("tblLog"));
        }

        [Fact]
        public void SqlServerTargetWritesDateTimeOffsets()
        {
            // The procedure name comes from the table name: "AppLog" gives spInsert_AppLog, while
            // the default table gives spinsert_tblLog. UseDateTimeOffset makes LogDate a
            // DateTimeOffset, hence the cast below.
            var log = TestLog.With(new SqlServerTarget { ConnectionString = ConnectionString, TableName = "AppLog", UseDateTimeOffset = true });
            log.Warn("with offset");
            var logged = (DateTimeOffset)_server.Database.Rows("AppLog").Single()["LogDate"];
            Assert.InRange(logged, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
            Assert.True(_server.Database.HasProcedure("spInsert_AppLog"));
        }

        [Fact]
        public void AzureTargetCreatesASchemaQualifiedTableAndKeepsMaxEntries()
        {
            var log = TestLog.With(new AzureTarget { ConnectionString = ConnectionString, TableName = "log.AppLog", MaxEntries = 3 });
            LogTen(log);
            AssertNewestThree(_server.Database.Rows("log.AppLog"));
            log.ClearLog();
            Assert.Empty(_server.Database.Rows("log.AppLog"));
        }

        [Fact]
        public void AnEntryWithoutAdditionalDataIsInsertedWithANull()
        {
            // The SqlServerTarget has no TableName, so it writes to the default tblLog.
            var log = TestLog.With(new AzureTarget { ConnectionString = ConnectionString, TableName = "AzureLog" }, new SqlServerTarget { ConnectionString = ConnectionString });
            // With fail-safe logging off, a target's exception reaches the test instead of being
            // swallowed.
            log.Config.IsFailSafeLoggingEnabled = false;
            log.Info("no additional", null);
            Assert.Equal(DBNull.Value, _server.Database.Rows("AzureLog").Single()["Additional"]);
            Assert.Equal(DBNull.Value, _server.Database.Rows("tblLog").Single()["Additional"]);
        }

        [Fact]
        public void ANewConnectionStringIsTheOneTheNextEntryOpens()
        {
            using (var second = new SqlServer())
            {
                var target = new SqlServerTarget { ConnectionString = ConnectionString };
                var log = TestLog.With(target);
                log.Info("first");
                // The target must read the new string on the next entry rather than keep its first
                // connection.
                target.ConnectionString = ConnectionStringTo(second);
                log.Info("second");
                Assert.Equal("first", _server.Database.Rows("tblLog").Single()["Message"]);
                Assert.Equal("second", second.Database.Rows("tblLog").Single()["Message"]);
            }
        }

        [Fact]
        public void SqlServerTargetCreatesAndCallsTheProcedureItIsGiven()
        {
            // A custom procedure name changes only the procedure; rows still land in the default
            // tblLog.
            var log = TestLog.With(new SqlServerTarget { ConnectionString = ConnectionString, StoredProcedureName = "usp_WriteLog" });
            log.Info("custom");
            Assert.True(_server.Database.HasProcedure("usp_WriteLog"));
            Assert.Equal("custom", _server.Database.Rows("tblLog").Single()["Message"]);
        }

        [Fact]
        public void SchemaQualifiedTablesAreFoundOnTheNextRun()
        {
            Func<BaseTarget>[] starts =
            {
                () => new AzureTarget { ConnectionString = ConnectionString, TableName = "log.AppLog" },
                () => new SqlServerTarget { ConnectionString = ConnectionString, TableName = "log.SqlLog", StoredProcedureName = "log.spInsert_SqlLog" }
            };
            foreach (Func<BaseTarget> start in starts)
            {
                // The first run creates the schema-qualified table. The second run uses a fresh
                // target, which must find that table rather than create it again; any error would
                // throw with fail-safe off.
                TestLog.With(start()).Info("first run");
                var log = TestLog.With(start());
                log.Config.IsFailSafeLoggingEnabled = false;
                log.Info("second run");
            }
            // Each table gets one row per run, two runs in all.
            Assert.Equal(2, _server.Database.Rows("log.AppLog").Count);
            Assert.Equal(2, _server.Database.Rows("log.SqlLog").Count);

            // A bracketed name must resolve to the same table as the plain log.Bracketed.
            var bracketed = TestLog.With(new AzureTarget { ConnectionString = ConnectionString, TableName = "[log].[Bracketed]" });
            bracketed.Config.IsFailSafeLoggingEnabled = false;
            bracketed.Info("in brackets");
            Assert.Equal("in brackets", _server.Database.Rows("log.Bracketed").Single()["Message"]);
        }

        [Fact]
        public void TheTargetGetsTheErrorsThatSqlServerAnswers()
        {
            // With AutoCreateTable = false, no table exists, so the first insert gets the server's
            // "Invalid object name" error.
            var target = new SqlServerTarget { ConnectionString = ConnectionString, AutoCreateTable = false };
            var log = TestLog.With(target);
            log.Config.IsFailSafeLoggingEnabled = false;
            Assert.Contains("Invalid object name", Assert.Throws<SqlException>(() => log.Info("no table")).Message);
            target.CreateTable("tblLog");
            // Calling CreateTable a second time must surface the server's duplicate-object error
            // as a SqlException.
            Assert.Contains("There is already an object named 'tblLog'", Assert.Throws<SqlException>(() => target.CreateTable("tblLog")).Message);
        }
    }
}
