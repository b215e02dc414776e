/*
 * Handles account login on a first (non-postback) request. It passes the credentials, token,
 * client challenge and optional brand to the data layer and returns the resulting XML. When
 * cookies=true, it instead sets app cookies on success and returns the same result as JSONP.
 * Postbacks get an empty response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Newtonsoft.Json;

public class LoginAccount : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack) 
        {
            string installationID = Request["installationID"];
            string email = Request["email"];
            string password = Request["password"];
            string token = Request["token"];
            string ipAddress = Request.UserHostAddress;
            // A missing clientChallenge becomes an empty string; persist accepts "on", the default
            // checkbox value, or "true".
            string clientChallenge = Request["clientChallenge"] != null ? Request["clientChallenge"] : string.Empty;
            bool isJsonRequest = Request["cookies"] == "true" ? true : false;
            bool persist = Request["persist"] == "on" || Request["persist"] == "true" ? true : false;
            int? brandID = null;

            string resultXML = "";
            LandaLin.Core.Objects.Account account = null;
            string accountID = null;
            bool result = false;

            try
            {
                if (!string.IsNullOrEmpty(Request["brandID"]))
                {
                    // brandID stays null when absent; a non-numeric value throws and yields a
                    // GenericSystemError result.
                    brandID = int.Parse(Request["brandID"]);
                }

                Guid installationGuid = new Guid(installationID);
                LandaLin.Core.DataAccessServices.DALAccount dalAccount = new LandaLin.Core.DataAccessServices.DALAccount();
                // resultXML, account and accountID come from these out parameters; result decides
                // whether cookies are set.
                result = dalAccount.AccountLogin(email, password, installationGuid, ipAddress, token, clientChallenge, brandID,
                    out resultXML, out account, out accountID, persist);
            }
            catch (Exception ex)
            {
                // A failure, such as a malformed installationID, replaces the XML with a generic
                // error so the JSON branch still has XML to parse.
                resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.GenericSystemError);
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
            }
            
            Response.Clear();

            if (isJsonRequest)
            {
                if (result)
                {
                    LandaLin.Core.Helpers.AppCookieManager.SetAppCookies(accountID, account.FirstName, account.LastName, account.EmailAddress, persist);
                }

                // JSONP framing: the callback name is JavaScript-string encoded and wraps the
                // result, so callback=cb yields cb({...});.
                Response.Write(HttpUtility.JavaScriptStringEncode(Request["callback"]));
                Response.Write("(");
                XElement xml = XElement.Parse(resultXML);
                // With omitRootObject true the root element name is dropped, so
                // <result><code>0</code></result> becomes {"code":"0"}.
                string resultJson = JsonConvert.SerializeXNode(xml, Newtonsoft.Json.Formatting.None, true);
                Response.Write(resultJson);
                Response.Write(");");
                Response.End();
            }
            else
            {
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(resultXML);
                Response.End();
            }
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
