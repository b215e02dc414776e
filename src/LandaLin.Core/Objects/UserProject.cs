using System;
using System.Data;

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
