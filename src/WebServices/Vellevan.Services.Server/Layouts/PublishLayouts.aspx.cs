/*
 * Publishes layouts on the first, non-postback request, using the type and version from the
 * request. It replies with an XML ServiceResult whose Result is 0 on success, or -1 plus the
 * exception's Message on any failure.
 */
using System;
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

namespace Server.Services.Layouts
{
    public partial class PublishLayouts : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks produce no output, so only the initial request runs the publish.
            if (!IsPostBack)
            {
                XElement result = new XElement("ServiceResult");

                string type = Request["type"];
                string version = Request["version"];

                try
                {
                    #region Parameter Validation

                    // Both parameters must be non-empty. A missing one becomes a -1 result whose
                    // message names the argument.
                    if (string.IsNullOrEmpty(type))
                        throw new ArgumentException("A required argument is missing.", "type");
                    if (string.IsNullOrEmpty(version))
                        throw new ArgumentException("A required argument is missing.", "version");

                    #endregion
                    // Any exception thrown while publishing is caught below and reported in the
                    // XML instead of propagating.
                    LayoutHelper.Publish(Request, "PublishLayouts", type, version);
                    result.Add(new XElement("Result", 0));
                }
                catch (Exception eEx)
                {
                    result.Add(new XElement("Result", -1));
                    result.Add(new XElement("Message", eEx.Message));
                }

                // Clearing first discards any page markup, so the body holds only the XML. End
                // stops the rest of the page lifecycle.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result);
                Response.End();
            }
        }
    }
}
