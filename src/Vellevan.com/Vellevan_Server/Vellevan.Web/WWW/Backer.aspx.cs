/*
 * Serves the cached list of backers as XML on a first (non-postback) request, optionally forcing
 * the shared ServerDataCache to reload first. Any exception is logged and answered with an
 * UnknownError result XML instead.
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
using LandaLin.Core.Logger;
using System.Xml.Serialization;
using Core.Helpers;

public class Backer : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack)
        {
            //do nothing
        }
        else
        {
            bool doForceRefresh;
            // TryParse leaves doForceRefresh false when the parameter is missing or not a boolean,
            // so a plain request reads the cache without reloading it.
            Boolean.TryParse(Request["doForceRefresh"], out doForceRefresh);

            try
            {
                if (doForceRefresh)
                {
                    ServerDataCache.Instance.AllBackers_ForceRefresh();
                }

                var result = ServerDataCache.Instance.AllBackersClientXml;

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(result);
            }
            catch (Exception ex)
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
                Response.Clear();
                Response.ContentType = "text/xml";
                // The error reply is stamped with DateTime.MinValue as its last-modified time,
                // where the success path uses the current time.
                Response.Cache.SetLastModified(DateTime.MinValue);
                Response.Write(ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError));
            }

            // Ending the response here, outside the try, stops the page from rendering its own
            // markup after the XML on both paths.
            Response.End();
        }
    }
}
