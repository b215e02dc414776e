namespace LandaLin.Core {
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Drawing.Drawing2D;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using DataAccessServices;
    using Logger;
    using Objects;
    using Enum = System.Enum;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif

    public partial class TransferAccount : System.Web.UI.Page {
        private readonly IAccountService accountService;

        private Guid _installationID = Guid.Empty;
        private AccountToken accountTokenUnEncrypted = null;
        private string newFirstName = "";
        private string newLastName = "";
        private string oldEmailAddress = "";
        private string newEmailAddress = "";
        private string tempToken = "";
        private string relationship = string.Empty;
        private string resultXML = string.Empty;

        public TransferAccount() {
            accountService = new AccountService();
        }

        protected void Page_Load(object sender, EventArgs e) {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
            try {
                if (!IsValidPostFormat()) {
                    return;
                }

                var request = new TransferAccountRequest {
                    AccountID = accountTokenUnEncrypted.token.accountID,
                    NewEmailAddress = newEmailAddress,
                    NewFirstName = newFirstName,
                    NewLastName = newLastName,
                    TempToken = tempToken,
                    OldEmailAddress = oldEmailAddress
                };

                var response = accountService.TransferAccountRequest(request);
                var sb = new StringBuilder();

                if (!response.Success) {
                    sb.AppendFormat("TransferAccount of account {0} refused: {1}", request.AccountID, response.ResponseCode);
                    Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", sb.ToString(), System.Diagnostics.EventLogEntryType.Error, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                }

                resultXML = ReturnCodesHelper.BuildResultXML((ReturnCodes)Enum.Parse(typeof(ReturnCodes), response.ResponseCode.ToString()));
            }
            catch (Exception ex) {
                try {
                    Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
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

                if (Request.Params["token"] != null) {
                    newFirstName = Request.Params["newFirstName"].ToString().Trim();
                    newLastName = Request.Params["newLastName"].ToString().Trim();
                    oldEmailAddress = Request.Params["oldEmailAddress"].ToString().Trim();
                    newEmailAddress = Request.Params["newEmailAddress"].ToString().Trim();
                    tempToken = Request.Params["token"].ToString().Trim();
                }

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
