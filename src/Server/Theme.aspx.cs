/*
 * Serves available themes as XML filtered by theme ID and the ThemeID value, cached per language
 * for the refreshTime setting. Page_Load builds a cache key from both values and refetches through
 * DALThemes when the cached timestamp is missing or stale. It writes the XML with the current time
 * as Last-Modified.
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
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core;
using LandaLin.Core.Schemas;
using Core.Helpers;

/// <summary>
/// Handles the retrieval Available Theme information.
/// </summary>
public partial class Theme : System.Web.UI.Page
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
            string themeID      = Request["ID"];
            string language        = Request["lang"];
            string accountOID      = (string)Session["AccountOID"];
            // The ThemeID request value is passed on as isoCode and defaults to an asterisk when
            // absent or empty.
            string isoCode = string.IsNullOrEmpty(Request["ThemeID"]) ? "*" : Request["ThemeID"];
            // Minutes before a refetch; int.Parse throws on a missing or non-numeric setting.
            int    refreshTime     = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            // The key joins the two values without a separator: ID 3, no ThemeID and lang de give
            // themes_3*_de, and a missing ID gives themes_*_de.
            DateTime dtCachedTimestamp = (ServerDataCache.Instance.AppValues[this.GetThemeTimestampKey(themeID + isoCode, language)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[this.GetThemeTimestampKey(themeID + isoCode, language)] : DateTime.MinValue;
            TimeSpan ts;

            ts = System.DateTime.Now.Subtract(dtCachedTimestamp);

            string cThemesXML;
            if (ts.TotalMinutes > refreshTime)
            {
                DALThemes dalThemes = new DALThemes();

                // lang defaults to en for the fetch only; the cache key keeps the raw, possibly
                // null, value.
                cThemesXML = dalThemes.GetAvailableThemesXML(language ?? "en", themeID, isoCode);

                // The timestamp is written before the data here, under keys from the two helpers
                // below.
                ServerDataCache.Instance.AppValues[this.GetThemeTimestampKey(themeID + isoCode, language)] = DateTime.Now;
                ServerDataCache.Instance.AppValues[this.GetThemeKey(themeID + isoCode, language)] = cThemesXML;
            }
            else
            {
                cThemesXML = (string)ServerDataCache.Instance.AppValues[this.GetThemeKey(themeID + isoCode, language)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(cThemesXML);
            Response.End();
        }
        
    }

    private string GetThemeTimestampKey(string id, string lang)
    {
        return GetThemeKey(id, lang) + "_timestamp";
    }

    private string GetThemeKey(string id, string lang)
    {
        return "themes_" + id + "_" + lang;
    }
}
