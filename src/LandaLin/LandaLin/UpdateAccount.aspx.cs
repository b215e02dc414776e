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
    using System.Data.SqlClient;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
    using System.Web.UI.WebControls.WebParts;

    public partial class UpdateAccount : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                string installationID = Request["installationID"];
                string oldEmailAddress = Request["oldEmailAddress"];
                string newEmailAddress = Request["newEmailAddress"];
                string firstName = Request["firstName"];
                string lastName = Request["lastName"];
                string token = Request["token"];
                string remoteIp = Request.UserHostAddress;
                string challenge = (Request["clientChallenge"] != null) ? Request["clientChallenge"] : installationID;

                string resultXML = "";
                try
                {
                    Guid installationGuid = new Guid(installationID);
                    DataAccessServices.DALAccount dalAccount = new DataAccessServices.DALAccount();

                    bool serverResult = true;
                    if (oldEmailAddress != null && newEmailAddress != null)
                    {
                        serverResult = dalAccount.AccountChangeEmailAddress(token, oldEmailAddress, newEmailAddress, installationGuid, remoteIp, challenge, ref resultXML);
                    }

                    if (firstName != null && lastName != null && serverResult)
                    {
                        serverResult = dalAccount.AccountChangeName(token, firstName, lastName, installationGuid, remoteIp, challenge, ref resultXML);
                    }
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
