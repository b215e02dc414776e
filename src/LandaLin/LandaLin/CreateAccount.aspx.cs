namespace LandaLin.Core
{
	using Logger;
using System;
using System.Drawing.Drawing2D;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using LandaLin.Core.Helpers;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
using System.Web.UI.WebControls.WebParts;

    public partial class CreateAccount : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack) 
            {
                string installationID = Request["installationID"];
                string email = Request["email"];
                string password = Request["password"];
                string tempToken = Request["tempToken"];
                string firstName = Request["firstName"];
                string lastName = Request["lastName"];
                
                int? brandId = null;
                
                string zipCode = (Request["zipcode"] != null && Request["zipcode"] != string.Empty) ? Request["zipcode"] : null; //zipcode is an optional parameter;
                
                int emailSignup = 1;
                try
                {
                    emailSignup = (Request["emailSignup"] != null && Request["emailSignup"] != string.Empty) ? Int32.Parse(Request["emailSignup"]) : 1; //emailSignup is an optional parameter;
                }
                catch (Exception) {
                    emailSignup = 1;
                }

                byte productID = 0;
                try
                {
                    productID = byte.Parse(Request["initialProduct"]);
                }
                catch (Exception)
                {
                    productID = 0;
                }
                
                string remoteIp = Request.UserHostAddress;
                string siteId = Request["siteID"]; 
                
                int? roleId = null;
                int roleValue;
                if (Int32.TryParse(Request["whatIsYourRole"], out roleValue)) {
                    roleId = roleValue;
                }

                string createSource = null;

                if (Request.UrlReferrer != null)
                {
                    var source = new AccountSourceHelper().GetAccountSource(Request.UrlReferrer);
                    
                    if (source != null)
                    {
                        createSource = source.ToString();
                    }
                }

                string resultXML = "";
                bool serverResult = false;
                try 
                {
                    if (!String.IsNullOrEmpty(Request["brandID"]))
                    {
                        brandId = int.Parse(Request["brandID"]);
                    }

                    Guid installationGuid = new Guid(installationID);
                    DataAccessServices.DALAccount dalAccount = new DataAccessServices.DALAccount();
                    serverResult = dalAccount.RegisterNewAccount(email, password, installationGuid, siteId, emailSignup, tempToken, firstName, lastName, zipCode, productID, roleId, createSource, brandId, ref resultXML);
                }
                catch (Exception ex)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(resultXML);

                if (serverResult)
                {
                    AppCookieManager.SetAppCookies(System.Xml.Linq.XElement.Parse(resultXML).Element("accountID").Value, firstName, lastName, email, true);
                }

                Response.End();
            }
            else 
            {
                Response.Clear();
                Response.End();
            }
        }
        
        private string GetProductTimestampKey(string id, string lang)
        {
            return this.GetProductKey(id, lang) + "_timestamp";
        }

        private string GetProductKey(string id, string lang)
        {
            return "products_" + id + "_" + lang;
        }
    }
}
