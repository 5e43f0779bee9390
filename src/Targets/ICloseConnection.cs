namespace WelroFen.Targets
{
    /// <summary>
    /// This interface requires that logging targets close their data source connections, which can be ADO.NET or Oracle
    /// connections, as well as file stream connections, etc. depending on the logging target being used to log
    /// data.  This forced to require that logging targets should always open and close the connections,
    /// so the target can be truly stateless (e.g. you don't know how memory or how long it is used for, as most .NET code should behave).
    /// </summary>
    interface ICloseConnection
    {
        /// <summary>
        /// Implementers release data source handles here, such as database connections and file
        /// streams, so the target holds nothing open between uses.
        /// </summary>
        void CloseConnection();
    }
}
