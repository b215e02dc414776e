/*
 * Returns the published form of a user project as XML wrapped in a result element, gzip-compressed
 * when the client accepts it. IsValidPostFormat reads and normalizes the request parameters into
 * fields and checks the token; Page_Load then works out which account owns the project, loads the
 * published project through DALUserProject, serializes it and strips the byte-order mark and
 * unused buffer tail before embedding it. Output passes through the gzip filter installed at the
 * start, and the finally block writes resultXML as the whole body.
 */
namespace LandaLin.Core.Web
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;

    using System.Net.Sockets;

    using LandaLin.Core.Objects;
    using LandaLin.Core.DataAccessServices;
    using LandaLin.Core.Schemas;
    using LandaLin.Core.Schemas.PublishedUserProject;
    using LandaLin.Core;

    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using LandaLin.Core.Logger;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Returns the published version of a user project
    /// </summary>
    public partial class GetProjectPublished : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Win32 high-resolution counter used for the response-time metric, measured in counter
        /// ticks.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        private Guid _installationID = Guid.Empty;
        /// <summary>
        /// Guid parameters are stored in the 32-digit form without hyphens that ToString("N")
        /// produces.
        /// </summary>
        private string _clientID = string.Empty;
        /// <summary>
        /// Stays -1 when projectID is absent; only values above 0 trigger an owner lookup.
        /// </summary>
        private long _projectID = -1;
        /// <summary>
        /// Empty when versionID is absent or not a valid Guid; passed on as null in that case.
        /// </summary>
        private string _versionID = string.Empty;
        private AccountToken accountTokenUnEncrypted = null;    
        private string resultXML = string.Empty;
        /// <summary>
        /// Empty when clientVersionID is absent; otherwise in the hyphen-less Guid form.
        /// </summary>
        private string _clientVersionID = string.Empty;

        protected void Page_Load(object sender, EventArgs e)
        {
            long start = 0;
            long end = 0;
            Response.ContentType = "text/xml";

            // Compression is decided from the Accept-Encoding header before any output is written;
            // the filter wraps the output stream, so everything written later, including the
            // result in the finally block, is compressed.
            if (global::Core.Helpers.CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
            {
                Response.Filter = new System.IO.Compression.GZipStream(Response.Filter, System.IO.Compression.CompressionMode.Compress);
                Response.AppendHeader("Content-Encoding", "gzip");
            }


            try
            {
                QueryPerformanceCounter(ref start);
                MonitoringClass mc = new MonitoringClass();
                mc.ProjectGetPublishedUserProjectCall();

                if (!IsValidPostFormat())
                {
                    try
                    {
                        Logger.SystemEventLog.WriteMessage(
                            "Vellevan Server, Version 0.1.0",
                            "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                            System.Diagnostics.EventLogEntryType.Warning,
                            LogEvent.METHOD_EXIT,
                            0);

                        // Unlike the checks that test for an empty result, this always replaces
                        // resultXML, so a refused token is also reported as a generic failure.
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                    }
                    catch { }
                    return;
                }

                ReturnCodes retVal = ReturnCodes.OPERATION_FAILED;

                DALUserProject dal = new DALUserProject();
                string publishedProject = string.Empty;
                // Defaults to the caller's own account when no project ID is given.
                string projectOwner = accountTokenUnEncrypted.token.accountID;
                if (this._projectID > 0)
                {
                    // With a project ID the owner is looked up for the caller; a null answer ends
                    // the request just below with OPERATION_FAILED.
                    projectOwner = dal.GetUserProjectOwner(_projectID, accountTokenUnEncrypted.token.accountID);
                }
                if (projectOwner == null) { resultXML = ReturnCodesHelper.BuildResultXML(retVal); return; }

                // An empty version ID is passed as null.
                PublishedUserProject uProject = dal.GetPublishedProject(projectOwner, _clientID, _projectID, _versionID != string.Empty ? _versionID : null, _clientVersionID);
                // When no project comes back, retVal stays OPERATION_FAILED and publishedProject
                // stays empty, but the success metrics below are still recorded.
                if (uProject != null)
                {                    
                    XmlSerializer serializer = new XmlSerializer(typeof(PublishedUserProject));                
                    MemoryStream memoryStream = new MemoryStream();

                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    // UTF-8 here makes the writer emit a byte-order mark, which the offset search
                    // below skips.
                    settings.Encoding = System.Text.Encoding.UTF8;
                    XmlWriter xw = XmlWriter.Create(memoryStream, settings);

                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
				    // An empty prefix and namespace pair keeps the serializer from adding its
				    // default xsi and xsd declarations to the root element.
				    ns.Add("", "");
                    serializer.Serialize(xw, uProject, ns);
                    xw.Close();
                    memoryStream.Close();
                    // GetBuffer returns the whole internal array, which is usually longer than the
                    // written XML and zero-filled past its end.
                    byte[] buffer = memoryStream.GetBuffer();
                    // The first '<' marks where the XML starts, skipping any leading mark bytes.
                    int offset = Array.IndexOf(buffer, (byte)'<');
                    if (offset < 0) offset = 0;
                    // Length runs to the first zero byte. Example: 3 mark bytes and 200 XML bytes
                    // in a 256-byte buffer give offset 3, first zero at 203, len 200.
                    int len = Array.IndexOf(buffer, (byte)0) - offset;
                    // With no zero byte IndexOf returns -1, so len is negative and falls back to
                    // the rest of the buffer; the same fallback applies to any len not above
                    // offset.
                    if (len <= offset) len = buffer.Length - offset;
                    publishedProject = System.Text.Encoding.UTF8.GetString(buffer, offset, len);
                    retVal = ReturnCodes.OPERATION_SUCCESSFUL;
                }

                mc.ProjectGetPublishedUserProjectSuccessCall();
                QueryPerformanceCounter(ref end);
                mc.ProjectGetPublishedUserProjectResponseTime(end - start);
                // publishedProject is empty when nothing was found, so the result then carries
                // only the failure code.
                resultXML = ReturnCodesHelper.BuildResultXML(retVal, publishedProject);
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.SystemEventLog.WriteException(
                        "Vellevan Server, Version 0.1.0",
                        ex,
                        LogEvent.METHOD_EXIT,
                        0);

                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                }
                catch { }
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
        /// Reads parameters in order and returns false at the first missing required one; clientID
        /// and installationID are required, while versionID, projectID and clientVersionID are
        /// optional. A malformed clientID, projectID, installationID or clientVersionID throws and
        /// is logged as false, but a malformed versionID is silently dropped. The token is checked
        /// last, against the parsed installation ID.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try {

                string item;
                
                item = Request.Params["clientID"];
                if (item == null || item == string.Empty) return false;
                _clientID = (new Guid(Request.Params["clientID"])).ToString("N");

                item = Request.Params["versionID"];
                if (item != null && item != string.Empty)
                {
                    try
                    {
                        _versionID = (new Guid(Request.Params["versionID"])).ToString("N");
                    }
                    catch (Exception ex)
                    {
                        // A malformed version is treated as no version rather than failing
                        // validation.
                        _versionID = string.Empty;
                    }
                }

                item = Request.Params["projectID"];
                if (item != null && item != string.Empty)
                {
                    // long.Parse throws on non-numeric text, which the outer handler turns into
                    // false.
                    _projectID = long.Parse(Request.Params["projectID"]);
                }

                item = Request.Params["installationID"];
                if (item == null || item == string.Empty) return false;
                _installationID = new Guid(Request.Params["installationID"]);
                _clientVersionID = Request.Params["clientVersionID"] != null && Request.Params["clientVersionID"] != string.Empty 
                                        ? (new Guid(Request.Params["clientVersionID"])).ToString("N")
                                        : string.Empty;

                // Only the token parameter is read here, with no tokenData fallback.
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML) !=  ReturnCodes.OPERATION_SUCCESSFUL)
                    return false;

                return true;
            }
            catch (Exception ex) 
            {
                try {                    
                    Logger.SystemEventLog.WriteException(
                        "Vellevan Server, Version 0.1.0",
                        ex,
                        LogEvent.METHOD_EXIT,
                        0);                    
                }
                catch { }
                return false;
            }
        }       

    }
}
