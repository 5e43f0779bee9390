namespace WelroFen
{
    /// <summary>
    /// The configuration of the log configured last, used where no log instance is at hand:
    /// saving the configuration and reporting internal failures.
    /// </summary>
    public static class Log
    {
        public static Configuration Config { get; set; }
    }
}
