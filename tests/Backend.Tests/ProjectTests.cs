/*
 * Drives the project endpoints end to end. Documents are uploaded as multipart forms, then read
 * back through the other pages, through the database via Site.Scalar, and through the mail pickup
 * and failed-project directories under Site.Root. ProjectXml builds a minimal project document and
 * PostProject sends it with the caller's installationID and token. Upload wraps PostProject for
 * the upload page, demanding result 0 and returning the stored project ID that later calls and
 * queries use. Most tests upload with one freshly registered account, then repeat a call with
 * another account or a bad token to check the refusal code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Path prefixes for the project pages; Callefen holds the publish and publish-list pages.
        /// </summary>
        private const string Projects = "interactivedesigncore/Projects/Server/";
        private const string Callefen = "Vellevan_Server_CALLEFEN/Vellevan_Server/";

        /// <summary>
        /// Each given image is written as a client-side image with a path. One more server-resource
        /// image with a fresh ID and two pages are always added, so tests can expect a stored
        /// pageCount of 2 and a missing-content list limited to client images.
        /// </summary>
        private static string ProjectXml(Guid id, string name, params Guid[] images)
        {
            return "<Project><id>" + id + "</id><name>" + name + "</name><type>1</type><style>2</style><defaultFontFamily>Arial</defaultFontFamily><images>"
                + string.Concat(images.Select(image => "<image><id>" + image + "</id><isServerResource>false</isServerResource><path>a.jpg</path></image>"))
                + "<image><id>" + Guid.NewGuid() + "</id><isServerResource>true</isServerResource></image></images>"
                + "<pages><page><id>p1</id><pageType>P</pageType></page><page><id>p2</id></page></pages></Project>";
        }

        /// <summary>
        /// Posts a project document as the clients do: a file named projectXML, gzipped when asked.
        /// </summary>
        private static XElement PostProject(string page, TestAccount account, string xml, bool gzip = false, params (string name, string value)[] fields)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            if (gzip)
            {
                // The GZipStream must be disposed before ToArray so its final compressed block
                // reaches the MemoryStream; ToArray still works on the closed stream.
                var packed = new MemoryStream();
                using (var zip = new GZipStream(packed, CompressionMode.Compress))
                {
                    zip.Write(bytes, 0, bytes.Length);
                }
                bytes = packed.ToArray();
            }
            var form = new MultipartFormDataContent();
            // The document goes as a file part named projectXML; the credentials and extra fields
            // follow as plain form fields.
            form.Add(new ByteArrayContent(bytes), "projectXML", "project.xml");
            foreach (var field in new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields))
            {
                form.Add(new StringContent(field.Item2), field.Item1);
            }
            if (gzip)
            {
                // The gzip Content-Encoding header is set on the multipart content itself, not on
                // the file part.
                form.Headers.ContentEncoding.Add("gzip");
            }
            // The reply is parsed as XML, so a reply that is not XML makes XElement.Parse throw
            // and fails the test.
            return XElement.Parse(Site.Post(page, form));
        }

        private static long Upload(TestAccount account, string xml, bool gzip = false, params (string name, string value)[] fields)
        {
            XElement reply = PostProject("UserProjectUpload.aspx", account, xml, gzip, fields);
            // Fails the test at once unless the upload reports 0, so callers can rely on the
            // returned ID.
            Assert.Equal(0, Site.Result(reply));
            return (long)reply.Element("projectID");
        }

        private static XElement Call(string page, TestAccount account, params (string name, string value)[] fields)
        {
            return Site.GetXml(page, new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields).ToArray());
        }

        /// <summary>
        /// The e-mails written into the pickup directory since the given time.
        /// </summary>
        private static string[] MailsSince(DateTime since)
        {
            var directory = new DirectoryInfo(Path.Combine(Site.Root, "var", "mail"));
            // Returns an empty array when the mail directory does not exist yet. Files are chosen
            // by last write time in UTC, so mails written before since are ignored.
            return directory.Exists ? directory.GetFiles("*.eml").Where(f => f.LastWriteTimeUtc >= since).Select(f => File.ReadAllText(f.FullName)).ToArray() : new string[0];
        }

        private static string Attachment(string mail)
        {
            // Takes the text after the first lowercase attachment disposition header, then the
            // block between the first blank line and the next one (CRLF or LF line ends), and
            // reads it as base64. A mail without that header throws IndexOutOfRangeException.
            string base64 = mail.Split(new[] { "content-disposition: attachment" }, StringSplitOptions.None)[1].Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None)[1];
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim()));
        }

        [Fact]
        public void Upload_StoresTheProjectAndASecondCommitUpdatesItAndPublishes()
        {
            var account = TestAccount.Register();
            var id = Guid.NewGuid();

            long projectID = Upload(account, ProjectXml(id, "Our Book"));
            // The second upload reuses the client ID, is gzipped and asks to publish. Getting the
            // same projectID back shows the existing row is updated rather than a new one added.
            long again = Upload(account, ProjectXml(id, "Our Book 2"), true, ("publish", "1"));

            Assert.Equal(projectID, again);
            Assert.Equal("Our Book 2", Site.Scalar("SELECT name FROM UserProjects WHERE id = @id", ("@id", projectID)));
            // pageCount 2 matches the two page elements ProjectXml writes.
            Assert.Equal(2, Convert.ToInt32(Site.Scalar("SELECT pageCount FROM UserProjects WHERE id = @id", ("@id", projectID))));
            // With publish=1 the document XML lands in PublishedUserProjects; the check looks for
            // its font element.
            Assert.Contains("<defaultFontFamily>Arial</defaultFontFamily>", (string)Site.Scalar("SELECT xml FROM PublishedUserProjects WHERE projectID = @id", ("@id", projectID)));
        }

        [Fact]
        public void Upload_RefusesABadTokenAnotherAccountsProjectAndMalformedXml()
        {
            var owner = TestAccount.Register();
            var other = TestAccount.Register();
            var id = Guid.NewGuid();
            long projectID = Upload(owner, ProjectXml(id, "Mine"));

            var badToken = new TestAccount { InstallationID = owner.InstallationID, Token = "not a token" };
            // A bad token gives -1005. A valid account naming another account's projectID gives
            // -1403, and the stored name stays Mine.
            Assert.Equal(-1005, Site.Result(PostProject("UserProjectUpload.aspx", badToken, ProjectXml(id, "Taken"))));
            Assert.Equal(-1403, Site.Result(PostProject("UserProjectUpload.aspx", other, ProjectXml(id, "Taken"), false, ("projectID", projectID.ToString()))));
            Assert.Equal("Mine", Site.Scalar("SELECT name FROM UserProjects WHERE id = @id", ("@id", projectID)));

            string marker = Guid.NewGuid().ToString();
            // The body is cut off after the opening id, so the upload fails with -1. The unique
            // marker lets the test find this body among the files saved under
            // var/cache/failedProjects.
            Assert.Equal(-1, Site.Result(PostProject("UserProjectUpload.aspx", owner, "<Project><id>" + marker)));
            Assert.Contains(Directory.GetFiles(Path.Combine(Site.Root, "var", "cache", "failedProjects")), f => File.ReadAllText(f).Contains(marker));
        }

        [Fact]
        public void UserProjectCheck_ListsTheImagesNotUploaded()
        {
            var account = TestAccount.Register();
            Guid uploaded = Guid.NewGuid(), missing = Guid.NewGuid(), project = Guid.NewGuid();
            Upload(account, ProjectXml(project, "Check", uploaded, missing));
            // Only the first image is recorded as uploaded, stored in N format (no hyphens)
            // against this account.
            Site.Scalar("INSERT INTO UserImages (accountID, clientID) VALUES (@a, @c)", ("@a", account.AccountID), ("@c", uploaded.ToString("N")));

            XElement reply = Call("Vellevan.com/Vellevan_Server/Vellevan.Web/UserProjectCheck.aspx", account, ("clientID", project.ToString()));

            Assert.Equal(0, Site.Result(reply));
            // Only the missing image is listed, with its hyphenated ID; the server-resource image
            // that ProjectXml adds is not.
            Assert.Equal(new[] { missing.ToString() }, reply.Element("missingContent").Elements("image").Select(i => (string)i.Element("id")));
            // Another account checking the same client ID gets -2026.
            Assert.Equal(-2026, Site.Result(Call("Vellevan.com/Vellevan_Server/Vellevan.Web/UserProjectCheck.aspx", TestAccount.Register(), ("clientID", project.ToString()))));
        }

        [Fact]
        public void Publish_ListsAndGivesBackTheVersion()
        {
            var account = TestAccount.Register();
            var id = Guid.NewGuid();
            var version = Guid.NewGuid();
            long projectID = Upload(account, ProjectXml(id, "Published"));

            // Publishes the uploaded project under a version ID chosen by the test.
            Assert.Equal(0, Site.Result(Call(Callefen + "UserProjectPublish.aspx", account, ("clientID", id.ToString()), ("versionID", version.ToString()))));

            XElement list = Call(Callefen + "UserProjectPublishList.aspx", account);
            // The list gives the version back in N format; asking for projectVersion 2 gives an
            // empty list.
            Assert.Equal(version.ToString("N"), (string)list.Element("publishedProjects").Element("project").Element("versionID"));
            Assert.Empty(Call(Callefen + "UserProjectPublishList.aspx", account, ("projectVersion", "2")).Element("publishedProjects").Elements());

            XElement published = Call(Projects + "GetProjectPublished.aspx", account, ("clientID", id.ToString())).Element("PublishedUserProject");
            Assert.Equal(projectID, (long)published.Element("projectID"));
            Assert.Equal("Arial", (string)published.Element("Project").Element("defaultFontFamily"));
            // Passing the version the client already holds still returns PublishedUserProject, but
            // without the Project document.
            XElement current = Call(Projects + "GetProjectPublished.aspx", account, ("clientID", id.ToString()), ("clientVersionID", version.ToString()));
            Assert.Null(current.Element("PublishedUserProject").Element("Project"));

            // The request is built by hand so Accept-Encoding gzip can be sent. The reply must
            // carry Content-Encoding gzip and is decompressed here before parsing.
            var request = new HttpRequestMessage(HttpMethod.Get, Projects + "GetProjectPublished.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()), ("token", account.Token), ("clientID", id.ToString())));
            request.Headers.Add("Accept-Encoding", "gzip");
            var response = Site.Http.SendAsync(request).Result;
            Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
            string unzipped = new StreamReader(new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)).ReadToEnd();
            Assert.Equal(0, Site.Result(XElement.Parse(unzipped)));
        }

        [Fact]
        public void Publish_RefusesAnotherAccountsProject()
        {
            var owner = TestAccount.Register();
            var id = Guid.NewGuid();
            long projectID = Upload(owner, ProjectXml(id, "Not yours"));
            var other = TestAccount.Register();

            // The other account gets -1 when it names the projectID and -2026 when it gives only
            // the client ID. Reading the published project also fails, and no
            // PublishedUserProjects row is created.
            Assert.Equal(-1, Site.Result(Call(Callefen + "UserProjectPublish.aspx", other, ("clientID", id.ToString()), ("versionID", Guid.NewGuid().ToString()), ("projectID", projectID.ToString()))));
            Assert.Equal(-2026, Site.Result(Call(Callefen + "UserProjectPublish.aspx", other, ("clientID", id.ToString()), ("versionID", Guid.NewGuid().ToString()))));
            Assert.Equal(-1, Site.Result(Call(Projects + "GetProjectPublished.aspx", other, ("clientID", id.ToString()), ("projectID", projectID.ToString()))));
            Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM PublishedUserProjects WHERE projectID = @id", ("@id", projectID))));
        }

        [Fact]
        public void Unpublish_RemovesTheVersionsAndRecoverGivesBackTheProject()
        {
            var account = TestAccount.Register();
            var id = Guid.NewGuid();
            long projectID = Upload(account, ProjectXml(id, "Crashed"), false, ("publish", "1"));

            // responseFormat json turns the reply into a JSON object whose Result is a string.
            string json = Site.Get(Projects + "UserProjectUnpublish.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()), ("token", account.Token), ("clientID", id.ToString()), ("responseFormat", "json")));
            Assert.Equal("{\"Result\":\"0\"}", json);
            // After unpublishing, reading the published project gives -1.
            Assert.Equal(-1, Site.Result(Call(Projects + "GetProjectPublished.aspx", account, ("clientID", id.ToString()))));
            Assert.Equal(-2026, Site.Result(Call(Projects + "UserProjectUnpublish.aspx", TestAccount.Register(), ("clientID", id.ToString()))));
            var other = TestAccount.Register();
            Assert.Equal("{\"Result\":\"-2026\"}", Site.Get(Projects + "UserProjectUnpublish.aspx?" + Site.Query(("installationID", other.InstallationID.ToString()), ("token", other.Token), ("clientID", id.ToString()), ("responseFormat", "json"))));

            // The posted document carries only the project's client ID. Recovery still returns the
            // stored projectID and the name Crashed after unpublishing, while another account gets
            // -1.
            XElement recovered = PostProject(Projects + "RecoverCrashedUserProject.aspx", account, "<Project><id>" + id + "</id></Project>");
            Assert.Equal(0, Site.Result(recovered));
            Assert.Equal(projectID, (long)recovered.Element("PublishedUserProject").Element("projectID"));
            Assert.Equal("Crashed", (string)recovered.Element("PublishedUserProject").Element("Project").Element("name"));
            Assert.Equal(-1, Site.Result(PostProject(Projects + "RecoverCrashedUserProject.aspx", TestAccount.Register(), "<Project><id>" + id + "</id></Project>")));
        }

        [Fact]
        public void GetUserProject_GivesTheOwnersProjectOnly()
        {
            var account = TestAccount.Register();
            var id = Guid.NewGuid();
            long projectID = Upload(account, ProjectXml(id, "Prod"));

            // This page takes userID set to the account ID plus a token, with no installationID.
            XElement project = Site.GetXml("Prod/WebService.XCess2/GetUserProject.aspx", ("projectID", id.ToString()), ("userID", account.AccountID), ("token", account.Token));
            Assert.Equal(projectID, (long)project.Element("ID"));
            Assert.Equal(2, (int)project.Element("ProductSubTypePK"));

            // A random userID, a missing token or another account's token each give -1.
            XElement refused = Site.GetXml("Prod/WebService.XCess2/GetUserProject.aspx", ("projectID", id.ToString()), ("userID", Guid.NewGuid().ToString()), ("token", account.Token));
            Assert.Equal(-1, Site.Result(refused));
            Assert.Equal(-1, Site.Result(Site.GetXml("Prod/WebService.XCess2/GetUserProject.aspx", ("projectID", id.ToString()), ("userID", account.AccountID))));
            Assert.Equal(-1, Site.Result(Site.GetXml("Prod/WebService.XCess2/GetUserProject.aspx", ("projectID", id.ToString()), ("userID", account.AccountID), ("token", TestAccount.Register().Token))));
        }

        [Fact]
        public void ViewProjects_ShowsTheCallersProjects()
        {
            var account = TestAccount.Register();
            Upload(account, ProjectXml(Guid.NewGuid(), "Grid Book"));

            // ViewProjects answers with HTML, so the test looks for the project name in a table
            // cell.
            string page = Site.Get("Server/ViewProjects.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()), ("token", account.Token)));

            Assert.Contains("<td>Grid Book</td>", page);
        }

        [Fact]
        public void Ads_AreExportedToTheOwnerAndRecipientsAndADenialIsMailedToTheParent()
        {
            var school = TestAccount.Register("Sue");
            var parent = TestAccount.Register("Pat");
            long yearbook = Upload(school, ProjectXml(Guid.NewGuid(), "Yearbook"));
            // Exporting the yearbook's ads gives -2027 before any ad names the yearbook as its
            // parent.
            Assert.Equal(-2027, Site.Result(Site.GetXml(Projects + "ExportProjectAds.aspx", ("token", school.Token), ("projectPK", yearbook.ToString()))));
            // An ad is a project whose parentProjectID is the yearbook's stored ID.
            long ad = Upload(parent, "<Project><id>" + Guid.NewGuid() + "</id><name>Go Tigers</name><parentProjectID>" + yearbook + "</parentProjectID></Project>");
            // Moved one second back so timestamp rounding cannot drop a mail written right after
            // this point.
            DateTime since = DateTime.UtcNow.AddSeconds(-1);

            Assert.Equal(0, Site.Result(Site.GetXml(Projects + "ExportProjectAds.aspx", ("token", school.Token), ("projectPK", yearbook.ToString()))));
            // ExportPSPA sends the export to the listed recipients; only the first one is checked
            // below.
            Assert.Equal(0, Site.Result(Site.GetXml("Prod/WebService.XCess2/ExportPSPA.aspx", ("token", school.Token), ("projectPK", yearbook.ToString()), ("recipients", "a@example.com,nomail"))));
            // The ad's owner cannot export the yearbook's ads and gets -2026.
            Assert.Equal(-2026, Site.Result(Site.GetXml(Projects + "ExportProjectAds.aspx", ("token", parent.Token), ("projectPK", yearbook.ToString()))));
            // The denial, with reason r, is mailed to the ad's owner.
            Assert.Equal(0, Site.Result(Site.GetXml(Projects + "DenyAd.aspx", ("token", school.Token), ("projectPK", ad.ToString()), ("r", "Too dark"))));

            string[] mails = MailsSince(since);
            // Exactly one mail since the start goes to the school account. Its attachment lists
            // the ad by name together with its owner's e-mail.
            string export = mails.Single(m => m.Contains("To: " + school.Email));
            Assert.Contains("name=\"Go Tigers\" email=\"" + parent.Email + "\"", Attachment(export));
            // The recipient mail names the attachment ads_ followed by the yearbook ID and .xml.
            Assert.Contains(mails, m => m.Contains("To: a@example.com\r\n") && m.Contains("ads_" + yearbook + ".xml"));
            Assert.Contains(mails, m => m.Contains("To: " + parent.Email) && m.Contains("Reason: Too dark"));
        }

        [Fact]
        public void WhiteLabelFinalize_FinalizesTheOwnersProjectOnly()
        {
            var owner = TestAccount.Register();
            long projectID = Upload(owner, ProjectXml(Guid.NewGuid(), "White label"));

            // Another account's call gives -2026 and leaves finalized NULL; only the owner's call
            // sets it.
            Assert.Equal(-2026, Site.Result(Site.GetXml(Projects + "WhiteLabelFinalize.aspx", ("token", TestAccount.Register().Token), ("projectPK", projectID.ToString()))));
            Assert.Equal(DBNull.Value, Site.Scalar("SELECT finalized FROM UserProjects WHERE id = @id", ("@id", projectID)));
            Assert.Equal(0, Site.Result(Site.GetXml(Projects + "WhiteLabelFinalize.aspx", ("token", owner.Token), ("projectPK", projectID.ToString()))));
            Assert.NotEqual(DBNull.Value, Site.Scalar("SELECT finalized FROM UserProjects WHERE id = @id", ("@id", projectID)));
        }
    }
}
