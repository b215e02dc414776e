/*
 * Returns the calling account's project share history within an optional date range as a
 * ReturnCodes result XML. IsValidPostFormat requires the installation ID and a valid token, then
 * reads optional from and to dates. Page_Load passes the account ID and the range to
 * DALUserProject.ShareUserProjectHistory and wraps its XML, or reports the failing code. The
 * counter readings around the call give the response time reported to the monitor.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using LandaLin.Core;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Schemas;
using System.Linq;
using Newtonsoft.Json;

public class UserProjectShareHistory : System.Web.UI.Page
{
    /// <summary>
    /// Required from the request; the token is checked against it.
    /// </summary>
    private Guid _installationID = Guid.Empty;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    private AccountToken accountTokenUnEncrypted = null;

    /// <summary>
    /// With MinValue and MaxValue as defaults, a request without from or to covers all history.
    /// </summary>
    private DateTime fromDate = DateTime.MinValue;
    private DateTime toDate = DateTime.MaxValue;

    private string resultXML = string.Empty;

    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);
    protected void Page_Load(object sender, EventArgs e)
    {
        long start = 0;
        long stop = 0;
        Response.ContentType = "text/xml";
        try
        {
            QueryPerformanceCounter(ref start);
            MonitoringClass monitor = new MonitoringClass();
            monitor.ProjectShareHistoryCall();
            if (!IsValidPostFormat())
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning);
                    // Overwrites any result CheckToken wrote with HandbackToCSApp.
                    resultXML = ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.HandbackToCSApp);
                }
                catch
                {
                }
                return;
            }


            ReturnCodes rc = ReturnCodes.HandbackToCSApp;

            DALUserProject d = new DALUserProject();

            string xmlToReturn = string.Empty;

            // Get the raw data

            xmlToReturn = d.ShareUserProjectHistory(accountTokenUnEncrypted.token.accountID, this.fromDate, this.toDate, ref rc);
            // On failure only the code is returned, and the success counters are skipped.
            if (rc != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(rc);
                return;
            }

            monitor.ProjectShareHistorySuccessCall();

            QueryPerformanceCounter(ref stop);
            monitor.ProjectShareHistoryResponseTime(stop - start);

            // rc is Success here, so the history XML is returned under a success code.
            resultXML = ReturnCodesHelper.BuildResultXML(rc, xmlToReturn);
        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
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

    /// <summary>
    /// Validates in order, stopping at the first problem: installation ID present, token accepted,
    /// then optional dates. A malformed GUID or date throws, is logged and returns false.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            string strVal = string.Empty;
            strVal = Request.Params["installationID"];
            if (strVal == null || strVal == string.Empty)
                return false;

            _installationID = new Guid(Request.Params["installationID"]);
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML, false) != ReturnCodes.Success)
                return false;

            strVal = Request.Params["from"];
            if (strVal != null && strVal != string.Empty)
            {
                // DateTime.Parse uses the server's current culture, so the accepted date formats
                // follow that culture.
                fromDate = DateTime.Parse(strVal);
            }

            strVal = Request.Params["to"];

            if (strVal != null && strVal != string.Empty)
            {
                toDate = DateTime.Parse(strVal);
            }

            return true;

        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
            catch
            {
            }
            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
