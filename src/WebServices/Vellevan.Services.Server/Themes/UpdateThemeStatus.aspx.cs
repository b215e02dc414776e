/*
 * Sets a theme's status through DALThemes.UpdateThemeStatus, using the id and status fields. It
 * reports the outcome as a ServiceResult XML document.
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
using LandaLin.Core.Objects;

namespace Server.Services.Themes
{
    public partial class UpdateThemeStatus : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] sValidRequestMethods = { "GET", "POST" };

            if (sValidRequestMethods.Contains(Request.HttpMethod))
            {
                XElement result = new XElement("ServiceResult");

                string themeId = Request["id"];
                string themeStatus = Request["status"];

                try
                {
                    #region Parameter Validation

                    // Both fields are required, and an empty one is reported as Result -1 under
                    // its parameter name.
                    if (string.IsNullOrEmpty(themeId))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(themeStatus))
                        throw new ArgumentException("A required argument is missing.", "status");


                    #endregion
                    LandaLin.Core.DataAccessServices.DALThemes themeService = new LandaLin.Core.DataAccessServices.DALThemes();
                    bool wasUpdatedSuccessfully = themeService.UpdateThemeStatus(themeId, themeStatus);
                    // A false result from the data layer is treated as an unknown theme id.
                    if (!wasUpdatedSuccessfully)
                        throw new ArgumentException("There is no such theme.", "id");

                    result.Add(new XElement("Result", "0"));
                }
                catch (Exception eEx)
                {
                    // Every failure, whatever its type, gives Result -1 with the exception
                    // message, so this page never returns -1005 or -1401.
                    result.Add(new XElement("Result", "-1"));
                    result.Add(new XElement("Message", eEx.Message));
                }

                // Clear drops any buffered page output, and End stops the page after the XML is
                // written.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result.ToString());
                Response.End();
            }
        }
    }
}
