using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The base of the data access classes: a connection to the LandaLin database and a command
    /// on it, ready for a stored procedure.
    /// </summary>
    public class DALBaseDataAccessService
    {
        protected SqlConnection conn = null;
        protected SqlCommand comm = null;

        public void DBConn()
        {
            conn = new SqlConnection(Pilot.Lookup("", "LandaLin"));
            conn.Open();

            comm = new SqlCommand();
            comm.CommandTimeout = 60;
            comm.Connection = conn;
            comm.CommandType = CommandType.StoredProcedure;
        }

        /// <summary>
        /// Runs a stored procedure on its own connection and gives the rows of its first result, if any.
        /// </summary>
        protected DataTable Execute(string procedure, params SqlParameter[] parameters)
        {
            var ds = new DataSet();
            try
            {
                DBConn();
                comm.CommandText = procedure;
                foreach (SqlParameter parameter in parameters)
                {
                    comm.Parameters.Add(parameter);
                }
                new SqlDataAdapter(comm).Fill(ds);
            }
            finally
            {
                DBDConn();
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        public void DBDConn()
        {
            if (conn != null)
            {
                conn.Close();

                comm = null;
                conn = null;
            }
        }
    }
}
