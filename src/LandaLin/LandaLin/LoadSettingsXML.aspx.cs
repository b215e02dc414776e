namespace LandaLin.Core 
{
    using Logger;
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Data.SqlClient;
    using global::Core.Helpers;
    using LandaLin.Core.Objects;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif

    public partial class LoadSettingsXML : System.Web.UI.Page 
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/xml";
            if (CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
            {
                Response.Filter = new System.IO.Compression.GZipStream(Response.Filter, System.IO.Compression.CompressionMode.Compress);
                Response.AppendHeader("Content-Encoding", "gzip");
            }
            
            String xmlData = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
            try
            {
                String token = Request["token"] ?? Request["tokenData"];
                String settingsName = Request["settingsName"];
                if (String.IsNullOrEmpty(settingsName) || String.IsNullOrEmpty(token))
                {
                    xmlData = ReturnCodesHelper.BuildResultXML(ReturnCodes.INCORRECT_REQUEST_PARAMETERS);
                    return;
                }                

                AccountToken accountToken = Account.GetDecryptedToken(token);
                if (accountToken == null)
                {
                    xmlData =ReturnCodesHelper.BuildResultXML(ReturnCodes.BAD_ACCOUNT_TOKEN);
                    return;
                }

                XmlSettings xmlResult;
                switch (settingsName)
                {
                    case "CalendarDays": xmlResult = new CalendarDays(accountToken.token.accountID);
                        break;
                    case "VellevanPreferences":xmlResult = new VellevanPreferences(accountToken.token.accountID);
                        break;
                    default: return;                        
                }

                if (!xmlResult.LoadXML())
                {
                    xmlData = ReturnCodesHelper.BuildResultXML(ReturnCodes.XML_SETTINGS_DB_ERROR);
                    return;
                }
                xmlData = xmlResult.XmlString;
            }
            catch (Exception ex)
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
            }
            finally
            {
                Response.Write(xmlData);
                Response.End();
            }
        }
    }
}
