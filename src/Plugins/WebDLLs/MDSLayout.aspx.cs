/*
 * Returns MDS layout XML fetched from DALLayout on every request, with no caching. A missing ID or
 * TYPE becomes an empty string, and a missing lang becomes "en".
 */
using System;
using LandaLin.Core.Utility;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using LandaLin.Core.Schemas;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;

/// <summary>
/// Gets MDS SubLayout-
/// .../MDSLayout.aspx?ID=2004&type=-1
/// </summary>
public partial class MDSLayout : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            string id = Request["ID"]; if (id == null) id = String.Empty;

            string type = Request["TYPE"];
            if (type == null)
                type = String.Empty;

			string lang = Request["lang"];

            string result = null; 

            DALLayout dalLayout = new DALLayout();
			result = dalLayout.GetAvailableMDSLayoutsXML(lang ?? "en", type, id, true);

            // Clearing and then ending the response keeps page markup out of the XML body.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(result);
            Response.End();
        }
    }
}
