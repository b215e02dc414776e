using System;
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// Files uploaded for processing elsewhere (raw PDFs), and their progress.
    /// </summary>
    public class UserUploads : DALBaseDataAccessService
    {
        public class UserUpload
        {
            public int Pk { get; internal set; }
        }

        /// <summary>
        /// The latest upload of the file by the owner for the project; null when there is none.
        /// </summary>
        public UserUpload GetUserUploads(string ownerID, string filename, string extension, long projectID)
        {
            DataTable rows = Execute("GetUserUpload", new SqlParameter("@accountID", new Guid(ownerID).ToString("N")),
                DBHelper.NewParameter("@filename", filename, true), new SqlParameter("@extension", extension),
                new SqlParameter("@projectID", projectID));
            return rows.Rows.Count > 0 ? new UserUpload { Pk = (int)rows.Rows[0]["pk"] } : null;
        }

        /// <summary>
        /// Records a new upload and gives its id.
        /// </summary>
        public int InsertUserUpload(string ownerID, string url, string filename, string extension, string status, int progress, string message, long projectID)
        {
            DataTable rows = Execute("InsertUserUpload", new SqlParameter("@accountID", new Guid(ownerID).ToString("N")),
                new SqlParameter("@url", url), DBHelper.NewParameter("@filename", filename, true),
                new SqlParameter("@extension", extension), new SqlParameter("@status", status), new SqlParameter("@progress", progress),
                new SqlParameter("@message", message), new SqlParameter("@projectID", projectID));
            return Convert.ToInt32(rows.Rows[0]["pk"]);
        }
    }
}
