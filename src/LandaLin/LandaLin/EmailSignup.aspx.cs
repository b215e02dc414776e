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
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
using System.Web.UI.WebControls.WebParts;

    public partial class EmailSignup : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                String installationID = Request["installationID"];
                String remoteIp = Request.UserHostAddress;
                String emailAddress = Request["emailAddress"];
                String token = Request["token"];
                String resultXML = "<ServiceResult><Result>" + ((int)ReturnCodes.GENERIC_ERROR).ToString() + "</Result></ServiceResult>";
                try
                {
                    Guid installationGuid = new Guid(installationID);
                    DataAccessServices.DALAccount dalAccount = new DataAccessServices.DALAccount();
                    bool serverResult = dalAccount.EmailSignup(token, installationGuid, remoteIp, emailAddress, ref resultXML);
                }
                catch (Exception ex)
                {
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
