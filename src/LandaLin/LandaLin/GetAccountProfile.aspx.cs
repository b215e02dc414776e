namespace LandaLin.Core {
    using Logger;
    using System;
    using System.Drawing.Drawing2D;
    using System.Runtime.InteropServices;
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
    using LandaLin.Core.DataAccessServices;

    public partial class GetAccountProfile : System.Web.UI.Page {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        private AccountToken accountTokenUnEncrypted = null;
        private string resultXML = string.Empty;

        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        protected void Page_Load(object sender, EventArgs e) {
            long PerfTimerStart = 0;
            long PerfTimerFinish = 0;

            Response.ContentType = "text/xml";
            try {
                QueryPerformanceCounter(ref PerfTimerStart);
                MonitoringClass mc = new MonitoringClass(); mc.AccountProfileCall();

                if (!IsValidPostFormat()) {
                    try {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                    }
                    catch {

                    }
                    return;
                }

                DALAccount dalAccount = new DALAccount();
                resultXML = dalAccount.GetAccountProfile(new Guid(accountTokenUnEncrypted.token.accountID));

                mc.AccountProfileSuccessCall();
                QueryPerformanceCounter(ref PerfTimerFinish);
                mc.AccountProfileResponseTime((PerfTimerFinish - PerfTimerStart));//finish timer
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
                if (TokenHelper.CheckToken(Request.Params["token"], Guid.Empty, ref accountTokenUnEncrypted, ref resultXML) != ReturnCodes.SUCCESS)
                    return false;
                return true;
            }
            catch (Exception ex) {
                try {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }
                catch {

                }
                return false;
            }
        }



        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {

        }
        #endregion
    }
}
