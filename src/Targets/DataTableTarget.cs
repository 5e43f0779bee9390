using System;
using System.Data;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to a DataTable object
    /// Please note. You must specify this class as a Targets in your configuration files Target
    /// for this to work
    /// </summary>
    [Serializable]
    public class DataTableTarget : BaseTarget
    {
        private DataTable _dataTable;
        /// <summary>
        /// Columns are added lazily on the first entry, not in the constructor.
        /// </summary>
        private bool _initialized = false;

        public DataTableTarget()
        {
            Name = "DataTableTarget";

            // This table has no columns; the first LogMessage call adds them, so a table read
            // before any entry is the one that gets rows.
            DataTable = new DataTable("DataTableTarget");
        }

        /// <summary>
        /// XmlIgnore keeps the table out of XML serialisation of the target's configuration.
        /// </summary>
        [XmlIgnore]
        public DataTable DataTable
        {
            get { return _dataTable; }
            set { _dataTable = value; }
        }

        private void InitializeColumns()
        {
            // The columns go into the current table, so a DataTable read or assigned from outside
            // before the first entry is the one that gets rows.
            DataTable = DataTable ?? new DataTable("DataTableTarget");

            DataTable.Columns.Add("Level", typeof(string));
            DataTable.Columns.Add("LogDate", typeof(DateTime));
            DataTable.Columns.Add("Message", typeof(string));
            DataTable.Columns.Add("LastLogTime", typeof(DateTime));
            DataTable.Columns.Add("ThreadName", typeof(string));
            DataTable.Columns.Add("UserName", typeof(string));
            DataTable.Columns.Add("MachineName", typeof(string));
            DataTable.Columns.Add("Identity", typeof(string));
            DataTable.Columns.Add("CurrentAppDomain", typeof(string));
            DataTable.Columns.Add("AssemblyName", typeof(string));
            DataTable.Columns.Add("Namespace", typeof(string));
            DataTable.Columns.Add("ClassName", typeof(string));
            DataTable.Columns.Add("MethodName", typeof(string));
            DataTable.Columns.Add("FileName", typeof(string));            
            DataTable.Columns.Add("LineNumber", typeof(string));
            DataTable.Columns.Add("InternalFailure", typeof(bool));
        }

        /// <summary>
        /// Logs a message to the target
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Boolean - true if entry was succesfully written, 
        /// false if there was an error</returns>
        public override bool LogMessage(LogEntry entry)
        {
            // The flag makes InitializeColumns run only once, so later entries keep going into the same
            // table.
            if (!_initialized)
            {
                InitializeColumns();
                _initialized = true;
            }

            DataRow dr = DataTable.NewRow();
            dr["Level"] = entry.Level.ToString();
            dr["LogDate"] = entry.LogDate;
            dr["Message"] = entry.Message;
            dr["LastLogTime"] = entry.LastLogTime;
            // The ThreadName column holds the process name.
            dr["ThreadName"] = entry.ProcessName;
            dr["UserName"] = entry.UserName;
            dr["MachineName"] = entry.MachineName;
            dr["CurrentAppDomain"] = entry.CurrentAppDomain;
            dr["AssemblyName"] = entry.AssemblyName;
            dr["Namespace"] = entry.Namespace;
            dr["ClassName"] = entry.ClassName;
            dr["MethodName"] = entry.MethodName;
            dr["FileName"] = entry.FileName;
            dr["LineNumber"] = entry.LineNumber;
            dr["InternalFailure"] = entry.InternalFailure;

            // No Identity value is set, so that column stays DBNull in every row.
            DataTable.Rows.Add(dr);
            
            return true;
        }

        /// <summary>
        /// Clears all messages in the target
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            // Rows are removed but the columns stay, so logging can go on without initialising
            // again.
            DataTable.Rows.Clear();
        }
    }
}
