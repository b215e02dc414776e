/*
 * Creates a new theme from an uploaded XML file plus form fields, links it to categories, and
 * returns the new theme's id and path inside a ServiceResult XML document. The theme is inserted
 * first through DALThemes.InsertTheme, and the key it returns is the id used for every category
 * link that follows. When no categories are given, the theme is linked to the first category found
 * with no parent, if one exists. Failures are logged to the system event log and then mapped to a
 * numeric Result code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using LandaLin.Core.DBContext;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Logger;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;

namespace Server.Services.Themes
{
    public partial class AddTheme : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] sValidRequestMethods = { "GET", "POST" };

            if (sValidRequestMethods.Contains(Request.HttpMethod))
            {
                XElement result = new XElement("ServiceResult");

                AccountToken token = null;

                string accountToken = Request["token"];
                string productTypeId = Request["productTypeId"];

                string productSubTypeId = Request["productSubTypeId"];
                string categories = Request["categories"];
                string designerName = Request["designerName"];
                string editorName = Request["editorName"];
                string tags = Request["tags"];
                string lowResThumbnail = Request["lowresThumbnail"];
                string highResThumbnail = Request["highresThumbnail"];
                string xmlString = "";

                try
                {
                    // The theme XML comes from the file field "xml". It is decompressed when the
                    // request's Content-Encoding is "gzip" and is decoded as UTF-8.
                    HttpPostedFile themePostedFile = Request.Files["xml"];

                    if (themePostedFile != null)
                    {
                        byte[] bytes = new byte[themePostedFile.ContentLength];
                        themePostedFile.InputStream.Read(bytes, 0, bytes.Length);
                        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                        xmlString = (Request.Headers["Content-Encoding"] == "gzip") ? encoding.GetString(Core.Helpers.CompressHelper.GZipDecompress(bytes)) : encoding.GetString(bytes);
                    }

                    #region Parameter Validation

                    if (string.IsNullOrEmpty(accountToken))
                        throw new ArgumentException("A required argument is missing.", "token");
                    // A missing file leaves xmlString as "", so it is rejected here under the name
                    // "xml".
                    if (string.IsNullOrEmpty(xmlString))
                        throw new ArgumentException("A required argument is missing.", "xml");
                    if (string.IsNullOrEmpty(productTypeId))
                        throw new ArgumentException("A required argument is missing.", "productTypeId");
                    // A missing subtype is stored as -1 rather than rejected.
                    if (string.IsNullOrEmpty(productSubTypeId))
                        productSubTypeId = "-1";

                    token = Account.GetDecryptedToken(accountToken);
                    if ((token == null) || (token.token.accountID == null))
                        throw new InvalidDataException("The submitted account token is invalid.");

                    SpecialOpsFlags specialOps = (SpecialOpsFlags)token.token.specialOps;

                    // Theme creation requires the ThemeManagement flag rather than MDSManagement.
                    if (!specialOps.HasFlag(SpecialOpsFlags.ThemeManagement))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    #endregion

                    DALThemes themeService = new DALThemes();
                    // productTypeId and productSubTypeId are parsed here with int.Parse. A
                    // non-numeric value throws FormatException (Result -1) before anything is
                    // inserted.
                    KeyValuePair<string, string> themeIdAndPath = themeService.InsertTheme(xmlString, int.Parse(productTypeId), int.Parse(productSubTypeId), designerName, editorName, tags, lowResThumbnail, highResThumbnail);


                    // Each comma-separated entry is parsed and linked in turn, so "3,7" creates
                    // two links. An entry that is not a number, such as the empty piece in "3,,7",
                    // throws after the theme and any earlier links already exist, and the response
                    // reports -1.
                    if (!string.IsNullOrEmpty(categories))
                    {
                        string[] categoryIds = categories.Split(',');
                        foreach (string categoryId in categoryIds)
                        {
                            themeService.InsertThemeThemeCategory(themeIdAndPath.Key, int.Parse(categoryId));
                        }
                    }
                    else
                    {
                        // catId stays -1 when no parentless category exists, and then no link is
                        // made.
                        long catId = -1;
                        // The data context is disposed as soon as the lookup finishes, before the
                        // link is inserted.
                        using (var entities = LandaLinDataContext.GetInstance())
                        {
                            var category = entities.MDSThemeCategories.FirstOrDefault(c => c.parentCategory == null);
                            if (category != null)
                                catId = category.pk;
                        }
                        if (catId > 0)
                            themeService.InsertThemeThemeCategory(themeIdAndPath.Key, catId);
                    }

                    result.Add(new XElement("Result", "0"));
                    // On success, Message holds the child elements id and path rather than text.
                    result.Add(new XElement("Message", new XElement("id", themeIdAndPath.Key), new XElement("path", themeIdAndPath.Value)));
                }
                catch (Exception eEx)
                {
                    // Every failure is logged as a warning, with the inner exception's message
                    // appended when there is one, before the result code is chosen.
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", eEx.Message + "Inner exception: " + (eEx.InnerException != null ? eEx.InnerException.Message : string.Empty), EventLogEntryType.Warning, LandaLin.Core.LogEvent.VellevanServerError, 0);

                    // The mapping compares exact types: -1005 for an invalid token, -1401 for a
                    // missing flag, -1104 for XmlException, and -1 for everything else.
                    if (eEx.GetType() == typeof(InvalidDataException))
                        result.Add(new XElement("Result", "-1005"));
                    else if (eEx.GetType() == typeof(UnauthorizedAccessException))
                        result.Add(new XElement("Result", "-1401"));
                    else if (eEx.GetType() == typeof(XmlException))
                        result.Add(new XElement("Result", "-1104"));
                    else
                        result.Add(new XElement("Result", "-1"));

                    result.Add(new XElement("Message", eEx.Message));
                }

                // Clear drops any buffered page output, so the XML is the only body, and End stops
                // further processing.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result.ToString());
                Response.End();
            }
        }
    }
}
