/*
 * Updates the status of one or more renderer jobs from request values and answers with a
 * ServiceResult XML holding a ReturnCodes number. A comma-separated jobID list goes to the array
 * overload of DALRendererJob.UpdateRenderJobStatus, and a single ID goes to the integer overload.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Logger;
using LandaLin.Core;

public class UpdateRendererJobStatus : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string jobID = Request["jobID"];
        string status = Request["status"];
        string msg = Request["message"];
        // The manager override defaults to "0" when absent.
        string managerOverride = Request["rendererManagerOverride"] != null ? Request["rendererManagerOverride"] : "0";
        // Stays UnknownError if the update throws, since the catch only logs.
        string resultXml = "<ServiceResult><Result>" + ((int)ReturnCodes.UnknownError).ToString() + "</Result></ServiceResult>";

        if (jobID != null && status != null && status.Length > 0)
        {
            // Only the first character of status is used, so "done" becomes 'd'.
            char jobStatus = status[0];
            string[] jobIDs = jobID.Split(',');
            int res = 0;

            try
            {
                // "12,15" splits into two entries and takes the array path. "12" takes the integer
                // path, where a non-numeric ID throws and is logged.
                if (jobIDs.Length > 1)
                {
                    DALRendererJob dalJob = new DALRendererJob();
                    res = dalJob.UpdateRenderJobStatus(jobIDs, jobStatus, msg, managerOverride, false);
                }
                else
                {
                    int id = int.Parse(jobID);
                    DALRendererJob dalJob = new DALRendererJob();
                    res = dalJob.UpdateRenderJobStatus(id, jobStatus, msg, managerOverride, false);
                }

                // Success only when the data layer returns a positive count.
                resultXml = "<ServiceResult><Result>" + ((int)((res > 0) ? ReturnCodes.Success : ReturnCodes.UnknownError)).ToString() + "</Result></ServiceResult>";
            }
            catch (Exception ex)
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
        }
        else
        {
            resultXml = "<ServiceResult><Result>" + ((int)ReturnCodes.UnknownError).ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
        }

        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(resultXml);
        Response.End();                
    }
}
