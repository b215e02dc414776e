/*
 * Changes the status of an MDS type layout and, when the new status is "P", publishes it for the
 * given version through LayoutHelper.Publish. The request fields are validated first. The caller's
 * token must decrypt and carry the MDSManagement flag. The outcome is returned as a ServiceResult
 * XML document.
 */
using System;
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
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;
using System.IO;

namespace Server.Services.Layouts
{
    public partial class UpdateTypeLayoutStatus : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] sValidRequestMethods = { "GET", "POST" };

            if (sValidRequestMethods.Contains(Request.HttpMethod))
            {
                XElement result = new XElement("ServiceResult");

                AccountToken token = null;

                string accountToken = Request["token"];
                string layoutId = Request["id"];
                string layoutTypeId = Request["type"];

                string clientTypeId = Request["clientTypeId"];
                string layoutStatus = Request["status"];
                string version = Request["version"];


                try
                {
                    #region Parameter Validation

                    if (string.IsNullOrEmpty(accountToken))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(layoutId))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(layoutTypeId))
                        throw new ArgumentException("A required argument is missing.", "type");
                    if (string.IsNullOrEmpty(clientTypeId))
                        throw new ArgumentException("A required argument is missing.", "clientTypeId");
                    if (string.IsNullOrEmpty(layoutStatus))
                        throw new ArgumentException("A required argument is missing.", "status");
                    // version is required only for status "P", because only the publish step uses
                    // it.
                    if (layoutStatus == "P" && string.IsNullOrEmpty(version))
                        throw new ArgumentException("A required argument is missing.", "version");

                    // A token that does not decrypt or has no account id gives
                    // InvalidDataException (-1005). Otherwise specialOps is read as a set of
                    // flags.
                    token = Account.GetDecryptedToken(accountToken);
                    if ((token == null) || (token.token.accountID == null))
                        throw new InvalidDataException("The submitted account token is invalid.");

                    SpecialOpsFlags specialOps = (SpecialOpsFlags)token.token.specialOps;

                    if (!specialOps.HasFlag(SpecialOpsFlags.MDSManagement))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    #endregion

                    DALLayout layoutService = new DALLayout();
                    // Hyphens are removed after validation, so "ab-12-cd" is passed to the data
                    // layer as "ab12cd".
                    layoutId = layoutId.Replace("-", "");
                    bool wasUpdatedSuccessfully = layoutService.UpdateMDSTypeLayoutStatus(layoutId, layoutTypeId, clientTypeId, layoutStatus);

                    // Publishing runs only after the status update reports success. If the update
                    // returns false, nothing is published and the response still reports Result 0.
                    if (wasUpdatedSuccessfully && layoutStatus == "P")
                    {
                        LayoutHelper.Publish(Request, "UpdateTypeLayoutStatus", layoutTypeId, version);
                    }

                    result.Add(new XElement("Result", "0"));
                }
                catch (Exception eEx)
                {
                    // The mapping compares exact types. InvalidDataException gives -1005 and
                    // UnauthorizedAccessException gives -1401. Everything else gives -1, including
                    // exceptions raised during publishing.
                    if (eEx.GetType() == typeof(InvalidDataException))
                        result.Add(new XElement("Result", "-1005"));
                    else if (eEx.GetType() == typeof(UnauthorizedAccessException))
                        result.Add(new XElement("Result", "-1401"));
                    else
                        result.Add(new XElement("Result", "-1"));
                    result.Add(new XElement("Message", eEx.Message));
                }

                // The XML replaces any buffered output, and End halts the page after it.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result.ToString());
                Response.End();
            }
        }
    }
}
