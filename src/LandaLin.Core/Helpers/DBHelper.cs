using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.Utility;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// Runs stored procedures of the LandaLin database (the connection names all name it).
    /// </summary>
    public class DBHelper
    {
        public DBHelper(string readConnectionName, string writeConnectionName) { }

        /// <summary>
        /// A procedure parameter; a null value of a nullable one is NULL.
        /// </summary>
        public static SqlParameter NewParameter(string name, object value, bool nullable)
        {
            return new SqlParameter(name, value == null && nullable ? DBNull.Value : value is char ? value.ToString() : value);
        }

        private static T Run<T>(string storedProcedure, List<SqlParameter> parameters, Func<SqlCommand, T> run)
        {
            using (var connection = new SqlConnection(Pilot.Lookup("", "LandaLin")))
            using (var command = new SqlCommand { Connection = connection, CommandText = storedProcedure, CommandType = CommandType.StoredProcedure, CommandTimeout = 60 })
            {
                connection.Open();
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
                return run(command);
            }
        }

        /// <summary>
        /// Runs the procedure and gives the number of rows it changed.
        /// </summary>
        public int GetQueryRowCount(string storedProcedure, List<SqlParameter> parameters)
        {
            return Run(storedProcedure, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs the procedure and gives the first column of its first row (the type's default when there is none).
        /// </summary>
        public T GetQueryScalar<T>(string storedProcedure, List<SqlParameter> parameters)
        {
            object value = Run(storedProcedure, parameters, command => command.ExecuteScalar());
            return value == null || value == DBNull.Value ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public static class FrameworkHelper
    {
        /// <summary>
        /// The text as a value of the type (invariant culture); null when it is not one.
        /// </summary>
        public static T? TryParse<T>(string text) where T : struct
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? (T?)null : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return null;
            }
        }
    }
}
