/*
 * Serves theme background XML for a string ID and language, cached in ServerDataCache for the
 * number of minutes in the refreshTime app setting. A timestamp key beside each data key decides
 * whether DALThemeBackgrounds is queried again or the stored XML is returned. Both keys are
 * written together on refresh.
 */
using System;
using LandaLin.Core.Utility;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Configuration;
using LandaLin.Core.Schemas;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using Core.Helpers;

/// <summary>
/// Gets ThemeUID BackgroundDir GetThemeBackgroundsByID.
/// .../ThemeBackgrounds.aspx?ID=1011
/// </summary>
public partial class ThemeBackgrounds : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // ID is neither parsed nor defaulted, so a missing ID becomes an empty segment in the
            // cache keys.
            string id = Request["ID"];
            string lang = Request["lang"];

            int refreshMinutes = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            DateTime timestamp = (ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id,lang)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id, lang)] : DateTime.MinValue;
            string result = null;

            TimeSpan s = DateTime.Now.Subtract(timestamp);

            // A first request finds no timestamp and uses DateTime.MinValue, so it always fetches.
            // Later requests fetch again only after more than refreshTime minutes have passed.
            if ((s).TotalMinutes > refreshMinutes)
            {
                DALThemeBackgrounds dalThemeBackground = new DALThemeBackgrounds();
                result = dalThemeBackground.GetAvailableThemesBackgroundsXML(lang ?? "en", id);

                ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id, lang)] = DateTime.Now;
                ServerDataCache.Instance.AppValues[GetThemeBackgroundsKey(id, lang)] = result;
            }
            else
            {
                result = (string)ServerDataCache.Instance.AppValues[GetThemeBackgroundsKey(id,lang)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            // Last-Modified is set to the current time on every response, even when the XML comes
            // from the cache.
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(result);
            Response.End();
        }
    }

    private string GetThemeBackgroundsTimestampKey(string id, string lang)
    {
        return GetThemeBackgroundsKey(id, lang) + "_timestamp";
    }

    private string GetThemeBackgroundsKey(string id, string lang)
    {
        // ID 1011 with lang en gives themeBackgrounds_1011_en, and the timestamp key adds
        // _timestamp to that.
        return "themeBackgrounds_" + id + "_" + lang;
    }
}
