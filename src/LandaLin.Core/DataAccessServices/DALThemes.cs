using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Themes (designs), which go from W (work in progress) through R (review) to P (published).
    /// </summary>
    public class DALThemes : DALBaseDataAccessService
    {
        /// <summary>
        /// The numbers of themes in review by client type: &lt;ThemeReviewCounts&gt;&lt;Count clientTypeId=""&gt;n&lt;/Count&gt;...
        /// </summary>
        public XElement GetThemeReviewCounts()
        {
            return new DALLayout().StatusCounts("ThemeReviewCounts", "themes", "R");
        }

        /// <summary>
        /// The themes in work: &lt;ThemeWorkInProgress&gt;&lt;Theme id="" name="" clientTypeId="" authorId=""/&gt;...
        /// </summary>
        public XElement GetThemeWorkInProgress()
        {
            return new XElement("ThemeWorkInProgress", Execute("GetThemesByStatus", new SqlParameter("@status", "W")).Rows.Cast<DataRow>()
                .Select(row => new XElement("Theme", new XAttribute("id", row["id"]), new XAttribute("name", row["name"]),
                    new XAttribute("clientTypeId", row["clientTypeID"]), new XAttribute("authorId", row["authorID"] as string ?? ""))));
        }
    }
}
