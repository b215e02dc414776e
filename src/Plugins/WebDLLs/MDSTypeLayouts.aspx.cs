/*
 * Answers a GET with an XML list of layouts for one type, and only on the first load (not on
 * postback). The query value "type" is parsed to an integer, "all" is turned into a flag, and both
 * are passed to DALLayout.GetMDSTypeLayoutsXML. The returned string is written as the whole
 * text/xml response.
 */
using System;
using LandaLin.Core.Utility;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;

/// <summary>
/// Gets MDS SubLayout.
/// .../MDSTypeLayouts.aspx?type=1&all=1
/// </summary>

public partial class MDSTypeLayouts : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            string type = Request["type"];
            string all = Request["all"];

            string result = null;

            // Only the exact value "1" selects all layouts. Any other value, or no value, becomes
            // "false", which Boolean.Parse reads back at the DAL call.
            if (all == "1")
            {
                all = "true";
            }
            else
            {
                all = "false";
            }

            int typeID;
            if (!int.TryParse(type, out typeID)) typeID = -1; // no type: no layouts

            DALLayout dalLayout = new DALLayout();

            result = dalLayout.GetMDSTypeLayoutsXML(typeID, Boolean.Parse(all));

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(result);
            // Ending the response here stops the page from adding its own markup after the XML.
            Response.End();
        }
    }
}
