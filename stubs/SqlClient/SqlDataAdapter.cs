// Stand-in for System.Data.SqlClient.SqlDataAdapter: fills DataSets through the stand-in SqlCommand.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter() { }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }
}
