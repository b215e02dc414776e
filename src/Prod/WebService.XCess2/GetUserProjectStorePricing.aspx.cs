/*
 * Returns the store pricing XML for a user project of the account behind the request's token.
 * Page_Load counts the call and uses IsValidPostFormat to read the optional projectID and check
 * the token. It then sends the string from DALUserProject.GetUserProjectStorePricing as the
 * response body as it is, without wrapping it in a result element. The success count and the
 * elapsed counter ticks are recorded only when that call returns, and the finally block always
 * writes resultXML.
 */
using System;
using System.Web;
using System.Diagnostics;
using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;

public partial class GetUserProjectStorePricing : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// The data layer receives -1 when the request has no projectID.
    /// </summary>
    private long _projectID = -1;
    private AccountToken accountTokenUnEncrypted = null;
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
            monClass.ProjectGetUserProjectStorePricingCall(); 

            if (!this.IsValidPostFormat())
            {
                try
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "FileUpload.Page_Load: invalid post format: <" + this.Request.RawUrl + ">",
                        EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError);
                    // Replaces any token refusal CheckToken may have written, so all validation
                    // failures return the same generic code.
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
                }
                catch { }

                return;
            }

            DALUserProject daLayer = new DALUserProject();
            string errMessage = string.Empty;

            // The data layer's string becomes the entire response; a thrown exception goes to the
            // catch below instead.
            resultXML = daLayer.GetUserProjectStorePricing(accountTokenUnEncrypted.token.accountID, _projectID);

            monClass.ProjectGetUserProjectStorePricingSuccessCall();
            QueryPerformanceCounter(ref timeEnd);
            // Elapsed time is in performance-counter ticks, not milliseconds.
            monClass.ProjectGetUserProjectStorePricingResponseTime(timeEnd - timeBegin);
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
            _tmp = this.Request.Params["projectID"];

            // The project ID is read before the token is checked. long.Parse throws on non-numeric
            // text, and the catch turns that into an invalid post.
            if (_tmp != null && _tmp != string.Empty)
            {
                _projectID = long.Parse(this.Request.Params["projectID"]);
            }

            // No installation is required: Guid.Empty is passed as the installation ID.
            ReturnCodes ret = TokenHelper.CheckToken(this.Request.Params["token"], Guid.Empty, ref accountTokenUnEncrypted, ref this.resultXML, false);
            if (ret != ReturnCodes.Success)
                return false;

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
}
