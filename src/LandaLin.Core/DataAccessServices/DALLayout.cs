using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using LandaLin.Core.Helpers;
using LandaLin.Core.Schemas.Layouts;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The layout catalogue: page layouts (wells and captions) in categories, and the design system's (MDS) layouts of
    /// each product sub type, which go from W (work in progress) through R (review) to P (published).
    /// </summary>
    public class DALLayout : DALBaseDataAccessService
    {
        private static readonly XmlSerializer layoutsSerializer = new XmlSerializer(typeof(LayoutsTypeLayout[]), new XmlRootAttribute("Layouts"));

        private LayoutsTypeLayout[] Layouts(object clientTypeID, object layoutCategoryPK, bool includeDetails)
        {
            return Execute("GetLayouts", new SqlParameter("@clientTypeID", clientTypeID), new SqlParameter("@layoutCategoryPK", layoutCategoryPK))
                .Rows.Cast<DataRow>().Select(row => new LayoutsTypeLayout
                {
                    id = (string)row["id"],
                    clientTypeID = (int)row["clientTypeID"],
                    applyTo = (string)row["applyTo"],
                    categories = row["categories"] as string,
                    GraphicItems = includeDetails ? Execute("GetLayoutWells", new SqlParameter("@layoutPK", row["id"])).Rows.Cast<DataRow>()
                        .Select(w => new LayoutsTypeLayoutGraphicItem
                        {
                            pageIndex = (int)w["pageIndex"], positionX = (float)w["layoutX"], positionY = (float)w["layoutY"],
                            width = (float)w["layoutWidth"], height = (float)w["layoutHeight"], rotation = (float)w["layoutRotation"],
                            whiteBorder = Convert.ToInt32(w["whiteBorder"]), shadow = Convert.ToInt32(w["shadow"]), maskShape = w["maskShape"] as string,
                        }).ToArray() : null,
                    CaptionItems = includeDetails ? Execute("GetLayoutCaptions", new SqlParameter("@layoutPK", row["id"])).Rows.Cast<DataRow>()
                        .Select(c => new LayoutsTypeLayoutCaptionItem
                        {
                            pageIndex = (int)c["captionIndex"], captionLocationX = (float)c["captionLocationX"], captionLocationY = (float)c["captionLocationY"],
                            captionWidth = (float)c["captionWidth"], captionHeight = (float)c["captionHeight"], captionFontName = (string)c["fontPK"],
                            captionFontSize = (float)c["fontSize"], captionFontColor = (string)c["fontColor"],
                            captionJustification = (string)c["captionJustification"], captionFontStyle = (string)c["fontStyle"],
                        }).ToArray() : null,
                }).ToArray();
        }

        /// <summary>
        /// The page layouts of a client type (layoutType) and category (layoutID), either empty for any, with their wells
        /// and captions when includeDetails: &lt;Layouts&gt;&lt;TypeLayout id="" clientTypeID="" applyTo="" categories=""&gt;...
        /// Layouts have no names, so the language changes nothing.
        /// </summary>
        public string GetAvailableLayoutsXML(string language, string layoutType, string layoutID, bool includeDetails)
        {
            return ToXml(layoutsSerializer, Layouts(IntOrNull(layoutType), IntOrNull(layoutID), includeDetails));
        }

        /// <summary>
        /// The layout categories of a client type (all with -1), named in the language, with the number of their layouts;
        /// includeEmpty keeps those with none: &lt;LayoutCategories&gt;&lt;LayoutCategory id="" parentID="" clientTypeID="" name="" layouts=""/&gt;...
        /// </summary>
        public string GetAvailableLayoutCategoriesXML(string language, int clientTypeID, bool includeEmpty)
        {
            return new XElement("LayoutCategories",
                Execute("GetLayoutCategories", new SqlParameter("@clientTypeID", clientTypeID), new SqlParameter("@language", language)).Rows.Cast<DataRow>()
                    .Where(row => includeEmpty || Convert.ToInt32(row["layouts"]) > 0)
                    .Select(row => new XElement("LayoutCategory", new XAttribute("id", row["id"]), new XAttribute("parentID", row["parentID"] as int? ?? -1),
                        new XAttribute("clientTypeID", row["clientTypeID"]), new XAttribute("name", row["name"] as string ?? ""), new XAttribute("layouts", row["layouts"]))))
                .ToString();
        }

        /// <summary>
        /// MDS layouts as &lt;Layouts&gt; of their XML, each marked with its id, type, status, clientTypeId, name and category.
        /// </summary>
        private string MDSLayoutsXML(object type, object category, object status)
        {
            return new XElement("Layouts", Execute("GetMDSLayouts", new SqlParameter("@type", type), new SqlParameter("@category", category),
                new SqlParameter("@status", status)).Rows.Cast<DataRow>().Select(row =>
                {
                    XElement layout = XElement.Parse((string)row["layoutXml"]);
                    layout.SetAttributeValue("id", row["id"]);
                    layout.SetAttributeValue("type", row["type"]);
                    layout.SetAttributeValue("status", row["status"]);
                    layout.SetAttributeValue("clientTypeId", row["clientTypeId"]);
                    layout.SetAttributeValue("name", row["name"] as string ?? "");
                    layout.SetAttributeValue("category", row["category"] as int? ?? -1);
                    layout.SetAttributeValue("isCategoryDefault", row["isCategoryDefault"]);
                    return layout;
                })).ToString();
        }

        /// <summary>
        /// The MDS layouts of a product sub type (type) and category (id), either empty for any; only the published ones
        /// with publishedOnly. Their names are the designers', whatever the language.
        /// </summary>
        public string GetAvailableMDSLayoutsXML(string language, string type, string id, bool publishedOnly)
        {
            return MDSLayoutsXML(IntOrNull(type), IntOrNull(id), publishedOnly ? "P" : (object)DBNull.Value);
        }

        /// <summary>
        /// The published MDS layouts of a product sub type, or all of them with all.
        /// </summary>
        public string GetMDSTypeLayoutsXML(int type, bool all)
        {
            return MDSLayoutsXML(type, DBNull.Value, all ? (object)DBNull.Value : "P");
        }

        private bool SaveMDSLayout(string id, bool isNew, int type, int clientTypeId, string layoutXml, string authorId, int category, int subcategory,
            string newSubcategory, string name, int makeCategoryDefault)
        {
            XElement layout = XElement.Parse(layoutXml);
            layout.SetAttributeValue("id", id);
            DataTable rows = Execute("SaveMDSLayout", new SqlParameter("@id", id), new SqlParameter("@isNew", isNew), new SqlParameter("@type", type),
                new SqlParameter("@clientTypeId", clientTypeId), new SqlParameter("@layoutXml", layout.ToString(SaveOptions.DisableFormatting)),
                DBHelper.NewParameter("@authorId", authorId, true),
                new SqlParameter("@category", category < 0 ? (object)DBNull.Value : category), new SqlParameter("@subcategory", subcategory < 0 ? (object)DBNull.Value : subcategory),
                DBHelper.NewParameter("@newSubcategory", newSubcategory, true), DBHelper.NewParameter("@name", name, true),
                new SqlParameter("@makeCategoryDefault", makeCategoryDefault != 0));
            return Convert.ToInt32(rows.Rows[0]["found"]) > 0;
        }

        /// <summary>
        /// A new MDS layout (work in progress) from the designer's XML, which must be well formed; gives its id. A new sub
        /// category goes under the category; makeCategoryDefault makes it the category's default layout.
        /// </summary>
        public string InsertMDSTypeLayout(int type, int clientTypeId, string layoutXml, string authorId, int category, int subcategory,
            string newSubcategory, string name, int makeCategoryDefault)
        {
            string id = Guid.NewGuid().ToString("N");
            SaveMDSLayout(id, true, type, clientTypeId, layoutXml, authorId, category, subcategory, newSubcategory, name, makeCategoryDefault);
            return id;
        }

        /// <summary>
        /// Replaces an MDS layout's XML and details; false when there is no such layout.
        /// </summary>
        public bool UpdateMDSTypeLayout(string id, string type, string clientTypeId, string layoutXml, string authorId, int category, int subcategory,
            string newSubcategory, string name, int makeCategoryDefault)
        {
            return SaveMDSLayout(id.Replace("-", ""), false, int.Parse(type), int.Parse(clientTypeId), layoutXml, authorId, category, subcategory,
                newSubcategory, name, makeCategoryDefault);
        }

        /// <summary>
        /// Sets an MDS layout's status (W, R, P); false when there is no such layout of the type and client type.
        /// </summary>
        public bool UpdateMDSTypeLayoutStatus(string id, string type, string clientTypeId, string status)
        {
            DataTable rows = Execute("UpdateMDSLayoutStatus", new SqlParameter("@id", id), new SqlParameter("@type", int.Parse(type)),
                new SqlParameter("@clientTypeId", int.Parse(clientTypeId)), new SqlParameter("@status", status));
            return Convert.ToInt32(rows.Rows[0]["found"]) > 0;
        }

        /// <summary>
        /// Brings the page layouts that have no MDS layout yet into the design system: an MDS layout of the same id (work in
        /// progress, no sub type) whose XML is the layout's &lt;TypeLayout&gt;; false when one could not be converted.
        /// </summary>
        public bool ConvertMDSLayouts(string language)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(LayoutsTypeLayout));
                foreach (DataRow row in Execute("GetLayoutsToConvert").Rows)
                {
                    LayoutsTypeLayout layout = Layouts(row["clientTypeID"], DBNull.Value, true).First(l => l.id == (string)row["id"]);
                    SaveMDSLayout(layout.id, true, 0, layout.clientTypeID, ToXml(serializer, layout), (string)row["author"], row["category"] as int? ?? -1, -1, null,
                        layout.applyTo, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Logger.SystemEventLog.WriteException(Settings.ServerProductVersion, ex);
                return false;
            }
        }

        /// <summary>
        /// The numbers of MDS layouts in review by client type: &lt;LayoutReviewCounts&gt;&lt;Count clientTypeId=""&gt;n&lt;/Count&gt;...
        /// </summary>
        public XElement GetLayoutReviewCounts()
        {
            return StatusCounts("LayoutReviewCounts", "layouts", "R");
        }

        internal XElement StatusCounts(string name, string kind, string status)
        {
            return new XElement(name, Execute("GetStatusCounts", new SqlParameter("@status", status)).Rows.Cast<DataRow>()
                .Where(row => (string)row["kind"] == kind)
                .Select(row => new XElement("Count", new XAttribute("clientTypeId", row["clientTypeId"]), row["count"])));
        }

        /// <summary>
        /// The MDS layouts in work: &lt;LayoutWorkInProgress&gt;&lt;Layout id="" type="" clientTypeId="" name="" authorId=""/&gt;...
        /// </summary>
        public XElement GetLayoutWorkInProgress()
        {
            return new XElement("LayoutWorkInProgress", Execute("GetMDSLayouts", new SqlParameter("@type", DBNull.Value),
                new SqlParameter("@category", DBNull.Value), new SqlParameter("@status", "W")).Rows.Cast<DataRow>()
                .Select(row => new XElement("Layout", new XAttribute("id", row["id"]), new XAttribute("type", row["type"]),
                    new XAttribute("clientTypeId", row["clientTypeId"]), new XAttribute("name", row["name"] as string ?? ""),
                    new XAttribute("authorId", row["authorId"] as string ?? ""))));
        }

        /// <summary>
        /// The decorative page corners: &lt;Corners&gt;&lt;Corner id="" name="" image=""/&gt;...
        /// </summary>
        internal string GetCornersXML()
        {
            return new XElement("Corners", Execute("GetCorners").Rows.Cast<DataRow>().Select(row =>
                new XElement("Corner", new XAttribute("id", row["id"]), new XAttribute("name", row["name"]), new XAttribute("image", row["image"])))).ToString();
        }
    }
}
