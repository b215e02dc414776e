using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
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
            DataSet ds = ExecuteSet(procedure, parameters);
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        /// <summary>
        /// Runs a stored procedure on its own connection and gives all its results.
        /// </summary>
        protected DataSet ExecuteSet(string procedure, params SqlParameter[] parameters)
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
            return ds;
        }

        /// <summary>
        /// The GUID in its "N" form (32 digits, no dashes).
        /// </summary>
        protected static string ToGuidN(string guid)
        {
            return new System.Guid(guid).ToString("N");
        }

        /// <summary>
        /// The number the text gives, NULL for none.
        /// </summary>
        protected static object IntOrNull(string value)
        {
            return string.IsNullOrEmpty(value) ? (object)System.DBNull.Value : int.Parse(value);
        }

        /// <summary>
        /// A parameter of the amount of money, rounded to cents.
        /// </summary>
        protected static SqlParameter MoneyParameter(string name, double amount)
        {
            return new SqlParameter(name, System.Math.Round((decimal)amount, 2));
        }

        /// <summary>
        /// A serialised document with no XML declaration or namespace declarations.
        /// </summary>
        protected static string ToXml(XmlSerializer serializer, object value)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            var xml = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(writer, value, namespaces);
            }
            return xml.ToString();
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
