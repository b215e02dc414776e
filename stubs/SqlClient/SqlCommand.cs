// Stand-in for System.Data.SqlClient.SqlCommand: runs the command through MySqlConnector.
// SQL Server procedures have optional parameters and MariaDB's don't, so a procedure parameter that the
// caller didn't add is passed as NULL and the procedure applies its own default.
// Text from LINQ to SQL (SQL Server's dialect) gets a small rewrite to MariaDB's.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private static readonly ConcurrentDictionary<string, string[]> procedureParameters = new ConcurrentDictionary<string, string[]>();

        private readonly SqlParameterCollection parameters = new SqlParameterCollection();

        public SqlCommand() : this(null, null) { }

        public SqlCommand(string commandText) : this(commandText, null) { }

        public SqlCommand(string commandText, SqlConnection connection) : this(commandText, connection, null) { }

        public SqlCommand(string commandText, SqlConnection connection, SqlTransaction transaction)
        {
            CommandText = commandText;
            Connection = connection;
            Transaction = transaction;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlConnection Connection { get; set; }
        public new SqlTransaction Transaction { get; set; }
        public new SqlParameterCollection Parameters { get { return parameters; } }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return Transaction; }
            set { Transaction = (SqlTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        /// <summary>
        /// Does nothing here, whereas SqlClient's Cancel asks the server to stop the command that
        /// is running.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Does nothing here, whereas SqlClient's Prepare creates a prepared version of the command
        /// on the server.
        /// </summary>
        public override void Prepare() { }

        public new SqlParameter CreateParameter() { return new SqlParameter(); }
        protected override DbParameter CreateDbParameter() { return CreateParameter(); }

        public override int ExecuteNonQuery()
        {
            using (var command = ToMySqlCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        public override object ExecuteScalar()
        {
            using (var command = ToMySqlCommand())
            {
                return command.ExecuteScalar();
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ToMySqlCommand().ExecuteReader(behavior);
        }

        private static string Normalize(string name)
        {
            return name.TrimStart('@', '?').ToLowerInvariant();
        }

        /// <summary>
        /// [name] to `name`, SELECT TOP (n) ... to ... LIMIT n, SCOPE_IDENTITY() to LAST_INSERT_ID(), UNICODE(c) (a char
        /// column compared with a char) to ORD(c), and statements separated by blank lines joined with ';'.
        /// </summary>
        private static string ToMariaDb(string sql)
        {
            sql = Regex.Replace(sql, @"\[([^\]]+)\]", "`$1`");
            sql = Regex.Replace(sql, @"CONVERT\(Int,\s*SCOPE_IDENTITY\(\)\)", "LAST_INSERT_ID()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bUNICODE\(", "ORD(");
            sql = Regex.Replace(sql, @"^SELECT TOP \(([^)]+)\) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);
            return Regex.Replace(sql, @"\r?\n\s*\r?\n", ";\n");
        }

        private MySqlCommand ToMySqlCommand()
        {
            string text = CommandType == CommandType.Text ? ToMariaDb(CommandText) : CommandText;
            var command = new MySqlCommand(text, Connection.Inner, Transaction == null ? null : Transaction.Inner);
            command.CommandType = CommandType;
            command.CommandTimeout = CommandTimeout;
            foreach (SqlParameter parameter in parameters)
            {
                // A parameter whose Value is null is sent here as NULL. SqlClient does not send
                // such a parameter, and for a procedure that needs it the server reports it as not
                // supplied.
                var inner = new MySqlParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                inner.Direction = parameter.Direction;
                if (parameter.HasDbType)
                {
                    inner.DbType = parameter.DbType;
                }
                command.Parameters.Add(inner);
            }
            if (CommandType == CommandType.StoredProcedure)
            {
                var given = new HashSet<string>(parameters.Cast<SqlParameter>().Select(p => Normalize(p.ParameterName)));
                foreach (string name in ProcedureParameters(command))
                {
                    if (!given.Contains(Normalize(name)))
                    {
                        command.Parameters.AddWithValue("@" + name, DBNull.Value);
                    }
                }
            }
            return command;
        }

        /// <summary>
        /// The names of a procedure's parameters, read once from information_schema.
        /// </summary>
        private string[] ProcedureParameters(MySqlCommand procedure)
        {
            string[] parts = procedure.CommandText.Split('.');
            string schema = parts.Length > 1 ? parts[0] : Connection.Database;
            string name = parts[parts.Length - 1];
            return procedureParameters.GetOrAdd(schema + "." + name, key =>
            {
                var names = new List<string>();
                using (var query = new MySqlCommand(
                    "SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = @schema AND SPECIFIC_NAME = @name AND PARAMETER_MODE IS NOT NULL ORDER BY ORDINAL_POSITION",
                    procedure.Connection, procedure.Transaction))
                {
                    query.Parameters.AddWithValue("@schema", schema);
                    query.Parameters.AddWithValue("@name", name);
                    using (var reader = query.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            names.Add(reader.GetString(0));
                        }
                    }
                }
                return names.ToArray();
            });
        }
    }
}
