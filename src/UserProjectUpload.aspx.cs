/*
 * Accepts an uploaded project XML file, which may be gzip-compressed, and commits it to the
 * database as a user project, answering with an XML result that carries the project key. Page_Load
 * calls IsValidPostFormat first, which fills the private fields (installation ID, option flags,
 * target project ID, decoded account token) from request parameters. UpdateDatabase then reads
 * those fields to resolve the owner, parse the XML into a Project and commit it. resultXML is
 * shared state: the token check may write into it, the success path replaces it, and the finally
 * block writes whatever it holds and ends the response. If the main path throws, the received XML
 * is saved through DALUserProject.SaveFailedUserProject and an UnknownError result is returned.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.IO;
using System.Text;
using System.Security.Cryptography;

using LandaLin.Core.Logger;
using LandaLin.Core;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.DataAccessServices;
using System.Xml.XPath;
using System.Xml.Schema;

using System.Linq;
using System.IO.Compression;
using LandaLin.Core.Helpers;
using LandaLin.Core.Utility;
using Core.Helpers;



public class UserProjectUpload : System.Web.UI.Page
{
    /// <summary>
    /// Filled by TokenHelper.CheckToken in IsValidPostFormat; UpdateDatabase reads accountID and
    /// installationID from it, so it is only usable after a successful check.
    /// </summary>
    private AccountToken accountTokenUnEncrypted; 
    private bool _accessAnyWhere;
    private bool _advisorRole;
    private bool _autoPublish;
    /// <summary>
    /// Replaced in IsValidPostFormat by the request's installationID or, when that is missing or
    /// not a GUID, by the configured vellevanInstallationID.
    /// </summary>
    private Guid _installationID = Guid.Empty;
    /// <summary>
    /// -1 means no existing project. Page_Load passes this field by ref into UpdateDatabase, so it
    /// is both the input that selects the owner lookup and the storage that CommitUserProject's out
    /// key lands in.
    /// </summary>
    private long projectID = -1;
    /// <summary>
    /// Kept as a field so the finally block can write it however Page_Load exits. When validation
    /// fails, the body is whatever CheckToken put here, or empty.
    /// </summary>
    private string resultXML = string.Empty;

    /// <summary>
    /// Reads the Windows high-resolution counter; the difference between the stop and start
    /// readings is reported to the monitor as the response time.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);
    protected void Page_Load(object sender, EventArgs e)
    {
        long start = 0;
        long stop = 0;
        Response.ContentType = "text/xml";
        string xmlContent = string.Empty;

        try
        {
            // Taken before validation, so the reported time includes the token check and parsing.
            QueryPerformanceCounter(ref start);
            MonitoringClass monitor = new MonitoringClass();
            monitor.ProjectUploadCall();
            if (!IsValidPostFormat())
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning);
                }
                catch
                {
                }
                // This return still runs the finally block, which writes resultXML.
                return;
            }
            HttpPostedFile xmlFile = Request.Files["projectXML"];

            // The buffer is sized from ContentLength, so for a gzip upload it holds the compressed
            // bytes.
            byte[] fileBytes = new byte[xmlFile.ContentLength];
            xmlFile.InputStream.Read(fileBytes, 0, fileBytes.Length);

            UTF8Encoding utf8 = new UTF8Encoding();

            // Only the exact header value "gzip" triggers decompression; any other value decodes
            // the bytes as UTF-8.
            if (Request.Headers["Content-Encoding"] == "gzip")
                xmlContent = CompressHelper.GZipDecompressToString(fileBytes, CompressHelper.TextEncoding.Utf8);
            else
                xmlContent = utf8.GetString(fileBytes);

            // The MD5 digest is taken over the raw uploaded bytes, which are still compressed for
            // gzip uploads. It is built as uppercase hex with two characters per byte, so 16 bytes
            // give 32 characters.
            MD5 md5Hasher = new MD5CryptoServiceProvider();
            byte[] hashed = md5Hasher.ComputeHash(fileBytes);

            StringBuilder sb = new StringBuilder(hashed.Length);
            for (int i = 0; i < hashed.Length; i++)
            {
                sb.Append(hashed[i].ToString("X2"));
            }
            // Stays HandbackToCSApp when UpdateDatabase returns early because no owner was found.
            ReturnCodes returnCode = ReturnCodes.HandbackToCSApp;
            string versionID = string.Empty;
            UpdateDatabase(xmlContent, ref projectID, ref versionID, ref returnCode);
            
            // Reached whenever UpdateDatabase returns without throwing, including its early return
            // for a null owner.
            monitor.ProjectUploadSuccessCall();

            QueryPerformanceCounter(ref stop);
            monitor.ProjectUploadResponseTime(stop - start);
            StringBuilder content = new StringBuilder();
            content.Append("<projectID>");
            content.Append(projectID);
            content.Append("</projectID>");
            if (versionID != string.Empty)
            {
                content.Append("<versionID>");
                content.Append(versionID);
                content.Append("</versionID>");
            }

            // For example, a committed key of 42 yields content "<projectID>42</projectID>", which
            // BuildResultXML wraps together with the return code.
            resultXML = ReturnCodesHelper.BuildResultXML(returnCode, content.ToString());
        }
        catch (Exception ex)
        {
            // xmlContent is still empty if the failure came before decoding; the save is attempted
            // anyway.
            try
            {
                // Save failed project to a file
                string fileName = DALUserProject.SaveFailedUserProject(xmlContent);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "URL <" + Request.RawUrl + "> saved to File <" + fileName + ">", ex);
            }
            catch
            {
            }
        }
        finally
        {
            // Clear discards any output buffered so far, so the body is only resultXML.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }


    /// <summary>
    /// Resolves the owner, parses the XML into a Project, purges that owner's cached copy, then
    /// commits. Because userProjectPK aliases the projectID field, the check below reads the same
    /// storage that the commit writes.
    /// </summary>
    private void UpdateDatabase(string xmlContent, ref long userProjectPK, ref string versionID, ref ReturnCodes returnCode)
    {

        DALUserProject d = new DALUserProject();

        //Get UserProject owner id first:
        string ownerId = accountTokenUnEncrypted.token.accountID;
        // Defaults are set first so the early return leaves HandbackToCSApp and an empty version.
        returnCode = ReturnCodes.HandbackToCSApp;
        versionID = string.Empty;

        // For an existing project, the owner comes from a database lookup against the caller's
        // account. A null result stops before any parsing or commit.
        if (projectID > 0)
        {
            ownerId = d.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);
        }
        if (ownerId == null)
            return;

        // Get hash for XML
        HashHelper hasher = new HashHelper();
        string hash = hasher.ComputeHashFromString(xmlContent);
        // Unpacked and save project data into database
        Project p = XMLValidator.FromXML<Project>(xmlContent, false);
        //files should be purged here, or watchdog may delete uploaded files by mistake
        d.PurgeCachedProject(ownerId, p.id);

        // The new or updated project key and the final return code come back through the out
        // parameters.
        d.CommitUserProject(p, _accessAnyWhere, _advisorRole, _autoPublish, ownerId, accountTokenUnEncrypted.token.installationID, out userProjectPK, out returnCode, 0);
    }

    /// <summary>
    /// Fills the request fields and verifies the token. Any exception, such as a non-numeric
    /// projectID, is logged and turns into false.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            try
            {
                // new Guid throws on a null or malformed value, and either case falls back to the
                // configured installation ID.
                _installationID = new Guid(Request.Params["installationID"]);
            }
            catch
            {
                _installationID = new Guid(Pilot.Access["vellevanInstallationID"]);
            }

            // Each flag is true only when its parameter is exactly "1".
            _accessAnyWhere = Request.Params["aa"] != null && Request.Params["aa"] == "1";
            _advisorRole = Request.Params["ar"] != null && Request.Params["ar"] == "1";
            _autoPublish = Request.Params["publish"] != null && Request.Params["publish"] == "1";

            string strVal = Request.Params["projectID"];
            if (!string.IsNullOrEmpty(strVal)) projectID = Int64.Parse(strVal);

            // CheckToken fills accountTokenUnEncrypted and may write a refusal into resultXML;
            // anything but Success rejects the request.
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML, false) != ReturnCodes.Success)
                return false;

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, ex);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Runs InitializeComponent before the base Page initialisation.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
