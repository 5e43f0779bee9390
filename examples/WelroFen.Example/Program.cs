using System;
using WelroFen;

namespace WelroFen.Example
{
    /// <summary>
    /// Logs one entry of each level, an exception and an object. A desktop process with no
    /// Log.Config and no LoggingTargets section gets a FileTarget (Log.txt in the current folder)
    /// and a ConsoleTarget.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            using (var log = new ConcreteLog())
            {
                log.Debug("Debug entry");
                log.Info("Info entry", "with additional info");
                log.Warn("Warn entry");
                log.Error("Error entry");
                log.Fatal("Fatal entry");

                try
                {
                    throw new InvalidOperationException("Example exception");
                }
                catch (Exception ex)
                {
                    log.LogException(ex);
                }

                log.LogObject(LoggingLevel.INFO, new Uri("http://localhost/welrofen?entry=1"));
            }
        }
    }
}
