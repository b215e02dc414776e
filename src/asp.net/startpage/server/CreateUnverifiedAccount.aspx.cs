/*
 * Registers an unverified account for an installation on a first (non-postback) request and
 * returns the XML produced by the data layer; postbacks get an empty response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class CreateUnverifiedAccount : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack) 
        {
            // A null or malformed installationID makes new Guid throw; the exception is logged
            // with the raw value and resultXML stays empty.
            string installationID = Request["installationID"];
            string siteID = Request["siteID"];
            bool isTest = false;
            // TryParse leaves isTest false when the parameter is missing or is not boolean text.
            bool.TryParse(Request["isTest"], out isTest);
            string ipAddress = Request.UserHostAddress;
            string resultXML = "";

            try
            {
                Guid installationGuid = new Guid(installationID);
                LandaLin.Core.DataAccessServices.DALAccount dalAccount = new LandaLin.Core.DataAccessServices.DALAccount();
                // resultXML comes only from this out parameter, so the response depends on that
                // XML text and not on the returned boolean.
                bool result = dalAccount.RegisterUnverifiedAccount(installationGuid, ipAddress, siteID, out resultXML, isTest);
            }
            catch (Exception ex)
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Request[\"installationID\"] = " + (installationID != null ? installationID : "null"), ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
            }
            
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(resultXML);
            Response.End();
        }
        else
        {
            Response.Clear();
            Response.End();
        }
    }

    /// <summary>
    /// For id 12 and lang en this yields products_12_en_timestamp.
    /// </summary>
    private string GetProductTimestampKey(string id, string lang)
    {
        return GetProductKey(id, lang) + "_timestamp";
    }

    private string GetProductKey(string id, string lang)
    {
        return "products_" + id + "_" + lang;
    }
}
