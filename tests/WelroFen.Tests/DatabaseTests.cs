/*
 * Runs the database targets against real tables: a MariaDB reached through the ODBC string in the
 * environment, and SQLite files made in a per-test folder. Each test builds a log on one target
 * and writes entries. It then reads the table back over its own ODBC connection with Rows and
 * compares columns, so the checks never go through the target under test. Execute and Rows each
 * open and close a connection per call. Dispose releases the ODBC pool before the folder is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Per-instance folder that holds the SQLite files; xUnit makes a new instance for each
        /// test, so tests never share a database file.
        /// </summary>
        private readonly string _folder = TestLog.NewFolder();

        public void Dispose()
        {
            // Pooled connections are released first so that none still has a database file in the
            // folder open when the folder is deleted.
            OdbcConnection.ReleaseObjectPool();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The private MariaDB that test.sh starts; its ODBC connection string comes from the
        /// environment, never from the code.
        /// </summary>
        private static string MariaDb()
        {
            string connectionString = Environment.GetEnvironmentVariable("WELROFEN_MYSQL_ODBC");
            // Fails the test outright, rather than skipping it, when the variable is absent.
            Assert.False(string.IsNullOrEmpty(connectionString), "WELROFEN_MYSQL_ODBC is not set: run the tests with bash test.sh");
            return connectionString;
        }

        /// <summary>
        /// Creates tblLog by hand with the columns the targets fill, for tests that turn off table
        /// creation or use the plain ODBC target; LogID's AUTOINCREMENT gives the insertion order
        /// that the queries sort by.
        /// </summary>
        private string SqLiteWithTable()
        {
            string connectionString = "Driver={SQLite3};Database=" + Path.Combine(_folder, "log.db") + ";";
            Execute(connectionString, "CREATE TABLE tblLog (LogID INTEGER PRIMARY KEY AUTOINCREMENT, LogDate TEXT, Message TEXT, Additional TEXT, " +
                "ElapsedMilliseconds REAL, LogLevel TEXT, MachineName TEXT, UserName TEXT, ProcessName TEXT, CallingMethod TEXT, LineNumber TEXT)");
            return connectionString;
        }

        /// <summary>
        /// Runs one statement that returns no rows on a fresh connection, which the using block
        /// closes again.
        /// </summary>
        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                new OdbcCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the query result into a DataTable and turns each row into a map from column name
        /// to text. Convert.ToString turns a database NULL (DBNull) into an empty string, which is
        /// why a column left unset compares equal to "" later.
        /// </summary>
        private static List<Dictionary<string, string>> Rows(string connectionString, string sql)
        {
            using (var connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                var table = new DataTable();
                new OdbcDataAdapter(sql, connection).Fill(table);
                return table.Rows.Cast<DataRow>()
                    .Select(row => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => Convert.ToString(row[c])))
                    .ToList();
            }
        }

        /// <summary>
        /// Writes ten INFO entries, message 1 to message 10, each with a matching additional text;
        /// with MaxEntries = 3 only messages 8, 9 and 10 are left. The entries are logged from
        /// here, so the CallingMethod column must read DatabaseTests.LogTen.
        /// </summary>
        private static void LogTen(ConcreteLog log)
        {
            for (int i = 1; i <= 10; i++) log.Info("message " + i, "additional " + i);
        }

        /// <summary>
        /// Checks every column that the target fills from the entry and its environment, leaving
        /// out LogID, LogDate, ElapsedMilliseconds and LineNumber.
        /// </summary>
        private static void AssertEntryColumns(Dictionary<string, string> row, string message, string additional)
        {
            Assert.Equal(message, row["Message"]);
            Assert.Equal(additional, row["Additional"]);
            Assert.Equal("INFO", row["LogLevel"]);
            Assert.Equal(Environment.MachineName, row["MachineName"]);
            Assert.Equal(Environment.UserName, row["UserName"]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, row["ProcessName"]);
            Assert.Equal("DatabaseTests." + nameof(LogTen), row["CallingMethod"]);
        }

        [Fact]
        public void MySqlTargetCreatesItsTableAndProcedureAndKeepsMaxEntries()
        {
            string connectionString = MariaDb();
            // Drops what earlier runs left: each table and its insert procedure, named SPINSERT
            // plus the upper-cased table name, so tblLog gives SPINSERTTBLLOG.
            foreach (string name in new[] { "tblLog", "tblOther", "TempTable" })
            {
                Execute(connectionString, "DROP TABLE IF EXISTS " + name);
                Execute(connectionString, "DROP PROCEDURE IF EXISTS SPINSERT" + name.ToUpper());
            }
            // The work table that a prune cut short leaves behind.
            Execute(connectionString, "CREATE TABLE TempTable (ID INT)");
            // MaxEntries = 3 makes the target prune after its inserts, so of ten entries only the
            // last three stay in tblLog.
            var target = new MySqlTarget { ConnectionString = connectionString, MaxEntries = 3 };
            var log = TestLog.With(target);
            LogTen(log);
            var rows = Rows(connectionString, "select * from tblLog order by LogID");
            Assert.Equal(new[] { "message 8", "message 9", "message 10" }, rows.Select(r => r["Message"]));
            AssertEntryColumns(rows[2], "message 10", "additional 10");
            // The insert procedure is created by the target itself, along with the table.
            Assert.Single(Rows(connectionString, "select routine_name from INFORMATION_SCHEMA.ROUTINES where routine_name = 'SPINSERTTBLLOG'"));

            log.ClearLog();
            Assert.Empty(Rows(connectionString, "select * from tblLog"));
            // Ids past 8388607, MEDIUMINT's largest, are still given out.
            Execute(connectionString, "ALTER TABLE tblLog AUTO_INCREMENT = 8388607");
            log.Info("late 1");
            log.Info("late 2");
            Assert.Equal(2, Rows(connectionString, "select * from tblLog").Count);

            // Changing TableName on a live target must make the next write create tblOther and its
            // own procedure.
            target.TableName = "tblOther";
            log.Warn("elsewhere", "x");
            Assert.Equal("elsewhere", Rows(connectionString, "select * from tblOther").Single()["Message"]);
            Assert.Single(Rows(connectionString, "select routine_name from INFORMATION_SCHEMA.ROUTINES where routine_name = 'SPINSERTTBLOTHER'"));
            log.CloseAllConnections();
        }

        [Fact]
        public void SqLiteTargetInsertsAndTrimsATableMadeBeforehand()
        {
            string connectionString = SqLiteWithTable();
            var log = TestLog.With(new SqLiteTarget { ConnectionString = connectionString, AutoCreateTable = false, MaxEntries = 3 });
            LogTen(log);
            var rows = Rows(connectionString, "select * from tblLog order by LogID");
            Assert.Equal(new[] { "message 8", "message 9", "message 10" }, rows.Select(r => r["Message"]));
            AssertEntryColumns(rows[2], "message 10", "additional 10");
            log.ClearLog();
            Assert.Empty(Rows(connectionString, "select * from tblLog"));
        }

        [Fact]
        public void OdbcTargetInsertsAndTrimsBySqLite()
        {
            string connectionString = SqLiteWithTable();
            var log = TestLog.With(new OdbcTarget { ConnectionString = connectionString, MaxEntries = 3 });
            LogTen(log);
            var rows = Rows(connectionString, "select * from tblLog order by LogID");
            Assert.Equal(new[] { "message 8", "message 9", "message 10" }, rows.Select(r => r["Message"]));
            AssertEntryColumns(rows[2], "message 10", "additional 10");
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), rows[2]["LogDate"]);
            log.ClearLog();
            Assert.Empty(Rows(connectionString, "select * from tblLog"));
        }

        [Fact]
        public void InternalFailuresAndEntriesWithoutDetailsLandInTheTable()
        {
            string connectionString = SqLiteWithTable();
            // This target writes to a table that does not exist, so each log call fails on it.
            var failing = new OdbcTarget { ConnectionString = connectionString, TableName = "tblMissing" };
            var log = TestLog.With(failing, new SqLiteTarget { ConnectionString = connectionString, AutoCreateTable = false });
            log.Warn("warned");
            log.Config.GetCallingMethodDetails = false;
            log.Config.GetEnvironmentInfo = false;
            log.Info("bare");
            var rows = Rows(connectionString, "select * from tblLog order by LogID");
            // Each of the two calls leaves an ERROR row for the failing target ahead of its own
            // row, which gives ERROR, WARN, ERROR, INFO.
            Assert.Equal(new[] { "ERROR", "WARN", "ERROR", "INFO" }, rows.Select(r => r["LogLevel"]));
            // With calling-method and environment details off, those columns stay NULL, which Rows
            // reads as "".
            Assert.Equal(new[] { "bare", "", "" }, new[] { "Message", "MachineName", "CallingMethod" }.Select(column => rows[3][column]));
        }

        [Fact]
        public void ADatabaseTargetNeedsAConnectionAndATableName()
        {
            var log = TestLog.With(new OdbcTarget());
            // With fail-safe logging off, the configuration error is thrown out of Info;
            // Assert.Throws demands exactly Exception, not a subclass.
            log.Config.IsFailSafeLoggingEnabled = false;
            Assert.Equal("Either Connection or the Connection string must be set", Assert.Throws<Exception>(() => log.Info("m")).Message);

            log = TestLog.With(new OdbcTarget { ConnectionString = "Driver={SQLite3};Database=" + Path.Combine(_folder, "x.db"), TableName = "" });
            log.Config.IsFailSafeLoggingEnabled = false;
            Assert.Equal("Table name is missing", Assert.Throws<Exception>(() => log.Info("m")).Message);
        }
    }
}
