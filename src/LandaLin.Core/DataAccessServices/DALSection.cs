using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The sections of a book.
    /// </summary>
    public class DALSection : DALBaseDataAccessService
    {
        /// <summary>
        /// The section of the id (all with -1), named in the language: &lt;Sections&gt;&lt;Section id="" name=""/&gt;...
        /// </summary>
        public string GetAvailableSectionsXML(string language, int id)
        {
            return new XElement("Sections", Execute("GetSections", new SqlParameter("@sectionID", id), new SqlParameter("@language", language)).Rows
                .Cast<DataRow>().Select(row => new XElement("Section", new XAttribute("id", row["id"]), new XAttribute("name", row["name"])))).ToString();
        }
    }
}
