/*
 * Returns the shopping cart items of the account behind the request's token as XML, optionally
 * limited to a date range and a cart type. Page_Load counts the call through MonitoringClass and
 * runs IsValidPostFormat, which checks the installation ID and token and parses the from/to dates
 * into fields. It then loads the items through ShoppingCartItem.GetShoppingCart and wraps them in
 * a CartItems element. The success count and the elapsed counter ticks are recorded only when that
 * whole path completes, and every outcome is written by the finally block.
 */
using System;
using System.Web;
using System.Text;
using System.Collections;
using System.Diagnostics;
using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;

public partial class GetAccountShoppingCart : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    private Guid _installationID = Guid.Empty;
    private AccountToken accountTokenUnEncrypted = null;

    /// <summary>
    /// MinValue and MaxValue mark a bound that was not supplied; Page_Load turns them into null
    /// before querying.
    /// </summary>
    private DateTime fromDate = DateTime.MinValue;
    private DateTime toDate = DateTime.MaxValue;

    private string resultXML = string.Empty;

    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks);

    protected void Page_Load(object sender, EventArgs e)
    {
        Int64 timeBegin = 0;
        Int64 timeEnd = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref timeBegin);
            MonitoringClass monClass = new MonitoringClass();
            // Counted before validation, so rejected requests are included in the call count.
            monClass.AccountShoppingCartCall(); 

            if (!this.IsValidPostFormat())
            {
                try
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "FileUpload.Page_Load: invalid post format: <" + this.Request.RawUrl + ">",
                        EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError);
                    // Overwrites any token refusal CheckToken placed in resultXML with the generic
                    // failure code.
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
                }
                catch { }

                return;
            }

            ShoppingCartItem currentShoppingCart = new ShoppingCartItem();
            // The cart type is optional; its parsed value is handed to the query as a nullable
            // byte alongside the date bounds.
            byte? shoppingCartTypeID = FrameworkHelper.TryParse<byte>(Request.Params["shoppingCartTypeID"]);

            // An unset bound is sent as null. With only from given, toDate is still MaxValue and
            // the upper bound goes in as null.
            System.Collections.ArrayList shoppingCartFromDB = currentShoppingCart.GetShoppingCart(accountTokenUnEncrypted.token.accountID,
                fromDate == DateTime.MinValue ? (DateTime?)null : fromDate, toDate == DateTime.MaxValue ? (DateTime?)null : toDate, shoppingCartTypeID);

            // Format the XML data.
            StringBuilder sb = new StringBuilder();
            sb.Append("<CartItems>");

            // A null list still yields an empty CartItems element with OK status.
            if (shoppingCartFromDB != null)
            {
                foreach (ShoppingCartItem item in shoppingCartFromDB)
                {
                    // Each item becomes one self-closing Item element with cartID, clientID and
                    // quantity attributes, in list order.
                    sb.Append("<Item ");
                    sb.Append("cartID=\"");
                    sb.Append(item.PK);
                    sb.Append("\" ");
                    sb.Append("clientID=\"");
                    sb.Append(item.UserProjectClientID);
                    sb.Append("\" ");
                    sb.Append("quantity=\"");
                    sb.Append(item.Quantity);
                    sb.Append("\" ");
                    sb.Append(" />");
                }
            }
            sb.Append("</CartItems>");
            this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK, sb.ToString());

            monClass.AccountShoppingCartSuccessCall();
            QueryPerformanceCounter(ref timeEnd);
            // The difference is in performance-counter ticks, whose rate depends on the machine.
            monClass.AccountShoppingCartResponseTime(timeEnd - timeBegin);
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)EventId.EvdalinServerGeneralError);
                this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
            }
            catch { }
        }
        finally
        {
            this.Response.Clear();
            this.Response.ContentType = "text/xml";
            this.Response.Write(resultXML);
            this.Response.End();
        }
    }

    private bool IsValidPostFormat()
    {
        try
        {
            string _tmp = string.Empty;
            _tmp = this.Request.Params["installationID"];
            // installationID is required. new Guid below throws on a malformed value, and the
            // catch turns that into false.
            if (_tmp == null || _tmp == string.Empty)
                return false;

            this._installationID = new Guid(this.Request.Params["installationID"]);

            ReturnCodes ret = TokenHelper.CheckToken(this.Request.Params["token"], this._installationID, ref accountTokenUnEncrypted, ref this.resultXML, false);
            if (ret != ReturnCodes.Success)
                return false;

            _tmp = this.Request.Params["from"];
            if (_tmp != null && _tmp != string.Empty)
            {
                // DateTime.Parse uses the server's current culture and throws on text it cannot
                // read, which makes the whole request invalid.
                this.fromDate = DateTime.Parse(_tmp);
            }

            _tmp = this.Request.Params["to"];
            if (_tmp != null && _tmp != string.Empty)
            {
                this.toDate = DateTime.Parse(_tmp);
            }

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)EventId.EvdalinServerGeneralError);
            }
            catch { }

            return false;
        }
    }

    #region Web Form Designer generated code
    protected override void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        // InitializeComponent has an empty body, so only the base Init handling does any work
        // here.
        base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }
    #endregion
}
