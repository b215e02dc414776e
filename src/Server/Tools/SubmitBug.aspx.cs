/*
 * Accepts a bug report made of a sender, a message and an uploaded log file, and saves the log
 * under the global cache directory. It answers with a ServiceResult XML carrying the numeric
 * success or failure code.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net.Mail;
using LandaLin.Core;
using LandaLin.Core.Utility;
namespace Server.Tools
{
    public partial class SubmitBug : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/xml";

            string result = "<ServiceResult><Result>" + ((int)ReturnCodes.UNSUCCESSFUL).ToString() + "</Result></ServiceResult>";

            string from = Request["from"];
            string irl = Request["irl"];
            string message = Request["message"];
            HttpPostedFile logsPostedFile = Request.Files["logs"];


            if (from != null && message != null && logsPostedFile != null)
            {
                // Timestamped to ten-thousandths of a second. The name is appended directly to the
                // configured directory, so that setting has to end with a path separator.
                String fileName = "Bug_Log_" + DateTime.Now.ToString("yyyy-MM-dd_HH.mm.ss.ffff") + ".txt";

                logsPostedFile.SaveAs(Pilot.Access["globalCacheDirectory"] + "" + fileName);

                string subject = "[LandaLin] Bug report from " + irl + "<" + from + ">";

                // Strips the 14-character "[ORDER FAILED]" prefix from the sender and switches to
                // an order-failed subject instead of the bug-report one.
                if (from.IndexOf("[ORDER FAILED]") == 0)
                {
                    from = from.Substring(14);
                    subject = "[LandaLin] Order failed report from " + from;
                }
                result = "<ServiceResult><Result>" + ((int)ReturnCodes.SUCCESS).ToString() + "</Result></ServiceResult>";
            }
            else
            {
                result = "<ServiceResult><Result>" + ((int)ReturnCodes.UNSUCCESSFUL).ToString() + "</Result><Message>Missing required inputs</Message></ServiceResult>";
            }
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(result);
            Response.End();
        }
    }
}
