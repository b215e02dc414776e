/*
 * Handles a GET or POST request that replaces an MDS type layout. It reads the request fields and
 * an uploaded layout file, checks the required fields and the caller's token, and then passes
 * everything to DALLayout.UpdateMDSTypeLayout. Each outcome, success or failure, is written back
 * as a ServiceResult XML document with a numeric Result and, on failure, the exception message.
 * The upload must be decoded before validation, because the layout check tests the decoded text
 * rather than whether a file was sent.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.DBContext;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;
using System.IO;

namespace Server.Services.Layouts
{
    public partial class MDSUpdateTypeLayout : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] sValidRequestMethods = { "GET", "POST" };

            // For any other HTTP method this handler writes no body at all.
            if (sValidRequestMethods.Contains(Request.HttpMethod))
            {
                XElement result = new XElement("ServiceResult");

                AccountToken token = null;

                string accountToken = Request["token"];
                string layoutId = Request["id"];
                string layoutTypeId = Request["type"];

                string clientTypeId = Request["clientTypeId"];
                string layoutXmlString = "";
                string layoutAuthor = Request["authorId"];
                try
                {
                    // Optional numbers default to -1 (category, subcategory) or 0
                    // (makecategorydefault). A non-numeric value throws FormatException here,
                    // before any required field is checked, and is reported as Result -1.
                    int layoutCategory = string.IsNullOrEmpty(Request["category"]) ? -1 : System.Convert.ToInt32(Request["category"]);
                    int layoutSubcategory = string.IsNullOrEmpty(Request["subcategory"]) ? -1 : System.Convert.ToInt32(Request["subcategory"]);
                    // An empty value becomes null, so the data layer receives no new subcategory
                    // name.
                    string layoutNewSubCategory = string.IsNullOrEmpty(Request["newSubcategory"]) ? null : Request["newSubcategory"];
                    string layoutName = Request["name"];
                    int layoutMakeCategoryDefault = string.IsNullOrEmpty(Request["makecategorydefault"]) ? 0 : System.Convert.ToInt32(Request["makecategorydefault"]);

                    HttpPostedFile layoutPostedFile = Request.Files["layout"];

                    if (layoutPostedFile != null)
                    {
                        // The file is read into one buffer sized by ContentLength and decoded as
                        // UTF-8. When the request's Content-Encoding header is exactly "gzip", the
                        // bytes are decompressed first.
                        byte[] bytes = new byte[layoutPostedFile.ContentLength];
                        layoutPostedFile.InputStream.Read(bytes, 0, bytes.Length);
                        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                        layoutXmlString = (Request.Headers["Content-Encoding"] == "gzip") ? encoding.GetString(Core.Helpers.CompressHelper.GZipDecompress(bytes)) : encoding.GetString(bytes);
                    }

                    #region Parameter Validation

                    if (string.IsNullOrEmpty(accountToken))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(layoutId))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(layoutTypeId))
                        throw new ArgumentException("A required argument is missing.", "type");
                    if (string.IsNullOrEmpty(clientTypeId))
                        throw new ArgumentException("A required argument is missing.", "clientTypeId");
                    // A missing file leaves layoutXmlString as "", so it fails here with the
                    // parameter name "layout".
                    if (string.IsNullOrEmpty(layoutXmlString))
                        throw new ArgumentException("A required argument is missing.", "layout");
                    if (string.IsNullOrEmpty(layoutAuthor))
                        throw new ArgumentException("A required argument is missing.", "authorId");

                    // The token must decrypt to an object that carries an account id. Otherwise
                    // InvalidDataException is thrown, which maps to -1005.
                    token = Account.GetDecryptedToken(accountToken);
                    if ((token == null) || (token.token.accountID == null))
                        throw new InvalidDataException("The submitted account token is invalid.");

                    SpecialOpsFlags specialOps = (SpecialOpsFlags)token.token.specialOps;

                    // Only accounts whose specialOps bit mask includes MDSManagement may update
                    // layouts. Others get UnauthorizedAccessException, which maps to -1401.
                    if (!specialOps.HasFlag(SpecialOpsFlags.MDSManagement))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    #endregion

                    DALLayout layoutService = new DALLayout();

                    bool success = layoutService.UpdateMDSTypeLayout(layoutId, layoutTypeId, clientTypeId, layoutXmlString, layoutAuthor, layoutCategory, layoutSubcategory, layoutNewSubCategory, layoutName, layoutMakeCategoryDefault);
                    // A false result from the data layer is reported as an unknown id, giving
                    // Result -1 with this message.
                    if (!success)
                        throw new ArgumentException("There is no such layout.", "id");

                    result.Add(new XElement("Result", "0"));
                }
                catch (Exception eEx)
                {
                    // The mapping compares exact types, so derived exception types and all others
                    // fall through to -1, including the ArgumentException from validation and
                    // FormatException from number parsing.
                    if (eEx.GetType() == typeof(InvalidDataException))
                        result.Add(new XElement("Result", "-1005"));
                    else if (eEx.GetType() == typeof(UnauthorizedAccessException))
                        result.Add(new XElement("Result", "-1401"));
                    else
                        result.Add(new XElement("Result", "-1"));
                    result.Add(new XElement("Message", eEx.Message));
                }

                // Clear discards any output already buffered so the XML is the whole body, and End
                // stops the page once it is written.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result.ToString());
                Response.End();
            }
        }
    }
}
