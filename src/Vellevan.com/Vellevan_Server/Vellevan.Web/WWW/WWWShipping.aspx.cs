/*
 * Returns the available shipping options as XML for a photo count, a country and an optional state
 * read from the query string. The lookup is delegated to DALShipping, and postbacks get an empty
 * response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using LandaLin.Core;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Schemas;

public class WWWShipping : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack)
        {
            Response.Clear();
            Response.End();
        }
        else
        {
            string lang = Request["lang"];
            // An absent or empty lang defaults to English, so lang is never null by the time of
            // the later ?? fallback.
            if (lang == null || lang == string.Empty)
                lang = "en";
           
            string photoCount = Request["p"];
            string countryId = Request["c"];
            string stateId = Request["s"];

            // Both p and c must be non-empty; otherwise no XML is written and the page renders
            // normally.
            if ((photoCount != null && photoCount != string.Empty) && (countryId != null && countryId != string.Empty))
            {
                // A missing or empty state is replaced by "*" before the lookup.
                if (stateId == null || stateId == string.Empty)
                    stateId = "*";

                string xmlResult = null;
                DALShipping d = new DALShipping();
                xmlResult = d.GetAvailableWWWShippingXML(lang ?? "en", photoCount, countryId, stateId);

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);                
                Response.Write(xmlResult);
                Response.End();
            }
        }
    }
    
}
