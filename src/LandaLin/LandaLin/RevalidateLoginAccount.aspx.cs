namespace LandaLin.Core.dbAccessServices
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
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
    using System.Web.UI.WebControls.WebParts;

    public partial class RevalidateLoginAccount : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack) 
            {
                string installationID = Request["installationID"];
                string tokenData = Request["token"];
                string remoteIp = Request.UserHostAddress;
                string challenge = (Request["clientChallenge"] != null) ? Request["clientChallenge"] : installationID;
                
                string resultXML = "";
                try 
                {
                    Guid installationGuid = new Guid(installationID);
                    DataAccessServices.DALAccount dalAccount = new DataAccessServices.DALAccount();
                    bool serverResult = dalAccount.RevalidateAccountLogin(installationGuid, remoteIp, tokenData, challenge, ref resultXML);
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
    }
}
