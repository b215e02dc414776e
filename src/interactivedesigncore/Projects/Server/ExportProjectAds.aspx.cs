/*
 * Exports the ads of a project for the caller's account and answers with an XML result code.
 * Page_Load starts a tick count, has IsValidPostFormat check the token and read projectPK, then
 * passes the project and the token's account ID to DALUserProject.ExportProjectAds.
 * IsValidPostFormat must run first because it fills accountTokenUnEncrypted and projectID and may
 * leave the token check's result in resultXML. Whatever path is taken, the finally block writes
 * resultXML as the entire response.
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
    using LandaLin.Core.Utility;


    using System.Web.SessionState;

    using LandaLin.Core.Logger;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Exports the ads of a project
    /// </summary>
    public partial class ExportProjectAds : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Win32 high-resolution counter; two readings around the work give the elapsed time in
        /// counter ticks.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);
    
    
        /// <summary>
        /// Set by the token check; Page_Load only reads its account ID after validation succeeds,
        /// so it is filled by then.
        /// </summary>
        private AccountToken accountTokenUnEncrypted = null;
        private string resultXML = string.Empty;
        /// <summary>
        /// After validation this holds the parsed projectPK, or 0 when projectPK is missing or not
        /// numeric, since TryParse writes 0 on failure; -1 remains only if validation throws first.
        /// </summary>
        private long projectID = -1;
        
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
                mc.ProjectShareCall();

                if (!IsValidPostFormat())
                {
                    try
                    {
                        Logger.SystemEventLog.WriteMessage(
                            "Vellevan Server, Version 0.1.0",
                            "ExportProjectAds.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                            System.Diagnostics.EventLogEntryType.Warning,
                            LogEvent.METHOD_EXIT,
                            0);

                        // An empty result means the token passed and something later threw; a
                        // refused token keeps the check's own result.
                        if (resultXML == string.Empty)
                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OPERATION_FAILED);
                    }
                    catch { }
                    return;
                }

                ReturnCodes retVal = ReturnCodes.OPERATION_FAILED;
                
                DALUserProject dal = new DALUserProject();
                // The account comes from the token, not from a request parameter.
                dal.ExportProjectAds(projectID, accountTokenUnEncrypted.token.accountID, ref retVal);

                // A non-success code from the export is returned as is, and no success metrics are
                // recorded.
                if (retVal != ReturnCodes.OPERATION_SUCCESSFUL)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(retVal);
                    return;
                }

                mc.ProjectShareSuccessCall();
                QueryPerformanceCounter(ref end);
                // Elapsed counter ticks; for example, readings of 200 and 900 give 700.
                mc.ProjectShareResponseTime(end - start);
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
                // Drops any buffered output so the body is exactly resultXML.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }


        }
        
        /// <summary>
        /// Returns true whenever the token passes; projectPK is optional and never makes validation
        /// fail.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                // The token is taken from token, falling back to tokenData; the installation ID
                // comes from Pilot.Access and must parse as a Guid, otherwise the catch returns
                // false.
                if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], 
                                                                new Guid(Pilot.Access["vellevanInstallationID"]),
                                                                    ref accountTokenUnEncrypted, 
                                                                    ref resultXML, true) !=  ReturnCodes.OPERATION_SUCCESSFUL)                
                    return false;
                resultXML = string.Empty; // the token check's result stands only when it refuses

                // Example: projectPK=42 gives 42; projectPK=abc gives 0 and the export still
                // proceeds with project 0.
                long.TryParse(Request.Params["projectPK"], out this.projectID);                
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
