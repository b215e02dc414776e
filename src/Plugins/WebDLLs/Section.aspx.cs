/*
 * Serves section XML for one section ID and language, cached in ServerDataCache for the number of
 * minutes in the refreshTime app setting. A timestamp key sits beside each data key. DALSection is
 * queried only when that timestamp is too old, and then the XML and the time are stored together.
 * The stored time also sets the Last-Modified header.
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
/// Gets Section
/// .../Section.aspx?ID=2027
/// 
/// where int ID is a chosen section number.
/// </summary>
public partial class Section : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // A missing or empty ID becomes -1, and a non-numeric ID makes int.Parse throw.
            int id = (Request["ID"] != null && Request["ID"] != string.Empty) ? int.Parse(Request["ID"]) : -1;
            string lang = Request["lang"];

            int refreshMinutes = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            DateTime timestamp = (ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)] : DateTime.MinValue;
            string result = "";

            TimeSpan s = DateTime.Now.Subtract(timestamp);

            // With refreshTime 5, an entry fetched 3 minutes ago is reused. A first request finds
            // no timestamp, so it uses DateTime.MinValue and always fetches.
            if ((s).TotalMinutes > refreshMinutes)
            {
                DALSection dalSection = new DALSection();
                result = dalSection.GetAvailableSectionsXML(lang ?? "en", id);

                ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)] = DateTime.Now;
                ServerDataCache.Instance.AppValues[GetSectionKey(id, lang)] = result;
            }
            else
            {
                result = (string)ServerDataCache.Instance.AppValues[GetSectionKey(id, lang)];
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)]);
            Response.Write(result);
            Response.End();
        }
    }

    private string GetSectionTimestampKey(int id, string lang)
    {
        return GetSectionKey(id, lang) + "_timestamp";
    }

    private string GetSectionKey(int id, string lang)
    {
        // ID 2027 with lang fr gives sections_2027_fr. The key takes lang as given, so a request
        // with no lang and one with lang en are cached separately.
        return "sections_" + id + "_" + lang;
    }
}
