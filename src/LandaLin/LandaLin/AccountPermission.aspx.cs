namespace LandaLin.Core {
    using Logger;
    using System;
    using System.Drawing.Drawing2D;
    using System.Linq;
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
    using System.Diagnostics;
    using System.Web.UI.WebControls.WebParts;

    public partial class AccountPermission : System.Web.UI.Page {
        private Guid _installationID = Guid.Empty;
        private AccountToken accountTokenUnEncrypted = null;
        private string resultXML = string.Empty;

        protected void Page_Load(object sender, EventArgs e) {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
            try {
                //check params
                if (!this.IsValidPostFormat()) {
                    try {
                        Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "AccountPermission_Load: invalid post format", EventLogEntryType.Warning, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                    }
                    catch {

                    }
                    return;
                }

                string flags = String.Concat("<flags>", accountTokenUnEncrypted.token.specialOps.ToString(), "</flags>");
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, flags);
                return;
            }
            catch (Exception ex) {
                try {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                }
                catch {

                }
            }
            finally {
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }

        }
        private bool IsValidPostFormat() {
            try {
                _installationID = new Guid(Request.Params["installationID"]);
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML) != ReturnCodes.SUCCESS)
                    return false;

                return true;
            }
            catch (Exception ex) {
                try {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }
                catch {

                }

                return false;
            }
        }
    }
}
