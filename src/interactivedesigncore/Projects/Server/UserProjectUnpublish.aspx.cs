/*
 * Unpublishes a user project for the caller and answers in XML or JSON. IsValidPostFormat reads
 * the installation ID and client ID and checks the token; Page_Load then purges the project's
 * cached copy and, only if that succeeds, asks DALUserProject to unpublish it. Every outcome is
 * built in both formats, and the finally block picks one by the responseFormat parameter, so each
 * exit sets resultXML and resultJSON together. IsValidPostFormat must run first because it fills
 * the account token and clientID that Page_Load uses.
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
    using LandaLin.Core;


    using System.Web.SessionState;

    using LandaLin.Core.Logger;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Unpublishes a user project
    /// </summary>
    public partial class UserProjectUnPublish : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Win32 high-resolution counter; the response time is reported in counter ticks.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);
    
        /// <summary>
        /// Hyphen-less Guid form; passed to the data layer in this form.
        /// </summary>
        private string _installationID = string.Empty;
        private AccountToken accountTokenUnEncrypted = null;    
        /// <summary>
        /// Null until validation succeeds; then the hyphen-less form of the clientID parameter.
        /// </summary>
        private string clientID;
        private string resultXML = string.Empty;
        /// <summary>
        /// Paired with resultXML; a non-empty value after failed validation means the token check
        /// refused and both results are already set.
        /// </summary>
        private string resultJSON = string.Empty;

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
                mc.ProjectUnPublishCall();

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

                        // a refused token keeps the check's own result
                        if (resultJSON == string.Empty)
                        {
                            // Reached when the token passed but clientID was missing or malformed,
                            // or when validation threw before any JSON result existed.
                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                            resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.OPERATION_FAILED);
                        }
                    }
                    catch { }
                    return;
                }

                ReturnCodes retVal = ReturnCodes.OPERATION_FAILED;
                
                DALUserProject dal = new DALUserProject();

                // purge the cache before unpublish
                if (!dal.PurgeCachedProject(accountTokenUnEncrypted.token.accountID, clientID))
                {
                    // A failed purge stops here, before the unpublish call, and reports
                    // CACHE_CLEANUP_FAILED in both formats.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.CACHE_CLEANUP_FAILED);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.CACHE_CLEANUP_FAILED);
                    return;
                }

                // retVal starts as OPERATION_FAILED and reports whatever the data layer sets.
                dal.UnPublishUserProject(accountTokenUnEncrypted.token.accountID, clientID, _installationID, ref retVal);

                if (retVal != ReturnCodes.OPERATION_SUCCESSFUL)
                {
                    // A failing code from the unpublish is returned in both formats, and no
                    // success metrics are recorded.
                    resultXML = ReturnCodesHelper.BuildResultXML(retVal);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(retVal);
                    return;
                }

                mc.ProjectUnPublishSuccessCall();
                QueryPerformanceCounter(ref end);
                // Elapsed counter ticks between the two readings.
                mc.ProjectUnPublishResponseTime(end - start);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_SUCCESSFUL);
                resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.OPERATION_SUCCESSFUL);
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

                    // Both formats are set so the response is valid whichever one is chosen; if
                    // logging throws, both keep their previous values.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.OPERATION_FAILED);
                }
                catch { }

            }
            finally
            {
                Response.Clear();
                // Only the exact value "json" selects JSON; the comparison is case-sensitive, so
                // "JSON" or an absent parameter gives XML.
                if (Request["responseFormat"] == "json")
                {
                    Response.ContentType = "application/json";
                    Response.Write(resultJSON);
                }
                else
                {
                    Response.ContentType = "text/xml";
                    Response.Write(resultXML);
                }
                Response.End();    
            }

            
        }

        /// <summary>
        /// Requires installationID, a valid token and clientID, in that order; malformed Guids
        /// throw and are logged as false.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try {

                string item;
                
                item = Request.Params["installationID"];
                if (item == null || item == string.Empty) return false;
                _installationID = (new Guid(Request.Params["installationID"])).ToString("N");

                // The token comes from token or falls back to tokenData; the check fills resultXML
                // itself through ref, and the JSON result is built below from its returned code.
                ReturnCodes tokenResult = TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(_installationID), ref accountTokenUnEncrypted, ref resultXML);
                if (tokenResult !=  ReturnCodes.OPERATION_SUCCESSFUL)
                {
                    resultJSON = ReturnCodesHelper.BuildResultJSON(tokenResult);
                    return false;
                }

                item = Request.Params["clientID"];
                // Fails after a passed token with resultJSON still empty, so Page_Load builds a
                // generic failure in both formats.
                if (item == null || item == string.Empty) return false;
                clientID = (new Guid(item)).ToString("N");
            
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
