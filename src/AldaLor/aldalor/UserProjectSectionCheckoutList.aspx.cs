using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using LandaLin.Core;
using Logger = LandaLin.Core.Logger.Logger;
using ReturnCodesHelper = LandaLin.Core.ReturnCodesHelper;
using FilesHelper = LandaLin.Core.FilesHelper;
using DALUserProject = LandaLin.Core.DataAccessServices.DALUserProject;

/// <summary>
/// Summary description for UserProjectSectionCheckoutList.
/// </summary>
public class UserProjectSectionCheckoutList : System.Web.UI.Page
{
    //The installation id, a pointer for files and folders.  Assigned when a user logs in.
    private String _installationID = String.Empty;

    //Holds the account object for a user if login was successful.
    private AccountToken accountTokenUnEncrypted = null;

    //Post objects
    private long projectID;
	
    /// <summary>
    /// Whatever this holds when the finally block of Page_Load runs is sent as the whole reply.
    /// </summary>
    private String resultXML = String.Empty;

    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// Returns raw performance counter ticks; the difference is passed to metrics in counter units,
    /// not milliseconds.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    protected void Page_Load(object sender, System.EventArgs e)
    {
        long StartTicks = 0;
        long EndTicks = 0;

        // Set the content type.
        Response.ContentType = "text/xml";

        //Put user code to initialize the page here
        try
        {
            QueryPerformanceCounter(ref StartTicks);
            MonitoringClass metrics = new MonitoringClass();
            // Counted before validation, so rejected requests are counted as calls too.
            metrics.ProjectSectionCheckoutListCall();

            // The generic error always replaces resultXML here, so a result written by a refusing
            // CheckToken is dropped.
            if (IsValidPostFormat() == false)
            {
                //Let's see if the condition is something we want to know about.
                try
                {
                    //Record the event to the error log
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, LandaLin.Core.Constant.VellevanServerEventCategory);

                    //send a message back to the software
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnErrorGeneric);
                }
                catch
                {
                }
                return;
            }

            //new servers
            DALUserProject objDALUserProject = new DALUserProject();
            // The DAL's string is sent unchanged as the reply; no status is checked, so success is
            // recorded whatever it holds.
            resultXML = objDALUserProject.UserProjectSectionCheckoutList(accountTokenUnEncrypted.token.accountID, projectID, _installationID);

            metrics.ProjectSectionCheckoutListSuccessCall();

            QueryPerformanceCounter(ref EndTicks);
            metrics.ProjectSectionCheckoutListResponseTime(EndTicks - StartTicks);
        }
        catch (System.Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                        ex, LogEvent.VellevanServerError, LandaLin.Core.Constant.VellevanServerEventCategory);
                //ReturnErrorGeneric
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnErrorGeneric);
            }
            catch
            {
            }
        }
        finally
        {
            //return message back to customer
            Response.Clear();
            // Response.Clear also resets the headers, so the content type has to be set again
            // after it.
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            // Being in finally, Response.End runs after the early return above as well, so
            // resultXML is always written.
            Response.End();

        }

    }

    private bool IsValidPostFormat()
    {
        try
        {
            String TempValue = String.Empty;

            //installationID
            TempValue = Request.Params["installationID"];
            // A missing or empty value fails before parsing; a malformed one makes new Guid throw,
            // and the catch returns false.
            if ((TempValue == null) || (TempValue == String.Empty))
            {
                return false;
            }
            //else
            _installationID = new Guid(Request.Params["installationID"]).ToString("N");

            //get token
            if ((TokenHelper.CheckToken(Request.Params["token"], new Guid(_installationID), ref accountTokenUnEncrypted, ref resultXML, false)) != ReturnCodes.ReturnOk)
                return false;

            //projectID
            TempValue = Request.Params["projectID"];
            // long.Parse throws on non-digits or on values past the long range, such as
            // "9223372036854775808", and the catch turns that into false.
            if ((TempValue == null) || (TempValue == String.Empty))
            {
                return false;
            }
            //else
            projectID = long.Parse(TempValue);

            return true;
        }
        catch (System.Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version " + LandaLin.Core.Constant.VellevanServerVersion,
                        ex, LogEvent.VellevanServerError, LandaLin.Core.Constant.VellevanServerEventCategory);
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
