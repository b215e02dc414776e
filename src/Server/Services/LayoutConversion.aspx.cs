/*
 * Asks the layout data layer to convert the stored layouts for the language in the lang parameter,
 * and answers with a one-element XML result of Success or Fail.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;

namespace Server.Services
{
    public partial class LayoutConversion : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                String langStr = Request["lang"];
                string result = "";
                DALLayout objLayout = new DALLayout();

                // With no lang, the response body is empty rather than a Fail result.
                if (!String.IsNullOrEmpty(langStr))
                {
                    if (objLayout.ConvertMDSLayouts(langStr))
                    {
                        result = "<Result>Success</Result>";

                    }
                    else
                    {
                        result = "<Result>Fail</Result>";
                    }

                }


                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result);
                Response.End();
            }
        }
    }
}
