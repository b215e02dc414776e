/*
 * Serves layout XML filtered by the TYPE, ID and lang query values from a time-limited cache.
 * Page_Load reads the cached entry's timestamp and refetches through DALLayout when it is older
 * than the refreshTime setting. It then writes the XML with that timestamp as Last-Modified.
 * GetLayoutKey and GetLayoutTimestampKey build the two paired cache keys, which are written
 * together on each fetch.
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
using LandaLin.Core.DataAccessServices;

using LandaLin.Core;
using LandaLin.Core.Utility;
using Core.Helpers;

/// <summary>
/// Handles the retrieval Layout category's layout information.
/// </summary>
public partial class Layout : System.Web.UI.Page
{
    /// <summary>
    /// Main entry point for the application.
    /// </summary>
    /// <param name="sender">Not used but must be present.</param>
    /// <param name="e">Click event arguments.</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        // Absent ID and TYPE become empty so GetLayoutKey leaves them out of the key; lang stays
        // null and is replaced by en only for the fetch.
        string     layoutID   = Request["ID"];
        if(layoutID == null)   layoutID = string.Empty;
        string     layoutType = Request["TYPE"];
        if (layoutType == null) layoutType = string.Empty;
        string     language   = Request["lang"];

        if (!this.IsPostBack)
        {
        // Minutes a cached entry stays current; int.Parse throws if the setting is missing or not
        // a number.
        int refreshTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

        // With no timestamp yet, DateTime.MinValue makes the elapsed time far exceed refreshTime,
        // so the layouts are fetched.
        DateTime dtCachedTimestamp = (ServerDataCache.Instance.AppValues[this.GetLayoutTimestampKey(layoutType, layoutID, language)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[this.GetLayoutTimestampKey(layoutType, layoutID, language)] : DateTime.MinValue;
        TimeSpan ts;

        ts = System.DateTime.Now.Subtract(dtCachedTimestamp);

        string cLayoutsXML = null;

            if (ts.TotalMinutes > refreshTime)
            {
                DALLayout dal = new DALLayout();

                cLayoutsXML = dal.GetAvailableLayoutsXML(language !=  null ? language : "en", layoutType, layoutID, true);

                // Data and timestamp are stored under paired keys; the Last-Modified header below
                // reads the timestamp written here.
                ServerDataCache.Instance.AppValues[this.GetLayoutKey(layoutType, layoutID, language)]          = cLayoutsXML;
                ServerDataCache.Instance.AppValues[this.GetLayoutTimestampKey(layoutType, layoutID, language)] = DateTime.Now;
            }
            else
            {            
                cLayoutsXML = (string)ServerDataCache.Instance.AppValues[this.GetLayoutKey(layoutType, layoutID, language)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            // Sends the time the cached entry was fetched, not the current time.
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[this.GetLayoutTimestampKey(layoutType, layoutID, language)]);
            Response.Write(cLayoutsXML);
            Response.End();
        }
    }

    private string GetLayoutTimestampKey(string layoutType, string layoutID, string lang)
    {
        return GetLayoutKey(layoutType, layoutID, lang) + "_timestamp";
    }

    /// <summary>
    /// Example: TYPE A, ID 5 and lang fr give layouts_A_5_fr; with no TYPE, no ID and no lang the
    /// key is layouts_, because a null lang concatenates as empty.
    /// </summary>
    private string GetLayoutKey(string layoutType, string layoutID, string lang)
    {
        string key="layouts";
        if (layoutType != string.Empty) key += "_" + layoutType;
        if(layoutID != string.Empty) key += "_" + layoutID;

        return key + "_" + lang;
    }
}
