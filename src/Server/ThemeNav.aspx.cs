/*
 * Returns theme navigation XML for the ID and lang query values. The result is cached in
 * ServerDataCache.Instance.AppValues as an XML entry plus a timestamp entry, both keyed by ID and
 * language. When the timestamp is older than the refreshTime setting in minutes, the XML is
 * reloaded through DALThemeNav and both entries are rewritten; otherwise the cached XML is served.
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
using System.Xml.Serialization;
using LandaLin.Core.Schemas;
using LandaLin.Core.Utility;
using Core.Helpers;


/// <summary>
/// Handles the retrieval Theme Navigation information.
/// </summary>
public partial class ThemeNav : System.Web.UI.Page
{
    /// <summary>
    /// Main entry point for the application.
    /// </summary>
    /// <param name="sender">Not used but must be present.</param>
    /// <param name="e">Click event arguments.</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        if (!this.IsPostBack)
        {
            string themeNavID      = Request["ID"];
            string language        = Request["lang"];
            string accountOID      = (string)Session["AccountOID"];

            bool doIncludeBGDetails = false;
            // A missing or unparsable value leaves the flag false.
            bool.TryParse(Request["doIncludeBGDetails"], out doIncludeBGDetails);

            // int.Parse throws if the refreshTime setting is absent or not a whole number.
            int refreshTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            // When no timestamp is stored, MinValue is used, which makes the elapsed time enormous
            // and forces a load on the first request for each key.
            DateTime dtCachedTimestamp = (ServerDataCache.Instance.AppValues[this.GetThemeNavTimestampKey(themeNavID, language)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[this.GetThemeNavTimestampKey(themeNavID, language)] : DateTime.MinValue;
            TimeSpan ts;

            ts = System.DateTime.Now.Subtract(dtCachedTimestamp);

            string cThemeNavXML;
            // Example: refreshTime 10 and cached at 12:00. A request at 12:05 reads the cache, and
            // one at 12:11 reloads. At exactly ten minutes the cache is still used because the
            // test is strictly greater.
            if (ts.TotalMinutes > refreshTime)
            {
                DALThemeNav dalThemeNav = new DALThemeNav();

                // Only the query defaults language to "en". The cache keys use the raw value, so a
                // missing lang yields keys such as "themenav_5_".
                cThemeNavXML = dalThemeNav.GetAvailableThemesNavXML(language  ?? "en", themeNavID, doIncludeBGDetails);

                ServerDataCache.Instance.AppValues[this.GetThemeNavTimestampKey(themeNavID, language)] = DateTime.Now;
                ServerDataCache.Instance.AppValues[this.GetThemeNavKey(themeNavID, language)]          = cThemeNavXML;
            }
            else
            {            
                cThemeNavXML = (string)ServerDataCache.Instance.AppValues[this.GetThemeNavKey(themeNavID, language)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(cThemeNavXML);
            Response.End();
        }
    }

    private string GetThemeNavTimestampKey(string id, string lang)
    {
        return GetThemeNavKey(id, lang) + "_timestamp";
    }

    private string GetThemeNavKey(string id, string lang)
    {
        // Example: id "5" and lang "fr" give "themenav_5_fr", with timestamp key
        // "themenav_5_fr_timestamp".
        return "themenav_" + id + "_" + lang;
    }
}
