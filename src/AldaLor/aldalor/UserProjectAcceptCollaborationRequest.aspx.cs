using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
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
/// Summary description for UserProjectAcceptCollaborationRequest.
/// </summary>
public class UserProjectAcceptCollaborationRequest : System.Web.UI.Page
{
    //The installation id, a pointer for files and folders.  Assigned when a user logs in.
    private Guid _installationID = Guid.Empty;

    //Holds the account object for a user if login was successful.
    private AccountToken accountTokenUnEncrypted = null;

    //Post objects
    private String invitationID;
	
    /// <summary>
    /// Whatever this holds when the finally block of Page_Load runs is sent as the whole reply, so
    /// every early return has to set it first; an empty value sends an empty body.
    /// </summary>
    private String resultXML = String.Empty;

    protected System.Web.UI.HtmlControls.HtmlForm form1;
    /// <summary>
    /// Returns raw performance counter ticks; the difference is passed to metrics as is, in counter
    /// units rather than milliseconds.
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
            metrics.ProjectCollaborationAcceptRequestCall();

            // When CheckToken refuses, it may already have put its own result in resultXML; the
            // generic error is used only when that is still empty.
            if (IsValidPostFormat() == false)
            {
                //Let's see if the condition is something we want to know about.
                try
                {
                    //Record the event to the error log
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version " + LandaLin.Core.Constant.VellevanServerVersion,
                        "UserProjectCollaborationAcceptRequest.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, LandaLin.Core.Constant.VellevanServerEventCategory);

                    //send a message back to the software
                    if (resultXML == String.Empty)
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnErrorGeneric);
                }
                catch
                {
                }
                return;
            }

            // Starts as an error so that only the DAL can report success.
            ReturnCodes nStatus = ReturnCodes.ReturnErrorGeneric;

            //new servers
            DALUserProject objDALUserProject = new DALUserProject();
            long projectID = -1;
            // accountTokenUnEncrypted was filled by CheckToken during validation; the installation
            // id is passed as 32 hex digits with no hyphens.
            objDALUserProject.UserProjectAcceptCollaborationRequest(accountTokenUnEncrypted.token.accountID, invitationID, _installationID.ToString("N"), out projectID, out nStatus);

            if (nStatus != ReturnCodes.ReturnOk)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(nStatus);
                return;
            }

            // The success count and timing are recorded only on this path; every earlier return
            // skips them.
            metrics.ProjectCollaborationAcceptRequestSuccessCall();

            QueryPerformanceCounter(ref EndTicks);
            metrics.ProjectCollaborationAcceptRequestResponseTime(EndTicks - StartTicks);

            //success response
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnOk, "<projectID>" + projectID.ToString() + "</projectID>");
        }
        catch (System.Exception ex)
        {
            // If logging throws, the generic result below is never built and resultXML keeps its
            // earlier value.
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version " + LandaLin.Core.Constant.VellevanServerVersion,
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
            // Response.End stops the request here; being in finally, it also runs after each
            // return above, so every path ends with resultXML written.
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
            // A missing or empty installationID fails before parsing; a malformed one makes new
            // Guid throw, and the catch turns that into false.
            if ((TempValue == null) || (TempValue == String.Empty))
            {
                return false;
            }
            //else
            _installationID = new Guid(Request.Params["installationID"]);

            //get token
            if ((TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML, true)) != ReturnCodes.ReturnOk)
                return false;
            resultXML = String.Empty; // the token check's result stands only when it refuses

            //invitationID
            TempValue = Request.Params["invitationID"];
            // invitationID is kept as the raw string and is not parsed here.
            if ((TempValue == null) || (TempValue == String.Empty))
            {
                return false;
            }
            //else
            invitationID = TempValue;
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

    /// <summary>
    /// Builds the Thumb150 path for id under globalCacheDirectory and creates its folder, parents
    /// included, if absent; it reads accountTokenUnEncrypted, so it only works after validation has
    /// passed.
    /// </summary>
    private String GetUploadFilename(Guid id)
    {
        String sourceRootDirectory = LandaLin.Core.Utility.Pilot.Access["globalCacheDirectory"];
        String filePath = String.Empty;
        String fileName = String.Empty;

        //get the absolute path and filename
        FilesHelper.GetFilePath(sourceRootDirectory, id.ToString("N"), FileTypes.Thumb150, _installationID,
            accountTokenUnEncrypted.token.accountID, out filePath, out fileName);

        //create the directory 
        if (!Directory.Exists(filePath))
            Directory.CreateDirectory(filePath);

        //return the absolute filename
        return fileName;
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
