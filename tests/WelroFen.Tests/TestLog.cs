using System;
using System.IO;
using System.Linq;
using WelroFen.Targets;
using Xunit;

// Defaults are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroFen.Tests
{
    /// <summary>
    /// Builds a log as a user does, then swaps its default targets for the ones a test watches.
    /// </summary>
    internal static class TestLog
    {
        public const string SimpleFormat = "%LogLevel%|%Message%|%Additional%%NewLine%";

        public static ConcreteLog With(params BaseTarget[] targets)
        {
            var log = new ConcreteLog();
            log.Config.Targets.Clear();
            log.Config.Targets.AddRange(targets);
            return log;
        }

        public static StringBuilderTarget Builder(string name = "sb")
        {
            return new StringBuilderTarget { Name = name, MessageFormat = SimpleFormat };
        }

        public static string[] Lines(this StringBuilderTarget target)
        {
            return target.Builder.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "welrofen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
