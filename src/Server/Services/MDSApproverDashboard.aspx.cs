/*
 * Returns the pending review counts for themes and layouts as one ServiceResult XML document,
 * appending the element from DALThemes first and then the one from DALLayout.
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
using LandaLin.Core.DataAccessServices;

namespace Server.Services
{
    public partial class MDSApproverDashboard : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string[] allowedHttpMethods = { "GET", "POST" };
            if (!allowedHttpMethods.Contains(Request.HttpMethod)) return;

            XElement returnMDS = new XElement("ServiceResult");

            try
            {
                DALThemes objDalThemes = new DALThemes();
                DALLayout objDalLayouts = new DALLayout();

                // Get Counts!
                returnMDS.Add(objDalThemes.GetThemeReviewCounts());
                // If this call throws after the theme counts were added, the response holds those
                // counts alongside the Result -1 and Message elements.
                returnMDS.Add(objDalLayouts.GetLayoutReviewCounts());
            }
            catch (Exception ex)
            {
                // Errors use the literal -1 rather than a ReturnCodes value.
                returnMDS.Add(new XElement("Result", "-1"));
                returnMDS.Add(new XElement("Message", ex.Message));
            }


            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(returnMDS.ToString());
            Response.End();
        }
    }
}
