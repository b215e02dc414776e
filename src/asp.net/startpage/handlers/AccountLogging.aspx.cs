/*
 * Accepts an uploaded log file from an authenticated installation and stores it in an S3 bucket or
 * under a local cache directory, then answers with an XML result code. Page_Load first runs
 * IsValidPostFormat, which parses the installation GUID and has CheckToken verify the posted
 * token, filling the shared accountTokenUnEncrypted field and receiving resultXML by reference.
 * The body is then read from the "logfile" part and decoded according to the Content-Encoding
 * header. It passes through UpdateDatabase to SaveUserLogfile, which picks a storage target from
 * the "useS3" setting. Whatever is in resultXML is written in the finally block, so early returns
 * and exceptions also end with that one response.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;

public class AccountLogging : System.Web.UI.Page
{
    #region variables

    /// <summary>
    /// Set by IsValidPostFormat from the installationID parameter; the token check is made against
    /// this value.
    /// </summary>
    private Guid _installationID = Guid.Empty;
    /// <summary>
    /// Filled by CheckToken inside IsValidPostFormat; UpdateDatabase reads the account and
    /// installation IDs from it, so it is only read after the token check has returned success.
    /// </summary>
    private AccountToken accountTokenUnEncrypted = null;
    private string _emailAddress = string.Empty;
    /// <summary>
    /// Response body written in Page_Load's finally; if validation fails and CheckToken leaves it
    /// untouched, the response is empty.
    /// </summary>
    private string resultXML = string.Empty;

    #endregion

    #region event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";
        string logContent = string.Empty;

        try
        {
            //validate request params
            if (!IsValidPostFormat())
            {
                // Returning here still runs the finally block, so the client gets whatever
                // resultXML the token check left behind.
                return;
            }

            //capture the files from the post data
            HttpPostedFile file = Request.Files["logfile"];
            // A missing "logfile" part makes file null; the resulting NullReferenceException lands
            // in the catch and produces a GenericSystemError result.
            byte[] bufferBytes = new byte[file.ContentLength];
            file.InputStream.Read(bufferBytes, 0, bufferBytes.Length);

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            // Gzip bodies are decompressed and decoded as UTF-16 little-endian, other bodies are
            // decoded as UTF-8, so a gzip client must compress UTF-16LE text.
            logContent = Request.Headers["Content-Encoding"] == "gzip"
                ?
                    Core.Helpers.CompressHelper.GZipDecompressToString(bufferBytes, Core.Helpers.CompressHelper.TextEncoding.UTF16LittleEndian)
                :
                    encoding.GetString(bufferBytes);

            LandaLin.Core.ReturnCodes returnCode = LandaLin.Core.ReturnCodes.GenericSystemError;
            string s3XmlPath = string.Empty;

            // UpdateDatabase always assigns returnCode through its out parameter; an exception
            // from storage skips building the result here and goes to the catch instead.
            UpdateDatabase(logContent, out returnCode);

            //build return result xml
            resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(returnCode);
        }
        catch (Exception ex)
        {
            try
            {
                // Logging has its own try so a failing logger cannot escape the handler; if
                // WriteException throws, the error XML is not built and resultXML keeps its
                // earlier value.
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
                resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.GenericSystemError);
            }
            catch { }
        }
        finally
        {
            // Clear discards anything written earlier and the content type is set again before the
            // single XML write; Response.End then ends the request.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);

            Response.End();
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
    #endregion

    #region helper functions

    /// <summary>
    /// Stores the log through SaveUserLogfile using the IDs from the decrypted token, and writes a
    /// warning event when the returned code is anything other than success.
    /// </summary>
    private void UpdateDatabase(string logfile, out LandaLin.Core.ReturnCodes returnCode)
    {
        returnCode = LandaLin.Core.ReturnCodes.GenericSystemError;

        string s3PathReturned = SaveUserLogfile(logfile, accountTokenUnEncrypted.token.accountID, accountTokenUnEncrypted.token.installationID, out returnCode);
        if (returnCode == LandaLin.Core.ReturnCodes.success)
        {
        }
        else
        {
            LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Error while uploading loggile for account <" + accountTokenUnEncrypted.token.accountID + "> error code: " + returnCode.ToString(),
                        System.Diagnostics.EventLogEntryType.Warning, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
        }
    }

    /// <summary>
    /// Writes logContent to S3 or to a local file and returns the key or path it used. With "useS3"
    /// true, each ThreeSharpException increments the counter and sleeps 100 ms, and the fifth
    /// failure rethrows. For example, failures on attempts 1 and 2 followed by success on 3 return
    /// after two 100 ms pauses. returnCode becomes success only after the write completes; any
    /// exception leaves it at GenericSystemError and propagates to the caller.
    /// </summary>
    public string SaveUserLogfile(string logContent, string accountID, string installationID, out LandaLin.Core.ReturnCodes returnCode)
    {
        returnCode = LandaLin.Core.ReturnCodes.GenericSystemError;

        string s3PathReturned = "";
        // bool.Parse throws when the setting is missing or is not "true" or "false" text.
        if (bool.Parse(LandaLin.Core.Utility.Pilot.Access["useS3"]))
        {
            // installationID must be GUID text; new Guid throws FormatException otherwise.
            s3PathReturned = GetS3Path(new Guid(installationID), accountID);
            int attemptsCount = 0;
            bool success = false;
            while (attemptsCount < 5 && !success)
            {
                try
                {
                    // A new wrapper is built on every attempt from the configured access key pair.
                    Affirma.ThreeSharp.Wrapper.ThreeSharpWrapper wrapper = new Affirma.ThreeSharp.Wrapper.ThreeSharpWrapper(LandaLin.Core.Utility.Pilot.Access["awsAccessKeyId"], LandaLin.Core.Utility.Pilot.Access["awsSecretAccessKey"]);
                    wrapper.AddStringObject(LandaLin.Core.Utility.Pilot.Access["DevLogsBucket"], s3PathReturned, logContent, true);

                    success = true;
                }
                catch (Affirma.ThreeSharp.ThreeSharpException threeSharpException)
                {
                    if (++attemptsCount < 5)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        throw(threeSharpException);
                    }
                }
            }
        }
        else
        {
            // Local branch: GetUploadFilename returns a fresh file path and has already created
            // its folder.
            s3PathReturned = GetUploadFilename(new Guid(installationID), accountID);
            System.IO.File.WriteAllText(s3PathReturned, logContent);
        }

        returnCode = LandaLin.Core.ReturnCodes.success;

        return s3PathReturned;
    }
    /// <summary>
    /// A new GUID in "N" format (32 hex digits, no hyphens) becomes the file name.
    /// FilesHelper.GetFilePath places it under the globalCacheDirectory setting by file type,
    /// installation and account, returning both the folder and the full path.
    /// </summary>
    private string GetUploadFilename(Guid installationID, string accountID)
    {
        Guid guid = Guid.NewGuid();
        string sDir = LandaLin.Core.Utility.Pilot.Access["globalCacheDirectory"];
        string sFilePath = string.Empty, dirPath = string.Empty;

        string md5Filename = guid.ToString("N");

        LandaLin.Core.FilesHelper.GetFilePath(sDir, md5Filename, LandaLin.Core.FileTypes.LogFile, installationID, accountID, out dirPath, out sFilePath);

        // Creating the folder here lets File.WriteAllText in SaveUserLogfile write without a
        // missing-directory failure.
        if (!System.IO.Directory.Exists(dirPath))
            System.IO.Directory.CreateDirectory(dirPath);

        return sFilePath;
    }
    /// <summary>
    /// Uses the same GUID naming as GetUploadFilename, but builds an object key from the
    /// uploadPrefix setting and creates no directory.
    /// </summary>
    private string GetS3Path(Guid installationID, string accountID)
    {
        string path = string.Empty;

        string md5Filename = Guid.NewGuid().ToString("N");

        path = LandaLin.Core.FilesHelper.GetS3Path(LandaLin.Core.Utility.Pilot.Access["uploadPrefix"], md5Filename, LandaLin.Core.FileTypes.LogFile, installationID, accountID);

        return path;
    }
    /// <summary>
    /// Any exception, such as a missing or malformed installationID, is logged and reported as
    /// false; a non-success code from CheckToken also yields false.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            _installationID                 = new Guid(Request.Params["installationID"]);
            
            _emailAddress                   = Request.Params["email"];

            if (LandaLin.Core.TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML, false) != LandaLin.Core.ReturnCodes.success)
                return false;
            return true;
        }
        catch (Exception e)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, e, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
            }
            catch { }

            return false;
        }
    }



    #endregion
}
