/*
 * Checks that a log's settings and targets survive each way of storing them: a standalone XML
 * file, the ConfigurationXml string, and the Default and LoggingTargets sections of an app.config
 * or web.config. It also checks the order in which a new ConcreteLog looks for a configuration at
 * start. Most tests build the reference setup with ConfiguredLog, store it from one log, load it
 * into a fresh one and compare with AssertConfigured. AppConfigLogic keeps static state between
 * calls, so Dispose clears it after every test and deletes the per-test folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using WelroFen.Targets;
using Xunit;

namespace WelroFen.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test writes its app.config and log
        /// files into a folder of its own, which Dispose removes.
        /// </summary>
        private readonly string _folder = TestLog.NewFolder();

        public void Dispose()
        {
            // Clearing both static values keeps a configuration opened by one test from being
            // reused by the next; the startup test relies on the same reset to make ConcreteLog
            // read the app config again.
            AppConfigLogic.ExternalConfigurationFilePath = null;
            AppConfigLogic.CurrentConfiguration = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every value differs from what a fresh log has, for example MaxDuplicates 4 against the
        /// 10 checked before loading, so a load that does nothing cannot pass AssertConfigured.
        /// </summary>
        private static ConcreteLog ConfiguredLog()
        {
            var log = TestLog.With(
                new FileTarget(Path.Combine("%LocalApplicationData%", "welrofen.txt")) { MaxLogEntries = 5, FileRollingStyle = RollingStyle.ArchiveSize, MinimumLevel = LoggingLevel.WARN },
                new UdpTarget { CurrentIpAddress = "127.0.0.1", Port = 5140, MessageFormat = "%Message%" },
                new SqlServerTarget { ConnectionString = "Server=localhost", TableName = "tblApp", MaxEntries = 50 },
                new ChainSawTarget { Address = "localhost:4445", NetworkType = NetworkType.TCP });
            log.Config.MaxDuplicates = 4;
            log.Config.DefaultDateFormat = "yyyy";
            log.Config.IsDebugEnabled = false;
            return log;
        }

        /// <summary>
        /// No Name is set in ConfiguredLog, so these lookups expect each target to be found under
        /// its class name; the first assertion also fixes the order of the four targets.
        /// </summary>
        private static void AssertConfigured(ConcreteLog log)
        {
            Assert.Equal(new[] { typeof(FileTarget), typeof(UdpTarget), typeof(SqlServerTarget), typeof(ChainSawTarget) }, log.Config.Targets.Select(t => t.GetType()));
            var file = (FileTarget)log.GetTargetByName("FileTarget");
            Assert.Equal(Path.Combine("%LocalApplicationData%", "welrofen.txt"), file.LogFilePath);
            Assert.Equal(5, file.MaxLogEntries);
            Assert.Equal(RollingStyle.ArchiveSize, file.FileRollingStyle);
            Assert.Equal(LoggingLevel.WARN, file.MinimumLevel);
            var udp = (UdpTarget)log.GetTargetByName("UdpTarget");
            Assert.Equal("127.0.0.1", udp.CurrentIpAddress);
            Assert.Equal(5140, udp.Port);
            Assert.Equal("%Message%", udp.MessageFormat);
            var sql = (SqlServerTarget)log.GetTargetByName("SqlServerTarget");
            Assert.Equal("Server=localhost", sql.ConnectionString);
            Assert.Equal("tblApp", sql.TableName);
            Assert.Equal(50, sql.MaxEntries);
            var chainsaw = (ChainSawTarget)log.GetTargetByName("ChainSawTarget");
            Assert.Equal("localhost:4445", chainsaw.Address);
            Assert.Equal(NetworkType.TCP, chainsaw.NetworkType);
            Assert.Equal(4, log.Config.MaxDuplicates);
            Assert.Equal("yyyy", log.Config.DefaultDateFormat);
            Assert.False(log.Config.IsDebugEnabled);
        }

        [Fact]
        public void XmlFileSavedWithAPathTagLoadsBackTheSameConfiguration()
        {
            // The %LocalApplicationData% token is passed unexpanded to both save and load; the
            // GUID keeps runs from sharing a file, and the final delete expands the token by hand
            // to find it.
            string path = Path.Combine("%LocalApplicationData%", "welrofen-" + Guid.NewGuid().ToString("N") + ".config");
            ConfiguredLog().SaveConfigurationToXmlFile(path);
            var log = TestLog.With();
            // Shows the log starts from the defaults, so the assertions after loading prove the
            // file was read.
            Assert.Equal(10, log.Config.MaxDuplicates);
            log.LoadConfigurationFromXml(path);
            AssertConfigured(log);
            File.Delete(path.Replace("%LocalApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        }

        [Fact]
        public void ConfigurationXmlReadsAndReplacesTheConfiguration()
        {
            string xml = ConfiguredLog().ConfigurationXml;
            // Starting from a NullTarget means the check for exactly four targets also shows the
            // setter replaces the list instead of adding to it.
            var log = TestLog.With(new NullTarget());
            log.ConfigurationXml = xml;
            AssertConfigured(log);
        }

        [Fact]
        public void AtStartALogTakesLogConfigThenTheAppConfigThenTheHostDefaults()
        {
            // The test host's own app config is overwritten below, so its contents are kept here
            // and put back, or the file removed, in finally.
            string appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            string original = File.Exists(appConfig) ? File.ReadAllText(appConfig) : null;
            string logConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.Config");
            string current = Environment.CurrentDirectory;
            try
            {
                // With neither Log.Config nor saved sections, a new log gets a file target and a
                // console target.
                Assert.Equal(new[] { typeof(FileTarget), typeof(ConsoleTarget) }, new ConcreteLog().Config.Targets.Select(t => t.GetType()));

                TestLog.With(new NullTarget()).SaveConfigurationToAppConfigOrWebConfig();
                // Dropping the cached configuration makes the next ConcreteLog read the file just
                // written, which holds only the NullTarget.
                AppConfigLogic.CurrentConfiguration = null;
                Assert.IsType<NullTarget>(new ConcreteLog().Config.Targets.Single());

                // The parameterless save runs with the base directory as current directory, where
                // finally deletes Log.Config; the app config still holds the NullTarget, so
                // getting fromLogConfig shows Log.Config is taken first.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                TestLog.With(new StringBuilderTarget { Name = "fromLogConfig" }).SaveConfigurationToXmlFile();
                Assert.Equal("fromLogConfig", new ConcreteLog().Config.Targets.Single().Name);
            }
            finally
            {
                // Runs even when an assertion fails, so later tests again see the host defaults.
                Environment.CurrentDirectory = current;
                File.Delete(logConfig);
                if (original == null) File.Delete(appConfig); else File.WriteAllText(appConfig, original);
            }
        }

        /// <summary>
        /// Holds the same values as ConfiguredLog; other tests cut it just before the Default
        /// element to reuse only the XML declaration and configSections.
        /// </summary>
        private const string AppConfigXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""Default"" type=""WelroFen.DefaultConfigurationSection, WelroFen"" />
    <section name=""LoggingTargets"" type=""WelroFen.LoggingTargetConfigurationSection, WelroFen"" />
  </configSections>
  <Default>
    <Default name=""Default"" maxDuplicates=""4"" defaultDateFormat=""yyyy"" isDebugEnabled=""false"" isInfoEnabled=""true""
             isWarnEnabled=""true"" isErrorEnabled=""true"" isFatalEnabled=""true"" isFailSafeLoggingEnabled=""true""
             callingMethodDetails=""true"" environmentInfo=""true"" defaultBufferSize=""100"" skipFrames=""1""
             defaultMaxLogEntries=""10000"" defaultFileRollingMaxArchiveFiles=""7"" stackInactivityTimeout=""180""
             defaultMessageFormat=""%Message%%NewLine%"" />
  </Default>
  <LoggingTargets>
    <Target name=""FileTarget"" logFilePath=""%LocalApplicationData%/welrofen.txt"" maxLogEntries=""5"" fileRollingStyle=""ArchiveSize"" minimumLevel=""WARN"" />
    <Target name=""UdpTarget"" currentIpAddress=""127.0.0.1"" port=""5140"" messageFormat=""%Message%"" />
    <Target name=""SqlServerTarget"" connectionString=""Server=localhost"" tableName=""tblApp"" maxEntries=""50"" />
    <Target name=""ChainSawTarget"" address=""localhost:4445"" NetworkType=""TCP"" />
  </LoggingTargets>
</configuration>";

        [Fact]
        public void LoadConfigurationFromAppConfigAppliesTheDefaultsAndMakesEachTarget()
        {
            string path = Path.Combine(_folder, "app.config");
            File.WriteAllText(path, AppConfigXml);
            var log = new ConcreteLog();
            log.LoadConfigurationFromAppConfig(path);
            AssertConfigured(log);
            // DefaultMessageFormat is not part of AssertConfigured, so the Default element's
            // attribute is checked here.
            Assert.Equal("%Message%%NewLine%", log.Config.DefaultMessageFormat);
        }

        [Fact]
        public void SavedAppConfigLoadsBackTheSameTargets()
        {
            string path = Path.Combine(_folder, "web.config");
            // The file starts with no configSections, so the save has to write the section
            // declarations as well as the sections for the load to find anything.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration></configuration>");
            ConfiguredLog().SaveConfigurationToAppConfigOrWebConfig(path);
            var log = TestLog.With();
            log.LoadConfigurationFromAppConfig(path);
            AssertConfigured(log);
        }

        [Fact]
        public void AttributesLeftOutOfATargetElementKeepTheTargetsOwnValues()
        {
            string path = Path.Combine(_folder, "app.config");
            string logFile = Path.Combine(_folder, "bare.txt");
            // Only the declarations and one FileTarget with just a path are kept: no Default
            // element and no other target attributes.
            File.WriteAllText(path, AppConfigXml.Substring(0, AppConfigXml.IndexOf("  <Default>"))
                + "  <LoggingTargets>\n    <Target name=\"FileTarget\" logFilePath=\"" + logFile + "\" />\n  </LoggingTargets>\n</configuration>");
            var log = new ConcreteLog();
            log.LoadConfigurationFromAppConfig(path);
            // The expected text comes from the file target's own message format, which the bare
            // element did not replace.
            log.Info("hello");
            ((FileTarget)log.Config.Targets.Single()).CloseConnection();
            Assert.Contains("] hello, Last Milliseconds: ", File.ReadAllText(logFile));
            var section = (LoggingTargetConfigurationSection)AppConfigLogic.CurrentConfiguration.Sections["LoggingTargets"];
            // An attribute left out stays null in the configuration element instead of taking a
            // default value.
            Assert.Null(section.Targets.Cast<TargetConfigurationElement>().Single().MaxEntries);
            // No assertion follows; the test only requires that writing back a section with unset
            // attributes does not throw.
            log.SaveConfigurationToAppConfigOrWebConfig(path);
        }

        [Fact]
        public void AnEncodingIsSavedAndLoadedByItsName()
        {
            string path = Path.Combine(_folder, "app.config");
            // utf-16 is the web name of Encoding.Unicode; Encoding.UTF32 has the web name utf-32,
            // which the save is expected to write.
            File.WriteAllText(path, AppConfigXml.Substring(0, AppConfigXml.IndexOf("  <Default>"))
                + "  <LoggingTargets>\n    <Target name=\"WebserviceTarget\" currentEncoding=\"utf-16\" />\n  </LoggingTargets>\n</configuration>");
            var log = new ConcreteLog();
            log.LoadConfigurationFromAppConfig(path);
            Assert.Equal(Encoding.Unicode, ((WebserviceTarget)log.Config.Targets.Single()).CurrentEncoding);

            ((WebserviceTarget)log.Config.Targets.Single()).CurrentEncoding = Encoding.UTF32;
            log.SaveConfigurationToAppConfigOrWebConfig(path);
            Assert.Contains("currentEncoding=\"utf-32\"", File.ReadAllText(path));
        }
    }
}
