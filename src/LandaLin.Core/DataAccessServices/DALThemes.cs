using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using Affirma.ThreeSharp.Wrapper;
using LandaLin.Core.Helpers;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Themes (designs), which go from W (work in progress) through R (review) to P (published).
    /// </summary>
    public class DALThemes : DALBaseDataAccessService
    {
        /// <summary>
        /// The published themes (the one of the id, or all), each as its theme XML (or a &lt;Theme/&gt;) marked with its
        /// id, name, clientTypeID and productSubTypeID: &lt;Themes&gt;...; themes have no regional variants, so the ISO
        /// code changes nothing, nor does the language.
        /// </summary>
        public string GetAvailableThemesXML(string language, string themeID, string isoCode)
        {
            return new XElement("Themes", Execute("GetThemes", new SqlParameter("@themeID", IntOrNull(themeID)))
                .Rows.Cast<DataRow>().Select(row =>
                {
                    XElement theme = row["xml"] is string xml ? XElement.Parse(xml) : new XElement("Theme");
                    theme.SetAttributeValue("id", row["id"]);
                    theme.SetAttributeValue("name", row["name"]);
                    theme.SetAttributeValue("clientTypeID", row["clientTypeID"]);
                    theme.SetAttributeValue("productSubTypeID", row["productSubTypeID"]);
                    return theme;
                })).ToString();
        }

        /// <summary>
        /// The themes in a status, of a client type and sub type (any where 0 or less):
        /// &lt;Themes&gt;&lt;Theme id="" name="" clientTypeId="" productSubTypeId="" status="" designerName="" editorName="" tags=""
        /// lowresThumbnail="" highresThumbnail="" path=""/&gt;...
        /// </summary>
        public XElement GetThemesByStatus(int subTypeId, string status, int clientTypeId)
        {
            return new XElement("Themes", Execute("GetThemesBySubTypeAndStatus", new SqlParameter("@status", status), new SqlParameter("@clientTypeID", clientTypeId),
                new SqlParameter("@productSubTypeID", subTypeId)).Rows.Cast<DataRow>().Select(row => new XElement("Theme",
                    new XAttribute("id", row["id"]), new XAttribute("name", row["name"]), new XAttribute("clientTypeId", row["clientTypeID"]),
                    new XAttribute("productSubTypeId", row["productSubTypeID"]), new XAttribute("status", row["status"]),
                    new[] { "designerName", "editorName", "tags", "lowresThumbnail", "highresThumbnail", "path" }
                        .Select(name => new XAttribute(name, row[name] as string ?? "")))));
        }

        /// <summary>
        /// Saves a theme of the design tools from its XML (&lt;Theme id="" name=""&gt;, well formed; the id only for an
        /// update) and keeps the XML, marked with the theme's id, at themes/{id}.xml in the MDS bucket. Gives the id and that path.
        /// </summary>
        private KeyValuePair<string, string> SaveTheme(bool isNew, string themeXml, int productTypeId, int productSubTypeId, string designerName,
            string editorName, string tags, string lowresThumbnail, string highresThumbnail)
        {
            XElement theme = XElement.Parse(themeXml);
            string name = (string)theme.Attribute("name") ?? (string)theme.Element("name") ?? "";
            if (!isNew && theme.Attribute("id") == null)
            {
                throw new ArgumentException("The theme XML names no theme.", "xml");
            }
            DataTable rows = Execute("SaveTheme", new SqlParameter("@id", isNew ? (object)DBNull.Value : (int)theme.Attribute("id")), new SqlParameter("@name", name),
                new SqlParameter("@clientTypeID", productTypeId), new SqlParameter("@productSubTypeID", productSubTypeId),
                DBHelper.NewParameter("@designerName", designerName, true), DBHelper.NewParameter("@editorName", editorName, true),
                DBHelper.NewParameter("@tags", tags, true), DBHelper.NewParameter("@lowresThumbnail", lowresThumbnail, true),
                DBHelper.NewParameter("@highresThumbnail", highresThumbnail, true));
            if (rows.Rows.Count == 0)
            {
                throw new ArgumentException("There is no theme " + (string)theme.Attribute("id") + ".", "xml");
            }
            string id = rows.Rows[0]["id"].ToString(), path = "themes/" + id + ".xml";
            theme.SetAttributeValue("id", id);
            new ThreeSharpWrapper(Pilot.Access["awsMDSAccessKeyId"], Pilot.Access["awsMDSSecretAccessKey"]).AddStringObject(Pilot.Access["MDSBucket"], path, theme.ToString(), true);
            Execute("SetThemeXml", new SqlParameter("@id", int.Parse(id)), new SqlParameter("@xml", theme.ToString()), new SqlParameter("@path", path));
            return new KeyValuePair<string, string>(id, path);
        }

        /// <summary>
        /// A new theme (work in progress) from the design tools' XML.
        /// </summary>
        public KeyValuePair<string, string> InsertTheme(string themeXml, int productTypeId, int productSubTypeId, string designerName, string editorName,
            string tags, string lowresThumbnail, string highresThumbnail)
        {
            return SaveTheme(true, themeXml, productTypeId, productSubTypeId, designerName, editorName, tags, lowresThumbnail, highresThumbnail);
        }

        /// <summary>
        /// Replaces the theme that the XML names (its id attribute).
        /// </summary>
        public KeyValuePair<string, string> UpdateTheme(string themeXml, int productTypeId, int productSubTypeId, string designerName, string editorName,
            string tags, string lowresThumbnail, string highresThumbnail)
        {
            return SaveTheme(false, themeXml, productTypeId, productSubTypeId, designerName, editorName, tags, lowresThumbnail, highresThumbnail);
        }

        /// <summary>
        /// Puts the theme last in the category; ConstraintException when it is there already.
        /// </summary>
        public void InsertThemeThemeCategory(string themeId, long categoryId)
        {
            DataTable rows = Execute("InsertThemeThemeCategory", new SqlParameter("@themeId", int.Parse(themeId)), new SqlParameter("@categoryId", categoryId));
            if (Convert.ToInt32(rows.Rows[0]["inserted"]) == 0)
            {
                throw new ConstraintException("Theme " + themeId + " is in category " + categoryId + " already.");
            }
        }

        /// <summary>
        /// Sets the theme's place in the category (putting it there if it is not).
        /// </summary>
        public void UpdateThemeThemeCategory(string themeId, long categoryId, short sortOrder)
        {
            Execute("UpdateThemeThemeCategory", new SqlParameter("@themeId", int.Parse(themeId)), new SqlParameter("@categoryId", categoryId),
                new SqlParameter("@sortOrder", sortOrder));
        }

        /// <summary>
        /// Sets the theme's status (W, R, P); false when there is no such theme.
        /// </summary>
        public bool UpdateThemeStatus(string themeId, string status)
        {
            DataTable rows = Execute("UpdateThemeStatus", new SqlParameter("@id", int.Parse(themeId)), new SqlParameter("@status", status));
            return Convert.ToInt32(rows.Rows[0]["found"]) > 0;
        }

        /// <summary>
        /// The published backers (the backs of cards): &lt;Backers&gt;&lt;Backer id="" name="" clientTypeID="" thumbnail=""/&gt;...
        /// </summary>
        internal string GetBackersXML()
        {
            return new XElement("Backers", Execute("GetBackers").Rows.Cast<DataRow>().Select(row => new XElement("Backer", new XAttribute("id", row["id"]),
                new XAttribute("name", row["name"]), new XAttribute("clientTypeID", row["clientTypeID"]), new XAttribute("thumbnail", row["clientThumbnail"] as string ?? ""))))
                .ToString();
        }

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
