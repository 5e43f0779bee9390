namespace WelroFen.Targets
{
    /// <summary>
    /// This interface requires that the database target, which stores information in a database, has the capability
    /// to limit the size of the database and ensure that a rolling count mechanism of entries can be kept.  Only
    /// certain Databases are supported, such as Microsoft SQL Server or Microsoft Access.
    /// </summary>
    public interface IDatabaseRolling
    {
        /// <summary>
        /// This function deletes old database entries from the database, so the maximum number of log entries set
        /// by RollingMaximumLogEntries not exceeded.
        /// </summary>
        void RollMaxEntries();
    }
}
