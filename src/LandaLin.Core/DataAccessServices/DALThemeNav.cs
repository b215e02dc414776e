using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The theme navigation: the tree of theme categories and the themes in each, in their order.
    /// </summary>
    public class DALThemeNav : DALBaseDataAccessService
    {
        /// <summary>
        /// The navigation under the category of the id (from the roots with none), named in the language:
        /// &lt;ThemeNav&gt;&lt;Category id="" name=""&gt;&lt;Theme id="" name="" .../&gt;...&lt;Category&gt;...; the published
        /// themes only, unless allThemes; flat puts every category at the top; includeBackgrounds lists each theme's backgrounds.
        /// </summary>
        private string NavXML(string language, string id, bool includeBackgrounds, bool allThemes, bool flat)
        {
            DataSet data = ExecuteSet("GetThemeNav", new SqlParameter("@language", language), new SqlParameter("@allThemes", allThemes));
            DataRow[] categories = data.Tables[0].Rows.Cast<DataRow>().ToArray();
            ILookup<long, DataRow> themes = data.Tables[1].Rows.Cast<DataRow>().ToLookup(row => Convert.ToInt64(row["categoryId"]));
            XElement backgrounds = includeBackgrounds ? XElement.Parse(new DALThemeBackgrounds().GetAvailableThemesBackgroundsXML(language, null)) : null;

            Func<DataRow, XElement> category = null;
            category = row => new XElement("Category", new XAttribute("id", row["pk"]), new XAttribute("name", row["name"]),
                themes[Convert.ToInt64(row["pk"])].Select(theme => new XElement("Theme", new XAttribute("id", theme["id"]), new XAttribute("name", theme["name"]),
                    new XAttribute("clientTypeID", theme["clientTypeID"]), new XAttribute("productSubTypeID", theme["productSubTypeID"]),
                    new XAttribute("status", theme["status"]), new XAttribute("thumbnail", theme["lowresThumbnail"] as string ?? theme["clientThumbnail"] as string ?? ""),
                    backgrounds?.Elements("Theme").Where(t => (string)t.Attribute("id") == theme["id"].ToString()).Elements())),
                flat ? null : categories.Where(c => c["parentCategory"] as long? == Convert.ToInt64(row["pk"])).Select(category));

            return new XElement("ThemeNav", categories.Where(c => flat || (string.IsNullOrEmpty(id) ? c["parentCategory"] == DBNull.Value : c["pk"].ToString() == id))
                .Select(category)).ToString();
        }

        /// <summary>
        /// The published themes' navigation under the category of the id, with each theme's backgrounds when asked.
        /// </summary>
        public string GetAvailableThemesNavXML(string language, string themeNavID, bool includeBackgroundDetails)
        {
            return NavXML(language, themeNavID, includeBackgroundDetails, false, false);
        }

        /// <summary>
        /// The design system's navigation under the category of the id: all the themes with allThemes, and every category
        /// at the top with hasNoCollections.
        /// </summary>
        public string GetAvailableMDSThemesNavXML(string language, string id, bool hasNoCollections, bool allThemes)
        {
            return NavXML(language, id, false, allThemes, hasNoCollections);
        }
    }
}
