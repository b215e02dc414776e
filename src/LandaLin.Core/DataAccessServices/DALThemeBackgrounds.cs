using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The backgrounds of the themes.
    /// </summary>
    public class DALThemeBackgrounds : DALBaseDataAccessService
    {
        /// <summary>
        /// The backgrounds of the theme of the id (all themes' with none), by theme:
        /// &lt;ThemeBackgrounds&gt;&lt;Theme id=""&gt;&lt;Background id="" name="" thumbnail="" lowres="" highres=""/&gt;...
        /// Background names are the designers', whatever the language.
        /// </summary>
        public string GetAvailableThemesBackgroundsXML(string language, string themeID)
        {
            DataTable rows = Execute("GetThemeBackgrounds", new SqlParameter("@themeID", IntOrNull(themeID)));
            return new XElement("ThemeBackgrounds", rows.Rows.Cast<DataRow>().GroupBy(row => row["themeID"]).Select(theme =>
                new XElement("Theme", new XAttribute("id", theme.Key), theme.Select(row => new XElement("Background",
                    new XAttribute("id", row["id"]), new XAttribute("name", row["name"]), new XAttribute("thumbnail", row["thumbnail"]),
                    new XAttribute("lowres", row["lowres"]), new XAttribute("highres", row["highres"])))))).ToString();
        }
    }
}
