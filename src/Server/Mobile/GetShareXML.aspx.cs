/*
 * Serves a shared project's page list as XML. The request's clientID and version parameters become
 * the projectID and sharePK fields, which drive lookups of the project's renderer data, its share
 * record and its user project. Page_Load tries the newer storage path two ways before falling back
 * to the old path, and that choice also picks the preview folder the page URLs point into. Each
 * exit, including early failures and exceptions, only sets resultXML, and the finally block writes
 * that value as the whole response.
 */
using System;
using System.Web.UI;
using System.CodeDom.Compiler;
using System.Web;
using System.Web.SessionState;
using System.Xml.Xsl;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Compression;


using LandaLin.Core;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Schemas;
using LandaLin.Core.Logger;
using LandaLin.Core.Schemas.RendererProject;
using LandaLin.Core.Utility;
using LandaLin.Core.Helpers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Bson;

using System.Xml.Linq;

namespace Server.Mobile
{
    public partial class GetShareXML : System.Web.UI.Page
    {
        #region page level variables
        /// <summary>
        /// Stays true unless the lookup has to fall back to the old storage path; it then selects
        /// the old preview folder.
        /// </summary>
        private bool newFormat = true;
        private UserProjectCollateral projectCollateral = null;
        private string projectID = String.Empty;
        /// <summary>
        /// Stays -1 when the request has no version parameter, and that value is still passed to
        /// the lookups.
        /// </summary>
        private Int64 sharePK = -1;
        private String resultXML = String.Empty;
        #endregion page level variables


        #region imports

        /// <summary>
        /// Reads the high-resolution performance counter into the referenced value.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        #endregion imports

        #region page events
        protected void Page_Load(object sender, EventArgs e)
        {
            long startTime = 0;
            long endTime = 0;

            // The finally block clears the response and sets the type again, so this early setting
            // only covers output written before that point.
            Response.ContentType = "text/xml";

            // get the start time
            QueryPerformanceCounter(ref startTime);

            try
            {
                MonitoringClass mClass = new MonitoringClass();
                mClass.ProjectViewCall();

                // Validate the post
                if (!IsValidPostFormat())
                {
                    try
                    {
                        Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", string.Format("GetShareXML.Page_Load: invalid post format: <{0}>", Request.RawUrl), System.Diagnostics.EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat);
                    }
                    catch
                    {
                    }
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error);
                    return;
                }

                DALUserProject dalUserProject = new DALUserProject();
                ReturnCodes ret = ReturnCodes.Error;
                String imageVersion = string.Empty;

                // The first attempt passes true and the second passes false to the same lookup;
                // each call overwrites ret.
                projectCollateral = dalUserProject.GetUserProjectRendererXML(projectID, sharePK, out ret, true);
                if (ret != ReturnCodes.Success)
                {
                    // Check for project on new path still.
                    projectCollateral = dalUserProject.GetUserProjectRendererXML(projectID, sharePK, out ret, false);
                }
                // This fallback ignores sharePK and takes the project only by projectID.
                if (ret != ReturnCodes.Success)
                {
                    // Just look for projects on old path.
                    
                    projectCollateral = dalUserProject.GetOldUserProjectRendererXML(projectID, out ret);

                    newFormat = false;
                }
                // Final attempt
                if (ret != ReturnCodes.Success)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error);
                    return;
                }


                // Gives bucket folder "p" for example, so basePath becomes "p/".
                var bucketFolder = newFormat ? dalUserProject.GetProjectPreviewPath(projectID, sharePK, true) : dalUserProject.GetOldProjectPreviewPath(projectID);
                var basePath = bucketFolder + "/";

                double localRatio = -1;
                // localRatio keeps -1 only when the collateral has its own ratio, and the ratio
                // attribute does not read it then.
                if (!projectCollateral.ratioSpecified)
                {
                     localRatio = dalUserProject.GetUserProjectSharedAspectRatio(sharePK);
                }

                // The share record supplies the client and user IDs for the next lookup, which
                // gives the xmlVersion attribute.
                UserProjectShared shared = dalUserProject.GetUserProjectShared(sharePK, out ret);
                if (ret != ReturnCodes.Success)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error);
                    return;
                }

                UserProject project = dalUserProject.GetUserProject(shared.ClientID, shared.UserID);

                var s3Helper = new S3Helper(Pilot.Access["webviewBucket"]);

                // Form the resulting xml
                StringBuilder sb = new StringBuilder();
                // Null strings become empty because XAttribute rejects a null value.
                XElement x = new XElement("SharedProject",
                    new XAttribute("numPages", projectCollateral.numPages),
                    new XAttribute("title", projectCollateral.title != null ? projectCollateral.title : string.Empty),
                    new XAttribute("style", projectCollateral.style != null ? projectCollateral.style : string.Empty),
                    new XAttribute("subtype", projectCollateral.subtype != null ? projectCollateral.subtype : string.Empty),
                    new XAttribute("cover", projectCollateral.cover != null ? projectCollateral.cover : string.Empty),
                    new XAttribute("theme", projectCollateral.theme != null ? projectCollateral.theme : string.Empty),
                    new XAttribute("ratio", projectCollateral.ratioSpecified ? projectCollateral.ratio : localRatio),
                    new XAttribute("xmlVersion", project.ProjectXMLVersion)
                    );

                XElement pages = new XElement("pages");

                // Loop through images and generate signed URL or public URL
                foreach (var filename in projectCollateral.items.filename)
                {
                    var pageURL = $"https://s3.amazonaws.com/{Pilot.Access["webviewBucket"]}/{basePath}{filename}";

                    // When the collateral has no ratio of its own, the plain URL is replaced by a
                    // signed URL for the same key with a lifetime argument of 1440.
                    if (!projectCollateral.ratioSpecified)
                    {
                        pageURL = s3Helper.GetSignedURL(basePath + filename, false, 1440);
                    }

                    // Each filename gives one page element, in the collateral's order.
                    pages.Add(new XElement("page", new XAttribute("filename", filename), new XAttribute("url", pageURL)));
                }

                x.Add(pages);

                // The resulting xml response
                String finalXML = x.ToString();

                // Only this path returns the project XML; every failure path returns a bare Error
                // result.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, finalXML);

            }
            catch (Exception ex)
            {
                try
                {
                    Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError);
                }
                catch
                {
                }
                // An exception thrown anywhere after validation ends here and replaces any partial
                // result with Error.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error);
            }
            finally
            {
                // respond to requestor
                Response.Clear();
                // This runs after early returns too, so those paths only need to set resultXML.
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }
        }
        #endregion page events

        #region private methods

        /// <summary>valid if all parameters are passed in</summary>
        /// <returns> true if all parameters are passed in </returns>
        private Boolean IsValidPostFormat()
        {
            // Returns false when clientID is missing or blank, and also on any parse failure,
            // which the catch logs.
            try
            {
                String sampleString = string.Empty;

                // Request.Params looks through the query string, form, cookies and server
                // variables.
                sampleString = Request.Params["clientID"];
                // A GUID given in any accepted form is normalised to 32 hex digits with no
                // hyphens, so "{A...}" and "a-..." give the same projectID.
                if (!string.IsNullOrWhiteSpace(sampleString))
                    projectID = new Guid(Request.Params["clientID"]).ToString("N");

                sampleString = Request.Params["version"];
                // A version that is not an Int64 throws here, and the post is then rejected.
                if (!string.IsNullOrWhiteSpace(sampleString))
                    sharePK = Int64.Parse(sampleString);

                // Only clientID is required; version may be absent.
                if (string.IsNullOrEmpty(projectID))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError);
                }
                catch
                {
                }
                return false;
            }
        }
        #endregion private methods       
    }
}
