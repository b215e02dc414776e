using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Affirma.ThreeSharp.Wrapper;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Schemas.RendererProject;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Sharing a project (a copy of its document, whose pages the renderer draws into the share's preview folder of the
    /// webview bucket), proofs, and working on a project together: invitations, the team, and sections checked out.
    /// </summary>
    public partial class DALUserProject
    {
        private static readonly XmlSerializer collateralSerializer = new XmlSerializer(typeof(UserProjectCollateral));

        /// <summary>
        /// The share's preview folder in the webview bucket: previews/{project}/{share}, or previews/{project}_{share}
        /// where newPath is not set.
        /// </summary>
        public string GetProjectPreviewPath(string projectClientIdN, long sharePK, bool newPath)
        {
            return "previews/" + projectClientIdN + (newPath ? "/" : "_") + sharePK;
        }

        /// <summary>
        /// The preview folder of the projects shared before shares had versions.
        /// </summary>
        public string GetOldProjectPreviewPath(string projectClientIdN)
        {
            return "previews/" + projectClientIdN;
        }

        /// <summary>
        /// Shares the account's project as the posted document: a new share, whose renderer XML (the pages to draw,
        /// {pageID}.jpg) goes into its preview folder; rc PROJECT_INVALID_ID when the account has no such project.
        /// </summary>
        public void ShareUserProject(string accountID, string clientIdN, string projectXml, ref ReturnCodes rc, ref long sharePK)
        {
            Project project = XMLValidator.FromXML<Project>(projectXml, false);
            XmlElement ratio = (project.Any ?? new XmlElement[0]).FirstOrDefault(e => e.LocalName == "ratio");
            DataTable rows = Execute("ShareUserProject", new SqlParameter("@accountID", accountID), new SqlParameter("@clientID", ToGuidN(clientIdN)),
                new SqlParameter("@ratio", ratio == null ? (object)DBNull.Value : XmlConvert.ToDouble(ratio.InnerText)), new SqlParameter("@xml", projectXml));
            if (rows.Rows.Count == 0)
            {
                rc = ReturnCodes.PROJECT_INVALID_ID;
                return;
            }
            sharePK = Convert.ToInt64(rows.Rows[0]["id"]);

            string[] pages = (project.pages == null || project.pages.page == null ? new ProjectPagesPage[0] : project.pages.page).Select(p => p.id + ".jpg").ToArray();
            var collateral = new UserProjectCollateral
            {
                numPages = pages.Length,
                title = project.name,
                style = project.style.ToString(),
                subtype = project.type.ToString(),
                cover = project.cover,
                items = new UserProjectCollateralItems { filename = pages },
            };
            new ThreeSharpWrapper(Pilot.Access["awsAccessKeyId"], Pilot.Access["awsSecretAccessKey"])
                .AddStringObject(Pilot.Access["webviewBucket"], GetProjectPreviewPath(ToGuidN(clientIdN), sharePK, true) + "/collateral.xml", ToXml(collateralSerializer, collateral), false);
            rc = ReturnCodes.Success;
        }

        /// <summary>
        /// The renderer XML of a share, from its preview folder; rc ReturnErrorNoData when there is none.
        /// </summary>
        public UserProjectCollateral GetUserProjectRendererXML(string projectClientIdN, long sharePK, out ReturnCodes rc, bool newPath)
        {
            return ReadCollateral(GetProjectPreviewPath(projectClientIdN, sharePK, newPath), out rc);
        }

        public UserProjectCollateral GetOldUserProjectRendererXML(string projectClientIdN, out ReturnCodes rc)
        {
            return ReadCollateral(GetOldProjectPreviewPath(projectClientIdN), out rc);
        }

        private static UserProjectCollateral ReadCollateral(string previewPath, out ReturnCodes rc)
        {
            string file = Path.GetTempFileName();
            try
            {
                rc = new S3Helper(Pilot.Access["webviewBucket"]).GetFileFromS3(previewPath + "/collateral.xml", file) ? ReturnCodes.Success : ReturnCodes.ReturnErrorNoData;
                return rc == ReturnCodes.Success ? (UserProjectCollateral)collateralSerializer.Deserialize(new StringReader(File.ReadAllText(file))) : null;
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The shared document's page aspect ratio, -1 when it did not give one.
        /// </summary>
        public double GetUserProjectSharedAspectRatio(long sharePK)
        {
            DataTable rows = Execute("GetUserProjectShared", new SqlParameter("@sharePK", sharePK));
            return rows.Rows.Count > 0 && rows.Rows[0]["ratio"] != DBNull.Value ? (double)rows.Rows[0]["ratio"] : -1;
        }

        /// <summary>
        /// The shared copy (the document as it was shared) of the version of the project; rc PROJECT_INVALID_ID when the
        /// version is not of the project.
        /// </summary>
        public Project GetUserProjectSharedXML(long shareVersion, string projectClientId, ref ReturnCodes rc)
        {
            DataTable rows = Execute("GetUserProjectShared", new SqlParameter("@sharePK", shareVersion));
            if (rows.Rows.Count == 0 || (string)rows.Rows[0]["clientID"] != ToGuidN(projectClientId))
            {
                rc = ReturnCodes.PROJECT_INVALID_ID;
                return null;
            }
            rc = ReturnCodes.Success;
            return XMLValidator.FromXML<Project>((string)rows.Rows[0]["xml"], false);
        }

        /// <summary>
        /// The share of the id; rc PROJECT_INVALID_ID when there is none.
        /// </summary>
        public UserProjectShared GetUserProjectShared(long sharePK, out ReturnCodes rc)
        {
            DataTable rows = Execute("GetUserProjectShared", new SqlParameter("@sharePK", sharePK));
            rc = rows.Rows.Count > 0 ? ReturnCodes.Success : ReturnCodes.PROJECT_INVALID_ID;
            return rows.Rows.Count > 0
                ? new UserProjectShared { ID = sharePK, ClientID = new Guid((string)rows.Rows[0]["clientID"]), UserID = new Guid((string)rows.Rows[0]["accountID"]) }
                : null;
        }

        /// <summary>
        /// The account's shares between the dates, the latest first:
        /// &lt;shares&gt;&lt;share&gt;&lt;UserProjectSharedPK/&gt;&lt;projectID/&gt;&lt;clientID/&gt;&lt;name/&gt;&lt;shared/&gt;&lt;/share&gt;...
        /// </summary>
        public string ShareUserProjectHistory(string accountID, DateTime fromDate, DateTime toDate, ref ReturnCodes rc)
        {
            DataTable rows = Execute("GetUserProjectShares", new SqlParameter("@accountID", accountID),
                new SqlParameter("@fromDate", fromDate == DateTime.MinValue ? (object)DBNull.Value : fromDate),
                new SqlParameter("@toDate", toDate == DateTime.MaxValue ? (object)DBNull.Value : toDate));
            var xml = new StringBuilder("<shares>");
            foreach (DataRow row in rows.Rows)
            {
                xml.Append("<share><UserProjectSharedPK>").Append(row["id"]).Append("</UserProjectSharedPK><projectID>").Append(row["projectID"])
                    .Append("</projectID><clientID>").Append(row["clientID"]).Append("</clientID><name>").Append(SecurityElement.Escape(row["name"] as string ?? ""))
                    .Append("</name><shared>").Append(((DateTime)row["shared"]).ToString("s")).Append("</shared></share>");
            }
            rc = ReturnCodes.Success;
            return xml.Append("</shares>").ToString();
        }

        /// <summary>
        /// All the account's shares, as ShareUserProjectHistory gives them.
        /// </summary>
        public string UserProjectShareList(string accountID, ref ReturnCodes rc)
        {
            return ShareUserProjectHistory(accountID, DateTime.MinValue, DateTime.MaxValue, ref rc);
        }

        /// <summary>
        /// Records a proof of the pages asked for the account's project, for the renderer; rc PROJECT_INVALID_ID when the
        /// account has no such project.
        /// </summary>
        public void RequestUserProjectProof(long serverProjectID, string accountID, string clientIdN, string projectXml, string pagesToRender,
            ProofType proofType, ref ReturnCodes rc)
        {
            DataTable rows = Execute("RequestUserProjectProof", new SqlParameter("@projectID", serverProjectID), new SqlParameter("@accountID", accountID),
                new SqlParameter("@clientID", ToGuidN(clientIdN)), new SqlParameter("@proofType", (int)proofType),
                new SqlParameter("@pagesToRender", pagesToRender), new SqlParameter("@xml", projectXml));
            rc = FoundOrInvalid(rows);
        }

        /// <summary>
        /// Invites the e-mail address that the request names (&lt;email/&gt;, with an optional &lt;role/&gt;) to the project,
        /// and mails it the invitation's id; BadXml without an address, PROJECT_INVALID_ID when the account may not act on
        /// the project.
        /// </summary>
        public void UserProjectCollaborationRequest(string accountID, long projectID, string installationIdN, string requestXml, out long offerID, out ReturnCodes status)
        {
            offerID = 0;
            XDocument request = XDocument.Parse(requestXml.TrimStart('\uFEFF'));
            string email = (string)request.Descendants().FirstOrDefault(e => e.Name.LocalName == "email");
            if (string.IsNullOrWhiteSpace(email))
            {
                status = ReturnCodes.BadXml;
                return;
            }
            DataTable rows = Execute("AddCollaborationRequest", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID),
                new SqlParameter("@email", email.Trim()), DBHelper.NewParameter("@role", (string)request.Descendants().FirstOrDefault(e => e.Name.LocalName == "role"), true),
                new SqlParameter("@xml", requestXml));
            if (rows.Rows.Count == 0)
            {
                status = ReturnCodes.PROJECT_INVALID_ID;
                return;
            }
            offerID = Convert.ToInt64(rows.Rows[0]["id"]);
            var mail = new MailMessage { Subject = "An invitation to work on \"" + rows.Rows[0]["name"] + "\"" };
            mail.To.Add(email.Trim());
            mail.Body = "You are invited to work on the project \"" + rows.Rows[0]["name"] + "\". Your invitation is " + offerID + ".\n";
            ProjectAd.Send(mail);
            status = ReturnCodes.ReturnOk;
        }

        /// <summary>
        /// The invited account joins the project's team; PROJECT_INVALID_ID when the invitation is not the account's.
        /// </summary>
        public void UserProjectAcceptCollaborationRequest(string accountID, string invitationID, string installationIdN, out long projectID, out ReturnCodes status)
        {
            DataTable rows = Execute("AcceptCollaborationRequest", new SqlParameter("@accountID", accountID), new SqlParameter("@requestID", long.Parse(invitationID)));
            projectID = rows.Rows.Count > 0 ? Convert.ToInt64(rows.Rows[0]["projectID"]) : 0;
            status = rows.Rows.Count > 0 ? ReturnCodes.ReturnOk : ReturnCodes.PROJECT_INVALID_ID;
        }

        /// <summary>
        /// The reply listing the project's owner and team:
        /// &lt;team&gt;&lt;member&gt;&lt;accountID/&gt;&lt;email/&gt;&lt;firstName/&gt;&lt;lastName/&gt;&lt;role/&gt;&lt;/member&gt;...;
        /// PROJECT_INVALID_ID when the account may not act on the project.
        /// </summary>
        public string UserProjectCollaborationTeam(string accountID, long projectID, string installationIdN)
        {
            if (GetUserProjectOwner(projectID, accountID) == null)
            {
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.PROJECT_INVALID_ID);
            }
            var xml = new StringBuilder("<team>");
            foreach (DataRow row in Execute("GetProjectTeam", new SqlParameter("@projectID", projectID)).Rows)
            {
                xml.Append("<member><accountID>").Append(row["id"]).Append("</accountID><email>").Append(SecurityElement.Escape((string)row["email"]))
                    .Append("</email><firstName>").Append(SecurityElement.Escape(row["firstName"] as string ?? "")).Append("</firstName><lastName>")
                    .Append(SecurityElement.Escape(row["lastName"] as string ?? "")).Append("</lastName><role>").Append(SecurityElement.Escape(row["role"] as string ?? ""))
                    .Append("</role></member>");
            }
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnOk, xml.Append("</team>").ToString());
        }

        /// <summary>
        /// Gives the team's members that the XML lists (&lt;member&gt;&lt;accountID/&gt;&lt;role/&gt;&lt;/member&gt;...) their roles.
        /// </summary>
        public void UserProjectCollaborationTeamEdit(string accountID, long projectID, string installationIdN, string teamXml, out ReturnCodes status)
        {
            status = UpdateTeam(accountID, projectID, teamXml, false);
        }

        /// <summary>
        /// Takes the team's members that the XML lists off the team, with the sections they hold.
        /// </summary>
        public void UserProjectCollaborationTeamDelete(string accountID, long projectID, string installationIdN, string teamXml, out ReturnCodes status)
        {
            status = UpdateTeam(accountID, projectID, teamXml, true);
        }

        /// <summary>
        /// Only the project's owner changes its team: AccountLacksRequiredPermission for anyone else.
        /// </summary>
        private ReturnCodes UpdateTeam(string accountID, long projectID, string teamXml, bool remove)
        {
            foreach (XElement member in XDocument.Parse(teamXml.TrimStart('\uFEFF')).Descendants().Where(e => e.Name.LocalName == "member"))
            {
                DataTable rows = Execute("UpdateProjectTeamMember", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID),
                    new SqlParameter("@memberID", ToGuidN((string)member.Elements().First(e => e.Name.LocalName == "accountID"))),
                    DBHelper.NewParameter("@role", (string)member.Elements().FirstOrDefault(e => e.Name.LocalName == "role"), true),
                    new SqlParameter("@remove", remove));
                if (Convert.ToInt32(rows.Rows[0]["found"]) == 0)
                {
                    return ReturnCodes.AccountLacksRequiredPermission;
                }
            }
            return ReturnCodes.ReturnOk;
        }

        /// <summary>
        /// Checks the section out to the account. SECTION_CHECKED_OUT, with the holder's e-mail address and the time,
        /// when another account holds it and the project's owner does not override; PROJECT_INVALID_ID when the account
        /// may not act on the project.
        /// </summary>
        public void UserProjectSectionCheckout(string accountID, long projectID, string installationIdN, string sectionIdN, bool overrideOwner,
            ref string checkedOutBy, ref string checkedOutSince, ref ReturnCodes result)
        {
            DataTable rows = Execute("CheckoutProjectSection", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID),
                new SqlParameter("@installationID", installationIdN), new SqlParameter("@sectionID", sectionIdN), new SqlParameter("@overrideOwner", overrideOwner));
            if (Convert.ToInt32(rows.Rows[0]["found"]) == 0)
            {
                result = ReturnCodes.PROJECT_INVALID_ID;
                return;
            }
            checkedOutBy = (string)rows.Rows[0]["email"];
            checkedOutSince = ((DateTime)rows.Rows[0]["since"]).ToString("s");
            result = (string)rows.Rows[0]["accountID"] == accountID ? ReturnCodes.OPERATION_SUCCESSFUL : ReturnCodes.SECTION_CHECKED_OUT;
        }

        /// <summary>
        /// Checks the section in; SECTION_CHECKED_OUT when another account holds it and the project's owner does not
        /// override, PROJECT_INVALID_ID when the account may not act on the project.
        /// </summary>
        public void UserProjectSectionCheckin(string accountID, long projectID, string installationIdN, string sectionIdN, out ReturnCodes status, bool overrideOwner)
        {
            DataTable rows = Execute("CheckinProjectSection", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID),
                new SqlParameter("@sectionID", sectionIdN), new SqlParameter("@overrideOwner", overrideOwner));
            status = Convert.ToInt32(rows.Rows[0]["found"]) == 0 ? ReturnCodes.PROJECT_INVALID_ID
                : rows.Rows[0]["accountID"] != DBNull.Value ? ReturnCodes.SECTION_CHECKED_OUT : ReturnCodes.ReturnOk;
        }

        /// <summary>
        /// The reply listing the project's checked-out sections:
        /// &lt;sections&gt;&lt;section&gt;&lt;sectionID/&gt;&lt;checkedOutBy/&gt;&lt;checkedOutSince/&gt;&lt;/section&gt;...;
        /// PROJECT_INVALID_ID when the account may not act on the project.
        /// </summary>
        public string UserProjectSectionCheckoutList(string accountID, long projectID, string installationIdN)
        {
            if (GetUserProjectOwner(projectID, accountID) == null)
            {
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.PROJECT_INVALID_ID);
            }
            var xml = new StringBuilder("<sections>");
            foreach (DataRow row in Execute("GetProjectSectionCheckouts", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID)).Rows)
            {
                xml.Append("<section><sectionID>").Append(row["sectionID"]).Append("</sectionID><checkedOutBy>").Append(SecurityElement.Escape((string)row["email"]))
                    .Append("</checkedOutBy><checkedOutSince>").Append(((DateTime)row["since"]).ToString("s")).Append("</checkedOutSince></section>");
            }
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnOk, xml.Append("</sections>").ToString());
        }
    }
}
