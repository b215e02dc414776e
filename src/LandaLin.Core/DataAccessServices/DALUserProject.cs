using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Schemas.PublishedUserProject;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// User projects: their documents, published versions and ads. Projects are named by the server's id (projectID)
    /// or by their owner and client id (a GUID, dashed or "N"). The latest document read is kept in the cache
    /// directory, {globalCacheDirectory}projects/{owner}/{clientID}.xml, until the project is purged.
    /// </summary>
    public partial class DALUserProject : DALBaseDataAccessService
    {
        /// <summary>
        /// An XmlSerializer is costly to build, so one instance serves every call. Serialize and
        /// Deserialize may be used from several threads at once.
        /// </summary>
        private static readonly XmlSerializer projectSerializer = new XmlSerializer(typeof(Project));

        private static string CachePath(string ownerAccountID, string projectClientID)
        {
            // The client id is put in "N" form so that its dashed and "N" forms name the same
            // file. The owner id is used as given, so callers must always pass it in one form.
            return Path.Combine(Pilot.Access["globalCacheDirectory"], "projects", ownerAccountID, ToGuidN(projectClientID) + ".xml");
        }

        private static string ToXml(Project project)
        {
            return ToXml(projectSerializer, project);
        }

        /// <summary>
        /// Success when the procedure found the project (its "found" count is not 0), PROJECT_INVALID_ID otherwise.
        /// </summary>
        private static ReturnCodes FoundOrInvalid(DataTable rows)
        {
            // Only the first row is read. The procedure must always return one, because an empty
            // table throws.
            return Convert.ToInt32(rows.Rows[0]["found"]) > 0 ? ReturnCodes.Success : ReturnCodes.PROJECT_INVALID_ID;
        }

        private static int PageCount(Project project)
        {
            // A document with no pages element, or with no page in it, counts 0.
            return project.pages == null || project.pages.page == null ? 0 : project.pages.page.Length;
        }

        /// <summary>
        /// Keeps a document that could not be committed, {globalCacheDirectory}failedProjects/{time}_{guid}.xml,
        /// and gives its file name.
        /// </summary>
        public static string SaveFailedUserProject(string xml)
        {
            string directory = Path.Combine(Pilot.Access["globalCacheDirectory"], "failedProjects");
            Directory.CreateDirectory(directory);
            // The name is the UTC time to the second plus a new GUID, so two failures in the same
            // second still get their own files. The names sort by time.
            string fileName = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".xml");
            // A null document is kept as an empty file.
            File.WriteAllText(fileName, xml ?? "");
            return fileName;
        }

        /// <summary>
        /// The owner of the project when the account may act on it; null otherwise.
        /// </summary>
        public string GetUserProjectOwner(long projectID, string accountID)
        {
            DataTable rows = Execute("GetUserProjectOwner", new SqlParameter("@projectID", projectID), new SqlParameter("@accountID", accountID));
            // No row means the account may not act on the project.
            return rows.Rows.Count > 0 ? (string)rows.Rows[0]["accountID"] : null;
        }

        /// <summary>
        /// The same check, giving the owner and the project's client id ("N"); false when the account may not act on it.
        /// </summary>
        public bool GetUserProjectOwner(long projectID, string accountID, ref string ownerID, ref string projectClientID)
        {
            DataTable rows = Execute("GetUserProjectOwner", new SqlParameter("@projectID", projectID), new SqlParameter("@accountID", accountID));
            if (rows.Rows.Count == 0)
            {
                return false;
            }
            ownerID = (string)rows.Rows[0]["accountID"];
            projectClientID = (string)rows.Rows[0]["clientID"];
            return true;
        }

        /// <summary>
        /// The object store key of a project page's thumbnail, in the page thumbnails' bucket:
        /// {prefix}/{owner}/{project}/{page}[_sc].jpg (_sc for the store client's).
        /// </summary>
        public static string GetProjectPageThumbnailPath(string pageClientIdN, Guid projectGUID, string ownerID, bool isSC)
        {
            string prefix = global::Core.Helpers.ServerDataCache.Instance.VellevanS3Bucket.Values
                .First(bucket => bucket.flags == global::Core.Helpers.VellevanS3BucketFlags.PROJECT_PAGE_THUMBNAIL).prefix;
            // First throws when no bucket carries the flag. For example, page abc with isSC gives
            // abc_sc.jpg under the owner and project.
            return FilesHelper.GetS3Path(prefix, pageClientIdN + (isSC ? "_sc" : ""), FileTypes.Jpg, projectGUID, ownerID);
        }

        /// <summary>
        /// Stores the URL of the project's thumbnail (the store client's with isSC).
        /// </summary>
        public void UpdateUserProjectThumbnail(long projectID, string url, bool isSC)
        {
            Execute("UpdateUserProjectThumbnail", new SqlParameter("@projectID", projectID), new SqlParameter("@url", url), new SqlParameter("@isSC", isSC));
        }

        /// <summary>
        /// The number of images in a project's image list (none when it has no list); with serverResourcesOnly, only the
        /// server's resources.
        /// </summary>
        public static int GetProjectImagesCount(ProjectImages images, bool serverResourcesOnly)
        {
            // A missing list or image array counts 0. With serverResourcesOnly false, every image
            // is counted.
            return images == null || images.image == null ? 0 : images.image.Count(image => !serverResourcesOnly || image.isServerResource);
        }

        /// <summary>
        /// The number of pages a project prints (those of its document).
        /// </summary>
        public static int GetTotalProjectPageCount(Project project, string accountID)
        {
            return PageCount(project);
        }

        public static int GetProjectPageCount(Project project)
        {
            return PageCount(project);
        }

        /// <summary>
        /// The project's pages with the URLs of their images (the owner's uploads, under the uploadImagePrefix of the
        /// cache), &lt;pages&gt;&lt;page id="" url=""/&gt;...&lt;/pages&gt;, and the first page's URL as the thumbnail.
        /// </summary>
        public static string GetProjectPages(Project project, string accountID, ref string thumbnailURL)
        {
            string prefix = (string)global::Core.Helpers.ServerDataCache.Instance.AppValues["uploadImagePrefix"];
            var image = new DALUserImage();
            var pages = (PageCount(project) == 0 ? new ProjectPagesPage[0] : project.pages.page).Select(page =>
            {
                // A page id that is not a GUID is not looked up and gets an empty URL, as does a
                // page with no matching image.
                DataRow row = Guid.TryParse(page.id, out Guid id) ? image.GetUserImageRow("GetUserImage", new SqlParameter("@accountID", accountID), id.ToString("N")) : null;
                // The prefix and the stored filePath are joined with nothing between them.
                return new { page.id, url = row == null ? "" : prefix + row["filePath"] };
            }).ToList();
            // The thumbnail is the first page's URL. It is empty when there are no pages or the
            // first page has no image.
            thumbnailURL = pages.Count == 0 ? "" : pages[0].url;
            return new XElement("pages", pages.Select(p => new XElement("page", new XAttribute("id", p.id),
                new XAttribute("url", p.url)))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The page whose image shows the project (its first); empty when it has none.
        /// </summary>
        public static string GetProjectThumbnailPageID(Project project)
        {
            return PageCount(project) > 0 ? project.pages.page[0].id : string.Empty;
        }

        /// <summary>
        /// 1 when the project's document has text for the spine (&lt;spineText&gt;), 0 otherwise.
        /// </summary>
        public static int GetSpineTextFlag(Project project)
        {
            // Only the document's unknown elements (Any) are looked at. Text of only white space
            // counts as no spine text.
            return (project.Any ?? new XmlElement[0]).Any(e => e.LocalName == "spineText" && e.InnerText.Trim().Length > 0) ? 1 : 0;
        }

        /// <summary>
        /// The token's account's own project document; rc PROJECT_INVALID_ID when it has no such project.
        /// </summary>
        public Project GetUserProjectXML(AccountToken token, string projectClientIdN, ref ReturnCodes rc)
        {
            int pageCount = 0;
            // The page count is worked out and dropped. The token's account is both the owner and
            // the reader.
            return GetUserProjectXML(token.token.accountID, projectClientIdN, ref pageCount, ref rc);
        }

        /// <summary>
        /// The user's images in the user's project (server resources aside), with the stored file of each one uploaded;
        /// null when the user has no such project.
        /// </summary>
        public List<TotalImage> GetUserProjectImages(Guid projectClientID, Guid userID)
        {
            string accountID = userID.ToString("N");
            DataTable project = Execute("GetUserProject", new SqlParameter("@accountID", accountID), new SqlParameter("@clientID", projectClientID.ToString("N")));
            if (project.Rows.Count == 0)
            {
                return null;
            }
            // This reads the database row, not the cached document.
            Project document = XMLValidator.FromXML<Project>((string)project.Rows[0]["xml"], false);
            // Ids are put in "N" form to match the clientID column of the uploaded images.
            var images = (document.images == null || document.images.image == null ? new ProjectImagesImage[0] : document.images.image)
                .Where(image => !image.isServerResource).Select(image => new TotalImage { clientID = ToGuidN(image.id) }).ToList();
            // One query covers all images, with their ids joined by commas. A project with no
            // images sends an empty list.
            DataTable uploaded = Execute("GetUploadedUserImages", new SqlParameter("@accountID", accountID),
                new SqlParameter("@clientIDs", string.Join(",", images.Select(image => image.clientID))));
            foreach (DataRow row in uploaded.Rows)
            {
                // An id that occurs twice in the document gives two entries, and both take the
                // uploaded file's data. The (int) cast throws on a null quality.
                foreach (TotalImage image in images.Where(image => image.clientID == (string)row["clientID"]))
                {
                    image.uploaded = true;
                    image.filePath = row["filePath"] as string;
                    image.fileHash = row["fileHash"] as string;
                    image.quality = (int)row["quality"];
                }
            }
            return images;
        }

        /// <summary>
        /// Deletes the cached document of the project; false when it could not be deleted.
        /// </summary>
        public bool PurgeCachedProject(string ownerAccountID, string projectClientID)
        {
            try
            {
                // File.Delete does nothing for a missing file, so having no cached copy still
                // gives true. A missing owner directory throws DirectoryNotFoundException, which
                // is an IOException, and gives false. Other exceptions, such as denied access, are
                // not caught.
                File.Delete(CachePath(ownerAccountID, projectClientID));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the document as the owner's project (a new one, or over the project of the same client id), and
        /// publishes it as a new version with autoPublish. No flag is defined; the upload page passes 0.
        /// </summary>
        public void CommitUserProject(Project project, bool accessAnywhere, bool advisorRole, bool autoPublish, string ownerAccountID,
            string installationID, out long userProjectPK, out ReturnCodes rc, int flags)
        {
            // The cached document is not touched here, and GetUserProjectXML keeps reading it
            // until PurgeCachedProject removes it. A parentProjectID of 0 or less is stored as
            // NULL.
            DataTable rows = Execute("CommitUserProject",
                new SqlParameter("@accountID", ownerAccountID),
                new SqlParameter("@clientID", ToGuidN(project.id)),
                new SqlParameter("@installationID", installationID),
                new SqlParameter("@parentProjectID", project.parentProjectID > 0 ? (object)project.parentProjectID : DBNull.Value),
                DBHelper.NewParameter("@name", project.name, true),
                new SqlParameter("@productTypeID", project.type),
                new SqlParameter("@productSubTypeID", project.style),
                new SqlParameter("@projectXMLVersion", project.version),
                new SqlParameter("@pageCount", PageCount(project)),
                new SqlParameter("@accessAnywhere", accessAnywhere),
                new SqlParameter("@advisorRole", advisorRole),
                new SqlParameter("@xml", ToXml(project)));
            // The cast needs the procedure's id column to be a bigint.
            userProjectPK = (long)rows.Rows[0]["id"];
            rc = ReturnCodes.Success;
            // The publish result replaces Success in rc. Every auto-publish gets a new version id.
            if (autoPublish)
            {
                PublishUserProject(ownerAccountID, project.id, installationID, Guid.NewGuid().ToString("N"), ref rc, true, true, false);
            }
        }

        /// <summary>
        /// The owner's project document (from the cache, or from the database into the cache) and its page count;
        /// rc PROJECT_INVALID_ID when the owner has no such project.
        /// </summary>
        public Project GetUserProjectXML(string ownerAccountID, string clientID, ref int pageCount, ref ReturnCodes rc)
        {
            string cachePath = CachePath(ownerAccountID, clientID);
            string xml;
            // A cached copy is used as it is, with no check against the database.
            if (File.Exists(cachePath))
            {
                xml = File.ReadAllText(cachePath);
            }
            else
            {
                DataTable rows = Execute("GetUserProject", new SqlParameter("@accountID", ownerAccountID), new SqlParameter("@clientID", ToGuidN(clientID)));
                if (rows.Rows.Count == 0)
                {
                    rc = ReturnCodes.PROJECT_INVALID_ID;
                    return null;
                }
                xml = (string)rows.Rows[0]["xml"];
                // CreateDirectory does nothing when the directory exists. The database copy is
                // cached before it is parsed, so a document that does not parse is still cached.
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, xml);
            }
            // Both sources are parsed the same way, and rc becomes Success only after parsing.
            Project project = XMLValidator.FromXML<Project>(xml, false);
            pageCount = PageCount(project);
            rc = ReturnCodes.Success;
            return project;
        }

        /// <summary>
        /// Lists the images of the project that the owner has not uploaded (server resources aside):
        /// &lt;missingContent&gt;&lt;image&gt;&lt;id/&gt;&lt;/image&gt;...&lt;/missingContent&gt;. With useTableMethod the
        /// database looks up every image in one query, otherwise one image a query.
        /// </summary>
        public bool CheckUserProject(string ownerAccountID, Project project, int pageCount, bool useTableMethod, ref string missingContentXml, ref ReturnCodes rc)
        {
            var images = (project.images == null || project.images.image == null ? new ProjectImagesImage[0] : project.images.image)
                .Where(image => !image.isServerResource).ToList();
            var uploaded = new HashSet<string>();
            // The table method runs one query with every id joined by commas; otherwise there is
            // one query for each id. With no images, the table method still runs one query with an
            // empty list, and the other runs none.
            foreach (string clientIDs in useTableMethod
                ? new[] { string.Join(",", images.Select(image => ToGuidN(image.id))) }
                : images.Select(image => ToGuidN(image.id)).ToArray())
            {
                foreach (DataRow row in Execute("GetUploadedUserImages", new SqlParameter("@accountID", ownerAccountID), new SqlParameter("@clientIDs", clientIDs)).Rows)
                {
                    // Returned client ids are matched against the "N" form, so the procedure must
                    // give them in that form.
                    uploaded.Add((string)row["clientID"]);
                }
            }
            var xml = new StringBuilder("<missingContent>");
            foreach (ProjectImagesImage image in images.Where(image => !uploaded.Contains(ToGuidN(image.id))))
            {
                // The id is written as the document holds it, escaped for XML. An id listed twice
                // in the images is reported twice.
                xml.Append("<image><id>").Append(SecurityElement.Escape(image.id)).Append("</id></image>");
            }
            missingContentXml = xml.Append("</missingContent>").ToString();
            rc = ReturnCodes.Success;
            // The result is always true; failures throw instead.
            return true;
        }

        /// <summary>
        /// Publishes the project's current document as the version. The publish page passes (true, true, false) for
        /// the three options, whose meaning is not known; nothing here depends on them.
        /// </summary>
        public void PublishUserProject(string accountID, string clientIdN, string installationIdN, string versionIdN, ref ReturnCodes rc,
            bool option1, bool option2, bool option3)
        {
            DataTable rows = Execute("PublishUserProject", new SqlParameter("@accountID", accountID), new SqlParameter("@clientID", ToGuidN(clientIdN)),
                new SqlParameter("@installationID", installationIdN), new SqlParameter("@versionID", versionIdN));
            rc = FoundOrInvalid(rows);
        }

        /// <summary>
        /// The account's published versions of the projects in the format version:
        /// &lt;publishedProjects&gt;&lt;project&gt;&lt;projectID/&gt;&lt;clientID/&gt;&lt;name/&gt;&lt;versionID/&gt;&lt;published/&gt;&lt;/project&gt;...
        /// </summary>
        public string UserProjectPublishList(string accountID, int projectVersion, ref ReturnCodes rc)
        {
            var xml = new StringBuilder("<publishedProjects>");
            foreach (DataRow row in Execute("UserProjectPublishList", new SqlParameter("@accountID", accountID), new SqlParameter("@projectXMLVersion", projectVersion)).Rows)
            {
                // The published time is written in the sortable "s" form, yyyy-MM-ddTHH:mm:ss,
                // with no time zone.
                xml.Append("<project><projectID>").Append(row["id"]).Append("</projectID><clientID>").Append(row["clientID"])
                    .Append("</clientID><name>").Append(SecurityElement.Escape(row["name"] as string ?? "")).Append("</name><versionID>").Append(row["versionID"])
                    .Append("</versionID><published>").Append(((DateTime)row["published"]).ToString("s")).Append("</published></project>");
            }
            rc = ReturnCodes.Success;
            return xml.Append("</publishedProjects>").ToString();
        }

        /// <summary>
        /// A published version of the owner's project (the latest when versionIdN is null); null when there is none.
        /// The document is left out when the client already holds that version (clientVersionIdN).
        /// </summary>
        public PublishedUserProject GetPublishedProject(string ownerAccountID, string clientIdN, long projectID, string versionIdN, string clientVersionIdN)
        {
            string xml;
            PublishedUserProject published = FindPublishedVersion(ownerAccountID, clientIdN, projectID, versionIdN, out xml);
            // A null clientVersionIdN differs from every version id, so the document is loaded.
            // When the client already holds the version, Project stays null.
            if (published != null && published.versionID != clientVersionIdN)
            {
                published.Project = XMLValidator.FromXML<Project>(xml, false);
            }
            return published;
        }

        /// <summary>
        /// The published version without its document, which comes apart in xml; null when there is none.
        /// </summary>
        private PublishedUserProject FindPublishedVersion(string ownerAccountID, string clientIdN, long projectID, string versionIdN, out string xml)
        {
            DataTable rows = Execute("GetPublishedUserProject", new SqlParameter("@accountID", ownerAccountID), new SqlParameter("@clientID", ToGuidN(clientIdN)),
                new SqlParameter("@projectID", projectID), DBHelper.NewParameter("@versionID", versionIdN, true));
            // xml is set before the empty case so that the out parameter is assigned on every
            // path.
            xml = null;
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = rows.Rows[0];
            xml = (string)row["xml"];
            return new PublishedUserProject { projectID = (long)row["id"], clientID = (string)row["clientID"], versionID = (string)row["versionID"] };
        }

        /// <summary>
        /// After a client crash: the server's copy of the project the posted document is of, with its latest published
        /// version; null when the account has no such project.
        /// </summary>
        public PublishedUserProject RecoverCrashedProject(string accountID, string projectXml)
        {
            // Only the posted document's id is used; none of its content reaches the result.
            string clientID = ToGuidN(XMLValidator.FromXML<Project>(projectXml, false).id);
            DataTable rows = Execute("GetUserProject", new SqlParameter("@accountID", accountID), new SqlParameter("@clientID", clientID));
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            string publishedXml;
            // A project that was never published gets a record with its id and client id but no
            // version id.
            PublishedUserProject published = FindPublishedVersion(accountID, clientID, -1, null, out publishedXml)
                ?? new PublishedUserProject { projectID = (long)rows.Rows[0]["id"], clientID = clientID };
            // Project is always the server's current document, not the published one.
            published.Project = XMLValidator.FromXML<Project>((string)rows.Rows[0]["xml"], false);
            return published;
        }

        /// <summary>
        /// Removes the published versions of the account's project; rc PROJECT_INVALID_ID when it has no such project.
        /// </summary>
        public void UnPublishUserProject(string accountID, string clientIdN, string installationIdN, ref ReturnCodes rc)
        {
            DataTable rows = Execute("UnPublishUserProject", new SqlParameter("@accountID", accountID), new SqlParameter("@clientID", ToGuidN(clientIdN)));
            rc = FoundOrInvalid(rows);
        }

        /// <summary>
        /// E-mails the ads made for the account's project to the account.
        /// </summary>
        public void ExportProjectAds(long projectID, string accountID, ref ReturnCodes rc)
        {
            var account = new Account();
            account.GetAccountByID(accountID);
            rc = ExportAds(projectID, accountID, account.EmailAddress);
        }

        /// <summary>
        /// E-mails the ads made for the account's project to the recipients (a comma list).
        /// </summary>
        public void ExportPSPA(long projectPK, string accountID, string recipients, out ReturnCodes rc)
        {
            rc = ExportAds(projectPK, accountID, recipients);
        }

        /// <summary>
        /// The export of a project's ads: one document, &lt;projectAds projectID=""&gt;&lt;ad projectID="" clientID=""
        /// name="" email=""&gt;{the ad's document}&lt;/ad&gt;...&lt;/projectAds&gt;, mailed as an attachment.
        /// </summary>
        private ReturnCodes ExportAds(long projectID, string accountID, string recipients)
        {
            // The ownership check comes first, so an account that may not act on the project gets
            // PROJECT_INVALID_ID whether or not it has ads.
            if (GetUserProjectOwner(projectID, accountID) == null)
            {
                return ReturnCodes.PROJECT_INVALID_ID;
            }
            DataTable ads = Execute("GetProjectAds", new SqlParameter("@projectID", projectID));
            if (ads.Rows.Count == 0)
            {
                // No mail is sent when the project has no ads.
                return ReturnCodes.ReturnErrorNoData;
            }
            var export = new StringBuilder("<projectAds projectID=\"" + projectID + "\">");
            foreach (DataRow ad in ads.Rows)
            {
                // The name and e-mail are escaped, but each ad's xml is appended as markup. It
                // must be a well-formed fragment for the export to stay one document.
                export.Append("<ad projectID=\"").Append(ad["id"]).Append("\" clientID=\"").Append(ad["clientID"])
                    .Append("\" name=\"").Append(SecurityElement.Escape(ad["name"] as string ?? "")).Append("\" email=\"")
                    .Append(SecurityElement.Escape((string)ad["email"])).Append("\">").Append(ad["xml"]).Append("</ad>");
            }
            export.Append("</projectAds>");

            var mail = new MailMessage { Subject = "The ads of project " + projectID, Body = ads.Rows.Count + " ads are attached." };
            // Empty entries from doubled or trailing commas are skipped. Spaces around an address
            // are not trimmed here.
            foreach (string recipient in recipients.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mail.To.Add(recipient);
            }
            // The attachment is the export in UTF-8, named ads_{projectID}.xml.
            mail.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(export.ToString())), "ads_" + projectID + ".xml", "text/xml"));
            ProjectAd.Send(mail);
            return ReturnCodes.Success;
        }

        /// <summary>
        /// Marks the account's white-label project finalized; rc PROJECT_INVALID_ID when it has no such project.
        /// </summary>
        public void WhiteLabelFinalization(long projectID, string accountID, ref ReturnCodes rc)
        {
            DataTable rows = Execute("FinalizeUserProject", new SqlParameter("@projectID", projectID), new SqlParameter("@accountID", accountID));
            rc = FoundOrInvalid(rows);
        }

        /// <summary>
        /// The user's project of the client id; null when there is none.
        /// </summary>
        public UserProject GetUserProject(Guid projectClientID, Guid userID)
        {
            DataTable rows = Execute("GetUserProject", new SqlParameter("@accountID", userID.ToString("N")), new SqlParameter("@clientID", projectClientID.ToString("N")));
            return rows.Rows.Count > 0 ? new UserProject(rows.Rows[0]) : null;
        }

        /// <summary>
        /// The account's projects, the latest changed first: projectID, clientID, name, pageCount, modified.
        /// </summary>
        public DataTable GetUserProjects(AccountToken token, out ReturnCodes rc)
        {
            rc = ReturnCodes.Success;
            return Execute("GetUserProjects", new SqlParameter("@accountID", token.token.accountID));
        }

        /// <summary>
        /// The reply with the store price of the account's project: its style's base price and its pages beyond those the
        /// base price covers, &lt;StorePricing projectID="" productType="" style="" sku="" pageCount="" basePrice=""
        /// extraPages="" pricePerExtraPage="" price=""/&gt;; PROJECT_INVALID_ID when the account has no such project,
        /// BadProductType when its product and style are not sold.
        /// </summary>
        public string GetUserProjectStorePricing(string accountID, long projectID)
        {
            DataTable rows = Execute("GetUserProjectStorePricing", new SqlParameter("@accountID", accountID), new SqlParameter("@projectID", projectID));
            // No row means the account has no such project. A row with a null basePrice means its
            // product and style have no price.
            if (rows.Rows.Count == 0 || rows.Rows[0]["basePrice"] == DBNull.Value)
            {
                return ReturnCodesHelper.BuildResultXML(rows.Rows.Count == 0 ? ReturnCodes.PROJECT_INVALID_ID : ReturnCodes.BadProductType);
            }
            DataRow row = rows.Rows[0];
            // Pages up to includedPages are covered by the base price, and fewer pages never lower
            // it. For example, 26 pages with 20 included give 6 extra pages, and 29.99 + 6 × 1.50
            // = 38.99.
            int extraPages = Math.Max(0, (int)row["pageCount"] - (int)row["includedPages"]);
            decimal price = (decimal)row["basePrice"] + extraPages * (decimal)row["pricePerExtraPage"];
            // This is the same two-decimal, point-separated format as the catalogue's prices.
            Func<decimal, string> money = amount => amount.ToString("0.00", CultureInfo.InvariantCulture);
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, new XElement("StorePricing",
                new XAttribute("projectID", projectID), new XAttribute("productType", row["productTypeID"]),
                new XAttribute("style", row["productSubTypeID"]), new XAttribute("sku", row["sku"] as string ?? ""),
                new XAttribute("pageCount", row["pageCount"]), new XAttribute("basePrice", money((decimal)row["basePrice"])),
                new XAttribute("extraPages", extraPages), new XAttribute("pricePerExtraPage", money((decimal)row["pricePerExtraPage"])),
                new XAttribute("price", money(price))).ToString());
        }

        /// <summary>
        /// The result is null when there is no project with the id. No account is checked.
        /// </summary>
        internal DataRow GetUserProjectRow(long projectID)
        {
            DataTable rows = Execute("GetUserProjectByID", new SqlParameter("@projectID", projectID));
            return rows.Rows.Count > 0 ? rows.Rows[0] : null;
        }

        /// <summary>
        /// The result is null when there is no project with the id. No account is checked.
        /// </summary>
        internal DataRow GetUserProjectWithOwner(long projectID)
        {
            DataTable rows = Execute("GetUserProjectWithOwner", new SqlParameter("@projectID", projectID));
            return rows.Rows.Count > 0 ? rows.Rows[0] : null;
        }
    }
}
