/*
 * Serves the layout category list for a language as XML, cached for the refreshTime setting.
 * Page_Load refetches through DALLayout when the cached timestamp is missing or stale and stores
 * the XML and timestamp under paired keys. It writes the XML with the stored timestamp as
 * Last-Modified. Postbacks write nothing.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using LandaLin.Core.Logger;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;
using Core.Helpers;


/// <summary>
/// Handles the retrieval Layout Category information.
/// </summary>
public partial class LayoutCategories : System.Web.UI.Page
{
    /// <summary>
    /// Main entry point for the application.
    /// </summary>
    /// <param name="sender">Not used but must be present.</param>
    /// <param name="e">Click event arguments.</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        // Every request uses the same All entry per language; this value only shapes the cache
        // key, not the fetch.
        string parentLayoutCategoryID = "All";

        if (!this.IsPostBack)
        {
            string language              = Request["lang"];
            // Minutes before a cached entry is refetched; int.Parse throws if the setting is
            // missing or not numeric.
            int    refreshTime           = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            DateTime dtCachedTimestamp;
            TimeSpan ts;

            // With no timestamp yet, the elapsed time from DateTime.MinValue exceeds any
            // refreshTime and forces a fetch.
            dtCachedTimestamp = (ServerDataCache.Instance.AppValues[this.GetLayoutCategoryTimestampKey(parentLayoutCategoryID, language)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[this.GetLayoutCategoryTimestampKey(parentLayoutCategoryID, language)] : DateTime.MinValue;

            ts = DateTime.Now.Subtract(dtCachedTimestamp);

            string cLayoutCategoriesXML;
            if (ts.TotalMinutes > refreshTime)
            {
                DALLayout dal               = new DALLayout();

                // A null language fetches en but is cached under a key ending in an underscore,
                // separate from an explicit en entry.
                cLayoutCategoriesXML = dal.GetAvailableLayoutCategoriesXML(language != null ? language : "en", -1, true);

                ServerDataCache.Instance.AppValues[this.GetLayoutCategoryKey(parentLayoutCategoryID, language)]          = cLayoutCategoriesXML;
                ServerDataCache.Instance.AppValues[this.GetLayoutCategoryTimestampKey(parentLayoutCategoryID, language)] = DateTime.Now;
            }
            else
            {            
                cLayoutCategoriesXML = (string)ServerDataCache.Instance.AppValues[this.GetLayoutCategoryKey(parentLayoutCategoryID, language)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            // The timestamp is present here because a stale or missing one was just written above.
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[this.GetLayoutCategoryTimestampKey(parentLayoutCategoryID, language)]);
            Response.Write(cLayoutCategoriesXML);
            Response.End();
        }
    }

    private string GetLayoutCategoryTimestampKey(string id, string lang)
    {
        return GetLayoutCategoryKey(id, lang) + "_timestamp";
    }

    /// <summary>
    /// Example: lang de gives layoutCategories_All_de, and the timestamp key appends _timestamp.
    /// </summary>
    private string GetLayoutCategoryKey(string id, string lang)
    {
        return "layoutCategories_" + id + "_" + lang;
    }
}
