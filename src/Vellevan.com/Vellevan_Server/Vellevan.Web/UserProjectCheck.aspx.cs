/*
 * Reports which content of a stored user project is missing on the server. Page_Load validates the
 * request through IsValidPostFormat, resolves the project owner, loads the project by clientID
 * with GetUserProjectXML, and passes it to CheckUserProject. The result is either the
 * missing-content XML under Success or the failing return code. A configuration switch chooses the
 * table-based checking method. GetUploadFilename builds and ensures the upload path for an asset
 * ID under the global cache directory.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Security.Cryptography;


using LandaLin.Core.Logger;
using LandaLin.Core;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.DataAccessServices;
using System.Net.Mail;
using LandaLin.Core.Schemas;
using Newtonsoft.Json;
using LandaLin.Core.Helpers;
using LandaLin.Core.Utility;

public class UserProjectCheck : System.Web.UI.Page
{
    /// <summary>
    /// Set from the required installationID parameter, which is also used to build upload paths.
    /// </summary>
    private Guid _installationID = Guid.Empty;
    /// <summary>
    /// Required; selects the stored project in GetUserProjectXML.
    /// </summary>
    private string clientID;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    private AccountToken accountTokenUnEncrypted = null;
    /// <summary>
    /// -1 means no server project was named, so the caller's own account is the owner.
    /// </summary>
    private long projectID = -1;
    private string resultXML = string.Empty;

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";

        try
        {
            MonitoringClass monitor = new MonitoringClass();
            monitor.ProjectCheckCall();
            if (!IsValidPostFormat())
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning);
                    // Overwrites any result written by CheckToken with HandbackToCSApp.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.HandbackToCSApp);
                }
                catch
                {
                }
                return;
            }

            DALUserProject d = new DALUserProject();
            ReturnCodes rc = ReturnCodes.HandbackToCSApp;

            //Get UserProject owner id first:
            string ownerId = accountTokenUnEncrypted.token.accountID;
            if (projectID > 0)
            {
                // A null owner from this lookup leaves rc at HandbackToCSApp for the reply below.
                ownerId = d.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);
            }
            if (ownerId == null)
                { resultXML = ReturnCodesHelper.BuildResultXML(rc); return; }

            //Get user project proxy for file checking
            int pageCount = 0;
            // pageCount is filled here and passed on to CheckUserProject.
            Project p = d.GetUserProjectXML(ownerId, clientID, ref pageCount, ref rc);
            if (rc != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(rc);
                return;
            }

            string listOfMissingContentXml = string.Empty;
            bool useTableToCheckMissing = false;
            try
            {
                // bool.Parse throws on a missing or non-boolean setting, which selects the default
                // method.
                useTableToCheckMissing = bool.Parse(Pilot.Access["CheckMissingAssetsMethodWithTable"]);
            }
            catch (Exception)
            {
                useTableToCheckMissing = false;
            }

            // On false only rc is returned. On true the missing-content list is returned as the
            // body, possibly empty.
            if (!d.CheckUserProject(ownerId, p, pageCount, useTableToCheckMissing, ref listOfMissingContentXml, ref rc))
                resultXML = ReturnCodesHelper.BuildResultXML(rc);
            else
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, listOfMissingContentXml);

            // Reached whether CheckUserProject returned true or false.
            monitor.ProjectCheckSuccessCall();
            monitor.ProjectCheckResponseTime(monitor.ElapsedTicks());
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
    /// The installationID must come before the token check because CheckToken needs it. clientID is
    /// required and projectID is optional. Any exception, such as a malformed GUID or a non-numeric
    /// projectID, is logged and returns false.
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

            strVal = Request.Params["clientID"];
            if (strVal == null || strVal == string.Empty)
                return false;
            clientID = strVal;

            strVal = Request.Params["projectID"];
            if (strVal != null && strVal != string.Empty)
            {
                projectID = Int64.Parse(Request.Params["projectID"]);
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

    /// <summary>
    /// FilesHelper.GetFilePath derives the directory and full file name from the cache root, the ID
    /// in "N" format (32 hex digits, no hyphens), the UploadFile type, the installation and the
    /// account. The directory is created if absent. It needs accountTokenUnEncrypted to be set.
    /// </summary>
    private string GetUploadFilename(Guid id)
    {
        string rootDir = Pilot.Access["globalCacheDirectory"];
        string fullPathAndFilename = string.Empty;
        string uploadAssetPath;

        FilesHelper.GetFilePath(rootDir,
                id.ToString("N"),
                FileTypes.UploadFile,
                _installationID,
                accountTokenUnEncrypted.token.accountID,
                out uploadAssetPath,
                out fullPathAndFilename);

        if (!System.IO.Directory.Exists(uploadAssetPath))
            System.IO.Directory.CreateDirectory(uploadAssetPath);

        return fullPathAndFilename;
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
