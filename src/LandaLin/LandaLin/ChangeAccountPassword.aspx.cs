namespace LandaLin.Core {
    using Logger;
    using System;
    using System.Drawing.Drawing2D;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Xml.Linq;
    using System.Data.SqlClient;
    using Newtonsoft.Json;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
    using System.Web.UI.WebControls.WebParts;

    public partial class ChangeAccountPassword : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                string installationID = Request["installationID"];
                string email = Request["email"];
                string oldPassword = Request["oldpassword"];
                string newPassword = Request["newpassword"];
                string challenge = (Request["clientChallenge"] != null) ? Request["clientChallenge"] : installationID;
                string format = (Request["responseFormat"] != null) ? Request["responseFormat"] : "xml";
                string remoteIp = Request.UserHostAddress;

                int? brandId = null;

                string resultXML = "";
                try
                {
                    if (Request["brandID"] != null && Request["brandID"] != "0")
                    {
                        brandId = int.Parse(Request["brandID"]);
                    }

                    Guid installationGuid = new Guid(installationID);
                    DataAccessServices.DALAccount dalAccount = new DataAccessServices.DALAccount();
                    bool serverResult = dalAccount.AccountChangePassword(email, oldPassword, newPassword, installationGuid, remoteIp, challenge, ref resultXML, brandId);
                }
                catch (Exception ex)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }

                Response.Clear();
                var response = resultXML;
                Response.ContentType = "text/xml";
                if (format == "json")
                {
                    var doc = XElement.Parse(resultXML);
                    response = JsonConvert.SerializeXNode(doc, Formatting.None, true);
                    Response.ContentType = "application/json";
                }
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(response);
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
