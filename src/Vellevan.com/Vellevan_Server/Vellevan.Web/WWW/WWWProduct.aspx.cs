/*
 * Serves the list of available products as XML for a language, defaulting to "en". The XML is
 * cached in ServerDataCache under per-language keys and refreshed from DALProduct once the stored
 * timestamp is older than the refreshTime app setting in minutes. A postback gets an empty
 * response.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using Core.Helpers;

public class WWWProduct : System.Web.UI.Page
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
            if (string.IsNullOrEmpty(lang))
                lang = "en";

            // A missing or non-numeric setting makes int.Parse throw.
            int refreshTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            // With no timestamp, MinValue makes the age huge, so the first request always loads.
            DateTime timeStamp = ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] : DateTime.MinValue;
            String xmlResult;
            TimeSpan ts = DateTime.Now.Subtract(timeStamp);

            // With refreshTime 10, a cache written 4 minutes ago is served, while one written 11
            // minutes ago is reloaded.
            if (ts.TotalMinutes > refreshTime)
            {
                DALProduct d = new DALProduct();
                xmlResult = d.GetAvailableWWWProductsXML(lang ?? "en");

                ServerDataCache.Instance.AppValues[GetProductKey(lang)] = xmlResult;
                ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] = DateTime.Now;
            }
            else
            {
                xmlResult = (string)ServerDataCache.Instance.AppValues[GetProductKey(lang)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(xmlResult);
            Response.End();
        }
    }

    /// <summary>
    /// For "en" the keys are "products_en" and "products_en_timestamp".
    /// </summary>
    private string GetProductTimestampKey(string lang)
    {
        return GetProductKey(lang) + "_timestamp";
    }

    private string GetProductKey(string lang)
    {
        return "products_" + lang;
    }
}
