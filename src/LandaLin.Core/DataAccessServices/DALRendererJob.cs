using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LandaLin.Core.Helpers;
using LandaLin.Core.Schemas.RendererJob;
using LandaLin.Core.Schemas.UserProject;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The render jobs of ordered items, which the render farm claims and the lab reports on.
    /// </summary>
    public class DALRendererJob : DALBaseDataAccessService
    {
        /// <summary>
        /// Queues a job for each item of the order: Q, or X for a payment still to come.
        /// </summary>
        public void QueueOrderRendererJob(string orderNumber, string status)
        {
            Execute("QueueOrderRendererJob", new SqlParameter("@orderNumber", orderNumber), new SqlParameter("@status", status));
        }

        /// <summary>
        /// Claims the job of the pk (the oldest queued one of projects in the XML version, any with 0, with -1) for the
        /// server; null when there is none.
        /// </summary>
        public RendererJob GetNextJobXML(string server, int projectXMLVersion, long pk)
        {
            DataTable rows = Execute("ClaimRendererJob", new SqlParameter("@server", server), new SqlParameter("@projectXMLVersion", projectXMLVersion), new SqlParameter("@pk", pk));
            return rows.Rows.Count > 0 ? Load(Convert.ToInt32(rows.Rows[0]["pk"]), true) : null;
        }

        /// <summary>
        /// The latest job of the user's project; without includeProject, the job without the project document.
        /// </summary>
        public RendererJob GetJobXMLByClientID(Guid userID, Guid clientID, bool includeProject)
        {
            return Find(userID.ToString("N"), clientID.ToString("N"), null, 0, includeProject);
        }

        public RendererJob GetJobXMLByOrderNumber(string orderNumber, int orderLine, bool includeProject)
        {
            return Find(null, null, orderNumber, orderLine, includeProject);
        }

        private RendererJob Find(string userID, string clientID, string orderNumber, int orderLine, bool includeProject)
        {
            DataTable rows = Execute("FindRendererJob", DBHelper.NewParameter("@userID", userID, true), DBHelper.NewParameter("@clientID", clientID, true),
                DBHelper.NewParameter("@orderNumber", orderNumber, true), new SqlParameter("@orderLine", orderLine));
            return rows.Rows.Count > 0 ? Load(Convert.ToInt32(rows.Rows[0]["pk"]), includeProject) : null;
        }

        /// <summary>
        /// The job with its item, and the project document it renders (the shared copy for a shared version) with the
        /// object store keys of the owner's images.
        /// </summary>
        private RendererJob Load(int pk, bool includeProject)
        {
            DataRow row = Execute("GetRendererJob", new SqlParameter("@pk", pk)).Rows[0];
            var job = new RendererJob
            {
                jobID = pk, orderNumber = (string)row["orderNumber"], orderLine = (int)row["orderLine"], status = (string)row["status"], server = row["server"] as string,
                order = new RendererJobOrder
                {
                    projectClientID = row["projectPK"] as string, userID = row["projectAccountID"] as string, sharedVersion = (long)row["userProjectSharedPK"],
                    sku = row["sku"] as string, description = row["description"] as string, quantity = (int)row["quantity"], pageCount = (int)row["printedPageCount"],
                },
            };
            var projects = new DALUserProject();
            ReturnCodes rc = ReturnCodes.Success;
            int documentPages = 0;
            Project project = job.order.sharedVersion > 0
                ? projects.GetUserProjectSharedXML(job.order.sharedVersion, job.order.projectClientID, ref rc)
                : projects.GetUserProjectXML(job.order.userID, job.order.projectClientID, ref documentPages, ref rc);
            if (project != null)
            {
                job.order.images = (projects.GetUserProjectImages(new Guid(job.order.projectClientID), new Guid(job.order.userID)) ?? new System.Collections.Generic.List<Objects.TotalImage>())
                    .Select(i => new RendererJobOrderImage { id = i.clientID, path = i.filePath })
                    .Concat((project.images?.image ?? new ProjectImagesImage[0]).Where(i => i.isServerResource)
                        .Select(i => new RendererJobOrderImage { id = i.id, isServerResource = true, path = i.id })).ToArray();
                job.order.project = includeProject ? project : null;
            }
            return job;
        }

        /// <summary>
        /// Sets the jobs' status, with the lab's message and the manager's override; gives the number of jobs updated.
        /// </summary>
        public int UpdateRenderJobStatus(string[] jobIDs, char status, string message, string managerOverride, bool b)
        {
            return jobIDs.Sum(id => UpdateRenderJobStatus(int.Parse(id), status, message, managerOverride, b));
        }

        public int UpdateRenderJobStatus(int jobID, char status, string message, string managerOverride, bool b)
        {
            return Convert.ToInt32(Execute("UpdateRendererJobStatus", new SqlParameter("@pk", jobID), new SqlParameter("@status", status.ToString()),
                DBHelper.NewParameter("@message", message, true), DBHelper.NewParameter("@managerOverride", managerOverride, true))
                .Rows[0]["updated"]);
        }
    }
}
