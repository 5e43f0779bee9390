// Part of the SQL Server stand-in (see SqlServer.cs): the tables and procedures it keeps in memory,
// built from the statements SqlServerTarget and AzureTarget send. What SQL Server would refuse gets
// an ERROR token; anything else gets a plain DONE.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class Table
    {
        internal int NextId = 1;

        internal readonly HashSet<string> Columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();
    }

    public sealed class Database
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex TableExists = new Regex(@"^\s*SELECT\s+1\s+FROM\s+INFORMATION_SCHEMA\.TABLES\b.*\bTABLE_NAME\s*=\s*(?<value>@\w+|'[^']*')", Options);
        private static readonly Regex ProcedureExists = new Regex(@"^\s*SELECT\s+name\s+FROM\s+sysobjects\b.*\bname\s*=\s*(?<value>@\w+|'[^']*')", Options);
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+(?<name>[^\s(]+)", Options);
        private static readonly Regex DropProcedure = new Regex(@"^\s*IF\s+EXISTS\b.*\bDROP\s+PROCEDURE\s+(?<name>\S+)", Options);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROCEDURE\s+(?<name>\S+)(?<declarations>.*?)\bAS\b(?<body>.*)$", Options);
        private static readonly Regex Statements = new Regex(@"(?=\b(?:delete\s+from|insert\s+into|truncate\s+table)\b)", Options);
        private static readonly Regex Delete = new Regex(@"^\s*delete\s+from\s+(?<name>\S+)\s+where\s+LogID\s*<=\s*\(\s*select\s+max\(\s*LogID\s*\)\s+from\s+[^)]+\)(?<expression>.*?)(?:\band\b(?<condition>.*))?$", Options);
        private static readonly Regex Insert = new Regex(@"^\s*insert\s+into\s+(?<name>[^\s(]+)\s*\((?<columns>[^)]*)\)\s*values\s*\((?<values>[^)]*)\)", Options);
        private static readonly Regex Truncate = new Regex(@"^\s*truncate\s+table\s+(?<name>\S+)", Options);
        private static readonly Regex Default = new Regex(@"(?<name>@\w+)\s+\w+(?:\s*\([^)]*\))?\s*=\s*(?<value>-?\d+)", Options);
        private static readonly Regex Term = new Regex(@"[-+]|\d+|@\w+", Options);
        private static readonly Regex Column = new Regex(@"\[(?<name>\w+)\]\s*\[\w+\]", Options);

        private readonly Dictionary<string, string[]> _procedures = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tables by name without brackets, and without the dbo schema: "[log].[AppLog]" is
        /// "log.AppLog" and "[dbo].[tblLog]" is "tblLog".
        /// </summary>
        public Dictionary<string, Table> Tables { get; } = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        public bool HasProcedure(string name)
        {
            lock (Tables) return _procedures.ContainsKey(name);
        }

        public List<Dictionary<string, object>> Rows(string table)
        {
            lock (Tables) return Tables[table].Rows.ToList();
        }

        /// <summary>
        /// Runs one batch or sp_executesql statement; the reply ends with the given DONE token.
        /// </summary>
        internal byte[] Run(string sql, Dictionary<string, object> parameters, byte doneToken)
        {
            lock (Tables)
            {
                try
                {
                    Match match;
                    if ((match = TableExists.Match(sql)).Success)
                    {
                        string name = (string)Value(match.Groups["value"].Value, parameters);
                        // Only the table name is compared, and the pattern skips any schema
                        // condition before TABLE_NAME, so a table of that name in any schema
                        // counts; SQL Server applies every condition of the query.
                        bool exists = Tables.Keys.Any(key => string.Equals(key.Substring(key.LastIndexOf('.') + 1), name, StringComparison.OrdinalIgnoreCase));
                        return SingleColumn("", exists ? new object[] { 1 } : new object[0], doneToken);
                    }
                    if ((match = ProcedureExists.Match(sql)).Success)
                    {
                        string name = (string)Value(match.Groups["value"].Value, parameters);
                        return SingleColumn("name", _procedures.ContainsKey(name) ? new object[] { name } : new object[0], doneToken);
                    }
                    if ((match = CreateTable.Match(sql)).Success)
                    {
                        string key = Key(match.Groups["name"].Value);
                        if (Tables.ContainsKey(key)) throw new ServerError(2714, 6, "There is already an object named '" + key.Substring(key.LastIndexOf('.') + 1) + "' in the database.");
                        Tables[key] = new Table();
                        // Only bracketed name-and-type pairs are read, and neither types,
                        // nullability nor defaults are kept, so any value is stored as sent; SQL
                        // Server checks each value and converts it to its column type.
                        foreach (Match column in Column.Matches(sql, match.Length)) Tables[key].Columns.Add(column.Groups["name"].Value);
                    }
                    else if ((match = DropProcedure.Match(sql)).Success)
                    {
                        _procedures.Remove(match.Groups["name"].Value);
                    }
                    else if ((match = CreateProcedure.Match(sql)).Success)
                    {
                        _procedures[match.Groups["name"].Value] = new[] { match.Groups["declarations"].Value, match.Groups["body"].Value };
                    }
                    else
                    {
                        return Done(RunStatements(sql, parameters), doneToken);
                    }
                    return Done(0, doneToken);
                }
                catch (ServerError error)
                {
                    return error.Reply(doneToken);
                }
            }
        }

        /// <summary>
        /// Runs the statements of a procedure; parameters it was not given take their declared
        /// defaults.
        /// </summary>
        internal byte[] Call(string procedure, Dictionary<string, object> parameters)
        {
            lock (Tables)
            {
                try
                {
                    string[] definition;
                    if (!_procedures.TryGetValue(procedure, out definition)) throw new ServerError(2812, 62, "Could not find stored procedure '" + procedure + "'.");
                    foreach (Match declared in Default.Matches(definition[0]))
                    {
                        // Only integer defaults are applied. A parameter with no default that the
                        // body uses fails later with error 8178, where SQL Server answers a
                        // procedure call that is missing a parameter with error 201.
                        if (!parameters.ContainsKey(declared.Groups["name"].Value)) parameters[declared.Groups["name"].Value] = int.Parse(declared.Groups["value"].Value);
                    }
                    return Done(RunStatements(definition[1], parameters), 0xFF);
                }
                catch (ServerError error)
                {
                    return error.Reply(0xFF);
                }
            }
        }

        private int RunStatements(string sql, Dictionary<string, object> parameters)
        {
            int rows = 0;
            foreach (string statement in Statements.Split(sql))
            {
                Match match;
                if ((match = Delete.Match(statement)).Success)
                {
                    Table table = Find(match.Groups["name"].Value);
                    string condition = match.Groups["condition"].Value;
                    if (table.Rows.Count == 0 || (condition.Length > 0 && Evaluate(condition.Split('>')[0], parameters) <= Evaluate(condition.Split('>')[1], parameters))) continue;
                    long last = table.Rows.Max(row => Convert.ToInt64(row["LogID"])) + Evaluate(match.Groups["expression"].Value, parameters);
                    rows += table.Rows.RemoveAll(row => Convert.ToInt64(row["LogID"]) <= last);
                }
                else if ((match = Insert.Match(statement)).Success)
                {
                    Table table = Find(match.Groups["name"].Value);
                    // Every row gets a LogID from the table's own counter, whether or not CREATE
                    // TABLE declared that column; SQL Server numbers only an identity column.
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "LogID", table.NextId++ } };
                    string[] columns = match.Groups["columns"].Value.Split(',');
                    string[] values = match.Groups["values"].Value.Split(',');
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string column = columns[i].Trim().Trim('[', ']');
                        if (!table.Columns.Contains(column)) throw new ServerError(207, 1, "Invalid column name '" + column + "'.");
                        row[column] = Value(values[i].Trim(), parameters);
                    }
                    table.Rows.Add(row);
                    rows++;
                }
                else if ((match = Truncate.Match(statement)).Success)
                {
                    Table table = Find(match.Groups["name"].Value);
                    table.Rows.Clear();
                    table.NextId = 1;
                }
            }
            return rows;
        }

        private Table Find(string name)
        {
            Table table;
            if (!Tables.TryGetValue(Key(name), out table)) throw new ServerError(208, 1, "Invalid object name '" + name + "'.");
            return table;
        }

        private static string Key(string name)
        {
            // A bracketed part loses its brackets, and a doubled ] in it stands for one.
            string key = string.Join(".", name.Split('.').Select(part => part.StartsWith("[") && part.EndsWith("]") ? part.Substring(1, part.Length - 2).Replace("]]", "]") : part));
            return key.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? key.Substring(4) : key;
        }

        private static object Value(string term, Dictionary<string, object> parameters)
        {
            if (!term.StartsWith("@")) return term.Trim('\'');
            object value;
            if (!parameters.TryGetValue(term, out value)) throw new ServerError(8178, 1, "The statement expects the parameter '" + term + "', which was not supplied.");
            return value;
        }

        /// <summary>
        /// A sum of numbers and integer parameters, such as "- @MaxEntries + 1".
        /// </summary>
        private static long Evaluate(string expression, Dictionary<string, object> parameters)
        {
            long total = 0;
            int sign = 1;
            foreach (Match term in Term.Matches(expression))
            {
                if (term.Value == "+" || term.Value == "-") sign = term.Value == "-" ? -1 : 1;
                else
                {
                    total += sign * Convert.ToInt64(Value(term.Value, parameters));
                    sign = 1;
                }
            }
            return total;
        }

        private static byte[] Done(long rows, byte token)
        {
            return SqlServer.Done(0x0010 | (token == 0xFF ? 0x0001 : 0), 0, rows, token);
        }

        /// <summary>
        /// A result set of one column: int when unnamed, nvarchar otherwise.
        /// </summary>
        private static byte[] SingleColumn(string column, object[] values, byte doneToken)
        {
            var reply = new Writer().Byte(0x81).UInt16(1).Int32(0);
            if (column.Length == 0) reply.UInt16(0).Byte(0x38);
            else reply.UInt16(1).Byte(0xE7).UInt16(256).Bytes(SqlServer.Collation);
            reply.BVarChar(column);
            foreach (object value in values)
            {
                reply.Byte(0xD1);
                if (value is int) reply.Int32((int)value);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    reply.UInt16(text.Length).Bytes(text);
                }
            }
            return reply.Bytes(SqlServer.Done(0x0010 | (doneToken == 0xFF ? 0x0001 : 0), 0xC1, values.Length, doneToken)).ToArray();
        }
    }

    /// <summary>
    /// An error that SQL Server would answer (class 16), sent as an ERROR token and a DONE marked
    /// error, so that the client throws SqlException.
    /// </summary>
    internal sealed class ServerError : Exception
    {
        private readonly int _number;
        private readonly byte _state;

        public ServerError(int number, byte state, string message) : base(message)
        {
            _number = number;
            _state = state;
        }

        public byte[] Reply(byte doneToken)
        {
            // The server and procedure names are sent empty and the line number is always 1; SQL
            // Server fills these in.
            byte[] error = new Writer().Int32(_number).Byte(_state).Byte(16).UInt16(Message.Length).Bytes(Encoding.Unicode.GetBytes(Message))
                .BVarChar("").BVarChar("").Int32(1).ToArray();
            return new Writer().Byte(0xAA).UInt16(error.Length).Bytes(error).Bytes(SqlServer.Done(0x0002 | (doneToken == 0xFF ? 0x0001 : 0), 0, 0, doneToken)).ToArray();
        }
    }
}
