/*
 * Recovers a user project after a client crash from an uploaded project XML file and returns the
 * recovered project inside an XML result. Page_Load checks the token through IsValidPostFormat,
 * reads the projectXML upload, gunzips it when the request says gzip, and hands the text to
 * RecoverUserProject, which calls DALUserProject.RecoverCrashedProject for the token's account and
 * serializes the outcome. IsValidPostFormat must run first because it sets
 * accountTokenUnEncrypted, which RecoverUserProject reads. The finally block writes resultXML as
 * the full response on every path.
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
    using System.Text;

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
    /// Recovers a user project after a client crash
    /// </summary>
    public partial class RecoverCrashedUserProject : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Win32 high-resolution counter; the difference of two readings is reported in counter
        /// ticks.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        /// <summary>
        /// Parsed from the installationID parameter and used only for the token check.
        /// </summary>
        private Guid _installationID = Guid.Empty;
        private AccountToken accountTokenUnEncrypted = null;    
        /// <summary>
        /// Holds either the token check's result or the string RecoverUserProject builds; written
        /// out by the finally block.
        /// </summary>
        private string resultXML = string.Empty;

        protected void Page_Load(object sender, EventArgs e)
        {
            long start = 0;
            long end = 0;
            Response.ContentType = "text/xml";
            try
            {                
                QueryPerformanceCounter(ref start);
                MonitoringClass mc = new MonitoringClass();
                // Counted for every request, including ones that fail validation.
                mc.ProjectRecoverCall();

                if (!IsValidPostFormat())
                {
                    try
                    {
                        Logger.SystemEventLog.WriteMessage(
                            "Vellevan Server, Version 0.1.0",
                            "RecoverUserProject.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                            System.Diagnostics.EventLogEntryType.Warning,
                            LogEvent.METHOD_EXIT,
                            0);

                        // An empty result means validation threw before the token check set one; a
                        // refused token keeps its own result.
                        if (resultXML == string.Empty)
                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                    }
                    catch { }
                    return;
                }


                // A missing projectXML upload gives null here, so the next line throws and the
                // catch block answers with a generic failure.
                HttpPostedFile projectXMLPostedFile = Request.Files["projectXML"];
                // The buffer is sized from the upload's declared length.
                byte[] data = new byte[projectXMLPostedFile.ContentLength];
                projectXMLPostedFile.InputStream.Read(data, 0, data.Length);
                UTF8Encoding utf8Encoding = new UTF8Encoding();

                // The request's own Content-Encoding header decides decoding: gzip is
                // decompressed, anything else is read as UTF-8 text.
                string projectXML = Request.Headers["Content-Encoding"] == "gzip"
                                        ? global::Core.Helpers.CompressHelper.GZipDecompressToString(data)
                                        : utf8Encoding.GetString(data);

                // RecoverUserProject builds the complete result, success or failure, so nothing
                // else is built after it.
                resultXML = RecoverUserProject(projectXML);
 
                // Recorded even when the recovery itself returned a failure result.
                mc.ProjectRecoverSuccessCall();
                QueryPerformanceCounter(ref end);
                mc.ProjectRecoverResponseTime(end - start);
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
        /// Returns a ready result string: the recovered project wrapped with OPERATION_SUCCESSFUL,
        /// or OPERATION_FAILED when the data layer returns null.
        /// </summary>
        private string RecoverUserProject(string xmlContent)
        {
            DALUserProject dal = new DALUserProject();
            string recoveredProject = string.Empty;
            PublishedUserProject publishedProject = dal.RecoverCrashedProject(accountTokenUnEncrypted.token.accountID, xmlContent);            
            if (publishedProject != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PublishedUserProject));                
                MemoryStream memoryStream = new MemoryStream();
                // An XmlTextWriter with UTF-8 writes a byte-order mark at the start of the stream.
                XmlTextWriter xw = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xw.Namespaces = true;                
                serializer.Serialize(xw, publishedProject);
                xw.Close();
                memoryStream.Close();
                // Decodes the whole internal buffer, so the text carries the mark at its front and
                // '\0' characters from the unused buffer tail at its end.
                string pubProj = System.Text.Encoding.UTF8.GetString(memoryStream.GetBuffer());
                // Cutting at the first '<' drops the leading mark.
                pubProj = pubProj.Substring(pubProj.IndexOf('<'));
                // Cutting after the last '>' drops the trailing '\0' characters. Example: a
                // 256-byte buffer holding 3 mark bytes, 150 XML bytes and 103 zeros yields just
                // the 150-byte document.
                recoveredProject = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_SUCCESSFUL, pubProj.Substring(0, pubProj.LastIndexOf('>') + 1));
            }
            else
            {
                recoveredProject = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
            }
            return recoveredProject;
        }

        /// <summary>
        /// Requires installationID and a valid token; a missing or malformed installationID makes
        /// the Guid constructor throw, which is logged and returned as false.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try {
                _installationID = new Guid(Request.Params["installationID"]);
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML) !=  ReturnCodes.OPERATION_SUCCESSFUL)
                    return false;
                return true;
            }
            catch (Exception ex) 
            {
                try {                    
                    // This overload also logs the request's path and query.
                    Logger.SystemEventLog.WriteException(
                        "Vellevan Server, Version 0.1.0",
                        Request.Url.PathAndQuery,
                        ex,
                        LogEvent.METHOD_EXIT,
                        0);
                }
                catch { }
                return false;
            }
        }
        
     
        #region Web Form Designer generated code
        /// <summary>
        /// OnInit - standard event for CreateChildControls override
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// InitializeComponent - standard initialize components
        /// </summary>
        private void InitializeComponent()
        {
            
        }
        #endregion
    }


}
