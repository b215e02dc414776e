/*
 * Handles a GET or POST request that stores a new layout for a type. It reads the token, type and
 * client type id from the request and takes the layout text from an uploaded file part. The token
 * is decrypted, and its special-ops flags must include MDS access before
 * DALLayout.InsertMDSTypeLayout is called with everything. Every outcome is written back as a
 * ServiceResult XML document holding a Result code and a Message, with exceptions mapped to codes
 * in the catch block.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.DBContext;
using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.Utility;

namespace Server.Services
{
    public partial class MDSAddTypeLayout : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] allowedHttpMethods = { "GET", "POST" };
            // Any other verb returns before a ServiceResult is built or written.
            if (!allowedHttpMethods.Contains(Request.HttpMethod)) return;

            XElement returnMDS = new XElement("ServiceResult");
            AccountToken accountTokenUnEncrypted = null;

            // required
            // get args
            string token = Request["token"];
            string type = Request["type"];
            string clientTypeId = Request["clientTypeId"];
            string authorId = Request["authorId"];

            // optional
            string layout = "";
            // A missing category or subcategory becomes -1 and a missing makecategorydefault
            // becomes 0, and these defaults are passed to the insert unchanged.
            int category = string.IsNullOrEmpty(Request["category"]) ? -1 : Convert.ToInt32(Request["category"]);
            int subcategory = string.IsNullOrEmpty(Request["subcategory"]) ? -1 : Convert.ToInt32(Request["subcategory"]);
            string newSubcategory = string.IsNullOrEmpty(Request["newSubcategory"]) ? null : Request["newSubcategory"];
            string productSubTypeName = Request["name"];
            int makeCategoryDefault = string.IsNullOrEmpty(Request["makecategorydefault"]) ? 0 : Convert.ToInt32(Request["makecategorydefault"]);

            // The layout comes only from this uploaded file part; if it is absent, layout stays
            // empty and the required-argument check below rejects the request.
            HttpPostedFile layoutFile = Request.Files["layout"];

            if (layoutFile != null)
            {
                byte[] buffer = new byte[layoutFile.ContentLength];
                layoutFile.InputStream.Read(buffer, 0, buffer.Length);

                UTF8Encoding enc = new UTF8Encoding();

                var contentEncoding = Request.Headers["Content-Encoding"];

                // The body is gzip-decompressed only when the Content-Encoding header is exactly
                // "gzip"; either way the bytes are decoded as UTF-8.
                layout = contentEncoding == "gzip" ? enc.GetString(Core.Helpers.CompressHelper.GZipDecompress(buffer)) : enc.GetString(buffer);
                // Strips every leading and trailing double quote, so a quoted payload such as
                // "<L/>" is stored as <L/>.
                layout = layout.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' });
            }

            try
            {
                // Each missing argument throws ArgumentException, which the catch maps to
                // UNSUCCESSFUL with the argument name in the message; authorId is not checked.
                if (string.IsNullOrEmpty(token))
                {
                    throw new ArgumentException("A required argument is missing.", "token");
                }

                if (string.IsNullOrEmpty(type))
                {
                    throw new ArgumentException("A required argument is missing.", "type");
                }

                if (string.IsNullOrEmpty(clientTypeId))
                {
                    throw new ArgumentException("A required argument is missing.", "clientTypeId");
                }

                if (string.IsNullOrEmpty(layout))
                {
                    throw new ArgumentException("A required argument is missing.", "layout");
                }

                accountTokenUnEncrypted = LandaLin.Core.Objects.Account.GetDecryptedToken(token);

                // InvalidDataException is thrown here so the catch reports UNAUTHORIZED for a
                // token that does not decrypt or carries no account id.
                if (accountTokenUnEncrypted == null || accountTokenUnEncrypted.token.accountID == null)
                {
                    throw new InvalidDataException("The submitted account token is invalid.");
                }


                // check if mds is activated for this account
                SpecialOpsFlags flags = (SpecialOpsFlags)accountTokenUnEncrypted.token.specialOps;

                // The AccessMdsForAllViewsAndFeatures bit must be set in the token's specialOps;
                // otherwise the catch reports NOT_AVAILABLE.
                if (!(flags.HasFlag(SpecialOpsFlags.AccessMdsForAllViewsAndFeatures)))
                {
                    // mds isn't enabled
                    throw new UnauthorizedAccessException("The client account does not have access to this service.");
                }

                // go
                LandaLin.Core.DataAccessServices.DALLayout objMDS = new LandaLin.Core.DataAccessServices.DALLayout();

                // type and clientTypeId are parsed inside the try, so non-numeric values end as
                // UNSUCCESSFUL; the string returned by the insert becomes the Message.
                string result = objMDS.InsertMDSTypeLayout(int.Parse(type), int.Parse(clientTypeId), layout, authorId, category, subcategory, newSubcategory, productSubTypeName, makeCategoryDefault);

                // Result 0 marks success.
                returnMDS.Add(new XElement("Result", 0));
                returnMDS.Add(new XElement("Message", result));
            }
            catch (Exception ex)
            {
                // The exact type is compared, so a subclass of these exceptions falls through to
                // UNSUCCESSFUL.
                if (ex.GetType() == typeof(InvalidDataException))
                {
                    returnMDS.Add(new XElement("Result", (int)ReturnCodes.UNAUTHORIZED));
                }
                else if (ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    returnMDS.Add(new XElement("Result", (int)ReturnCodes.NOT_AVAILABLE));
                }
                else
                {
                    returnMDS.Add(new XElement("Result", (int)ReturnCodes.UNSUCCESSFUL));
                }

                returnMDS.Add(new XElement("Message", ex.Message));
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(returnMDS.ToString());
            Response.End();
        }
    }
}
