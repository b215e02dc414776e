namespace LandaLin.Core
{
    using Logger;
    using System;
    using System.Diagnostics;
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
    using LandaLin.Core.Objects;

    public partial class RemoveAccountShoppingCartItem : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        private Guid _installationID = Guid.Empty;
        private AccountToken accountTokenUnEncrypted = null;
        private string resultXML = string.Empty;
        private bool allProjectItems = false;
        private byte? shoppingCartTypeID = null;
        private long _id = -1;
        
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        protected void Page_Load(object sender, EventArgs e)
        {
            long PerfTimerStart = 0;
            long PerfTimerFinish = 0;

            Response.ContentType = "text/xml";
            try
            {
                QueryPerformanceCounter(ref PerfTimerStart);
                MonitoringClass mc = new MonitoringClass(); mc.AccountShoppingCartRemoveItemCall();


                //check params
                if (!this.IsValidPostFormat())
                {

                    try
                    {
                        LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                    }
                    catch
                    {
                    }
                    return;
                }

                ShoppingCartItem sci = new ShoppingCartItem();
                if (sci.RemoveShoppingCartItemByPK(accountTokenUnEncrypted.token.accountID, this._id, this.allProjectItems, shoppingCartTypeID))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
                }
                else
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                }

                mc.AccountShoppingCartRemoveItemSuccessCall();
                QueryPerformanceCounter(ref PerfTimerFinish);
                mc.AccountShoppingCartRemoveItemResponseTime((PerfTimerFinish - PerfTimerStart));//finish timer
            }
            catch (Exception ex)
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                }
                catch
                {
                }
            }
            finally
            {


                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }
        }


        private bool IsValidPostFormat()
        {
            try
            {
                string tempString = string.Empty;
                tempString = Request.Params["installationID"];
                if ((tempString == null) || (tempString == string.Empty)) return false;
                _installationID = new Guid(Request.Params["installationID"]);

                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML) != ReturnCodes.SUCCESS)
                    return false;

                tempString = Request.Params["id"];
                if ((tempString == null) || (tempString == string.Empty))
                {
                    return false;
                }
                _id = Int64.Parse(Request.Params["id"]);

                tempString = Request.Params["project"];
                if ((tempString != null) && (tempString != string.Empty))
                {
                    this.allProjectItems = (tempString == "1") ? true : false;
                }

                this.shoppingCartTypeID = Helpers.FrameworkHelper.TryParse<byte>(Request.Params["shoppingCartTypeID"]);

                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }
                catch
                {
                }
                return false;
            }
        }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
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
        private void InitializeComponent()
        {

        }
        #endregion
    }
}
