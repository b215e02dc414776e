using System;
using System.Data;
using LandaLin.Core.DataAccessServices;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// A user project as the UserProjects table holds it (without its document).
    /// </summary>
    public class UserProject
    {
        public long ID { get; set; }
        public Guid ClientID { get; set; }
        public Guid UserID { get; set; }
        public string Name { get; set; }
        public int ProductSubTypePK { get; set; }
        public int ProjectXMLVersion { get; set; }
        public int PageCount { get; set; }

        public UserProject() { }

        internal UserProject(DataRow row)
        {
            Load(row);
        }

        /// <summary>
        /// Loads the project of the server's id; the project stays empty when there is none.
        /// </summary>
        public void GetUserProjectByID(long projectID)
        {
            DataRow row = new DALUserProject().GetUserProjectRow(projectID);
            if (row != null)
            {
                Load(row);
            }
        }

        private void Load(DataRow row)
        {
            ID = (long)row["id"];
            ClientID = new Guid((string)row["clientID"]);
            UserID = new Guid((string)row["accountID"]);
            Name = row["name"] as string;
            ProductSubTypePK = (int)row["productSubTypeID"];
            ProjectXMLVersion = (int)row["projectXMLVersion"];
            PageCount = (int)row["pageCount"];
        }
    }
}
