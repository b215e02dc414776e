/*
 * Checks out one section of a user project for the caller and answers with an XML result, naming
 * the current holder when the section is already checked out. IsValidPostFormat validates the
 * installation ID, token, project ID, section ID and the overrideOwner flag into fields; Page_Load
 * then calls DALUserProject.UserProjectSectionCheckout, which reports its outcome and any existing
 * holder through ref arguments. IsValidPostFormat must run first, since Page_Load reads every
 * field it sets. The finally block writes resultXML as the whole response on each path.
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


    using LandaLin.Core.Logger;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Checks out a section of a user project
    /// </summary>
    public partial class UserProjectSectionCheckout : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Win32 high-resolution counter used for the response-time metric, in counter ticks.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);
    
        /// <summary>
        /// Stored in the hyphen-less 32-digit form from ToString("N"); parsed back into a Guid for
        /// the token check and passed to the data layer in this form.
        /// </summary>
        private string _installationID = string.Empty;
        private AccountToken accountTokenUnEncrypted = null;    
        /// <summary>
        /// Required; stays -1 only if validation stops before parsing it.
        /// </summary>
        private long projectID = -1;
        /// <summary>
        /// Required; stored in the hyphen-less Guid form.
        /// </summary>
        private string sectionID = string.Empty;
        private string resultXML = string.Empty;
        /// <summary>
        /// True only when overrideOwner is exactly "1"; passed to the data layer unchanged.
        /// </summary>
        private bool bOverrideOwner = false;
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
                mc.ProjectSectionCheckoutCall();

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

                        // An empty result means the token passed and a later parameter was missing
                        // or malformed; a refused token keeps the check's own result.
                        if (resultXML == string.Empty)
                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                    }
                    catch { }
                    return;
                }

                ReturnCodes retVal = ReturnCodes.OPERATION_FAILED;
                
                DALUserProject dal = new DALUserProject();
                // Filled by the data layer when the section is already held; they stay empty
                // otherwise.
                string checkedOutBy = string.Empty;
                string checkedOutSince = string.Empty;
                // The account comes from the token; retVal, checkedOutBy and checkedOutSince come
                // back through ref.
                dal.UserProjectSectionCheckout(accountTokenUnEncrypted.token.accountID, projectID, _installationID, sectionID, bOverrideOwner, ref checkedOutBy, ref checkedOutSince, ref retVal);

                if (retVal != ReturnCodes.OPERATION_SUCCESSFUL)
                {
                    if (retVal == ReturnCodes.SECTION_CHECKED_OUT)
                    {
                        // For SECTION_CHECKED_OUT the holder and time are added as CheckedOutBy
                        // and CheckedOutSince elements; other failures carry only the code.
                        resultXML = ReturnCodesHelper.BuildResultXML(retVal, "<CheckedOutBy>" + checkedOutBy + "</CheckedOutBy><CheckedOutSince>" + checkedOutSince + "</CheckedOutSince>");
                    }
                    else
                        resultXML = ReturnCodesHelper.BuildResultXML(retVal);
                    return;
                }

                mc.ProjectSectionCheckoutSuccessCall();
                QueryPerformanceCounter(ref end);
                // Elapsed counter ticks between the two readings.
                mc.ProjectSectionCheckoutResponseTime(end - start);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_SUCCESSFUL);
            }
            catch (Exception ex)
            {
                // Nested so a logging failure cannot escape; if logging throws, the failure result
                // below is not built.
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
                // Drops buffered output so the body is exactly resultXML.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();    
            }

            
        }

        /// <summary>
        /// Returns false at the first missing required parameter; installationID, projectID and
        /// sectionID are all required. Malformed Guids or a non-numeric projectID throw and are
        /// logged as false.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try {

                string item;
                
                item = Request.Params["installationID"];
                if (item == null || item == string.Empty) return false;
                // Example: a hyphenated Guid becomes the same 32 hex digits without hyphens.
                _installationID = (new Guid(Request.Params["installationID"])).ToString("N");

                if (TokenHelper.CheckToken(Request.Params["token"], new Guid(_installationID), ref accountTokenUnEncrypted, ref resultXML) !=  ReturnCodes.OPERATION_SUCCESSFUL)
                    return false;
                resultXML = string.Empty; // the token check's result stands only when it refuses

                item = Request.Params["projectID"];
                if (item == null || item == string.Empty) return false;
                // Int64.Parse throws on text such as "12a", which the outer handler turns into
                // false.
                projectID = Int64.Parse(item);
                
                item = Request.Params["sectionID"];
                if (item == null || item == string.Empty) return false;
                sectionID = (new Guid(item)).ToString("N");


                try
                {
                    // Any other value, including an absent parameter, leaves the flag false.
                    if (Request.Params["overrideOwner"] == "1")
                        bOverrideOwner = true;
                }
                catch (Exception ex)
                {
                    bOverrideOwner = false;
                }
               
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
