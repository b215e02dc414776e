/*
 * Diagnostic page that writes the request host to the response. If the build-number file is
 * present, it also writes that file's text. It then tries a database connection and reports either
 * success or the exception message, and finally ends the response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using LandaLin.Core.Utility;

namespace Server
{
    public partial class Blarg : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Any exception from the file read or the connection is caught below and shown as
            // text, so the page returns a message instead of an error page. Anything written
            // before the failure stays in the output.
            try
            {
                Response.Clear();
                Response.Write("Cookie Domain: " + Request.Url.Host + "<br /><br />");

                // check build number
                if (System.IO.File.Exists(@"c:\inetpub\wwwroot\Server\BUILD_NUMBER.txt"))
                {
                    // The whole file is written raw into the response after the "CONFIG:" prefix.
                    string buildNum = System.IO.File.ReadAllText(@"c:\inetpub\wwwroot\Server\BUILD_NUMBER.txt");
                    Response.Write("CONFIG:" + buildNum + "<br /><br />");
                }
                else
                {
                    Response.Write("Could not find build number<br /><br />");
                }

                Response.Write("Blarg hit, connecting to database...<br /><br />");

                LandaLin.Core.DataAccessServices.DALBaseDataAccessService dBase = new LandaLin.Core.DataAccessServices.DALBaseDataAccessService();
                dBase.DBConn();
                // This success line is reached only if DBConn returns without throwing.
                Response.Write("Database Connection Successful ");
            }
            catch (Exception ex)
            {
                Response.Write("Database connection failed: " + ex.Message);
            }
            try
            {
                // Response.End stops further page processing, which ASP.NET signals with a
                // ThreadAbortException. The empty catch keeps that from surfacing as an error.
                Response.End();
            }
            catch (Exception)
            {
            }
        }

        private void showPilotSettings()
        {
            string sPilotSettings = Pilot.Access.ToString();
            // Carriage-return/line-feed pairs become <br> so each settings line renders on its own
            // line in HTML.
            sPilotSettings = sPilotSettings.Replace("\r\n", "<br>");

            // show accessed pilot resources
            Response.Write("<h2>Pilot Settings</h2>" + sPilotSettings);
        }
    }
}
