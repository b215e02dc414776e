/*
 * Drives the image, thumbnail and client-log pages over HTTP with multipart posts, then checks the
 * XML or JSON replies, the database rows and the files written under the store folder. Post builds
 * every upload: the file part first, under a field name chosen from the page, then the account's
 * installation ID and token, then any extra fields. UploadImage adds a client ID and file type 0
 * and parses the reply as XML. Each test registers fresh accounts and random GUIDs, so the row
 * counts and paths it checks belong to that test alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Images, thumbnails and client logs: stored in the object store stand-in (var/s3), registered in MariaDB.
    /// photo.jpg is 8x4 with EXIF orientation 6 and no colour profile; image.png is 6x3.
    /// </summary>
    public class ImageTests
    {
        /// <summary>
        /// Relative path of the upload page that most tests post to; the other pages are spelled
        /// out where they are used.
        /// </summary>
        private const string Upload = "Server/UserImageUpload.aspx";
        /// <summary>
        /// Root folder of the object store on disk; StoredFile and the client-log check look for
        /// written files beneath it.
        /// </summary>
        private static readonly string Store = Path.Combine(Site.Root, "var", "s3");

        /// <summary>
        /// A minimal one-page PDF written as plain text, with a 72 by 36 point page; tests send it
        /// as ASCII bytes to exercise the PDF file types.
        /// </summary>
        private const string Pdf = "%PDF-1.1\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
            + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 72 36]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

        /// <summary>
        /// Reads a sample file from the data folder beside this class; OrderTests uses it as well.
        /// </summary>
        internal static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(Site.Root, "tests", "Backend.Tests", "data", name));
        }

        /// <summary>
        /// Uppercase hexadecimal MD5 of the bytes, 32 characters, the form these tests send in the
        /// fileHash fields.
        /// </summary>
        private static string Md5(byte[] bytes)
        {
            return Convert.ToHexString(MD5.HashData(bytes));
        }

        /// <summary>
        /// Posts a file (fileChunk, or another field name) with the account's installation and token and the fields.
        /// </summary>
        private static string Post(string page, TestAccount account, byte[] file, params (string name, string value)[] fields)
        {
            var form = new MultipartFormDataContent();
            // A null file sends a form with no file part at all, which the missing-file case
            // relies on.
            if (file != null)
            {
                // The account-logging page reads its upload from a field named logfile and every
                // other page here reads fileChunk; the file name sent is always upload.bin.
                form.Add(new ByteArrayContent(file), page.Contains("AccountLogging") ? "logfile" : "fileChunk", "upload.bin");
            }
            // The installation ID and token always go in first, so a caller's extra fields follow
            // them in the form.
            foreach (var field in new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields))
            {
                form.Add(new StringContent(field.Item2), field.Item1);
            }
            // Returns the raw reply text, so callers can either parse it as XML or compare a JSON
            // reply as a string.
            return Site.Post(page, form);
        }

        internal static XElement UploadImage(TestAccount account, byte[] file, Guid clientID, params (string name, string value)[] fields)
        {
            // Puts clientID and fileType 0 ahead of the caller's fields and parses the reply as
            // XML, so it only suits replies that are XML.
            return XElement.Parse(Post(Upload, account, file, new[] { ("clientID", clientID.ToString()), ("fileType", "0") }.Concat(fields).ToArray()));
        }

        private static int Files(Guid clientID)
        {
            // Counts the stored files of one image by joining UserImageFiles to the UserImages row
            // whose clientID matches the GUID in N format, 32 hex digits with no hyphens.
            return Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM UserImageFiles f JOIN UserImages i ON i.id = f.userImageID WHERE i.clientID = @c",
                ("@c", clientID.ToString("N"))));
        }

        private static string StoredFile(TestAccount account, Guid clientID, string name)
        {
            // Expected path of a stored file: the images bucket folder, then images, the account
            // ID, the client ID in N format, and the file name.
            return Path.Combine(Store, "vellevan-user-images", "images", account.AccountID, clientID.ToString("N"), name);
        }

        /// <summary>
        /// One upload with doCreateCopies registers four files; posting the same JPEG again under
        /// the same client ID still leaves four, so the repeat adds no rows.
        /// </summary>
        [Fact]
        public void UserImageUpload_RotatesAJpegWithRenditionsAndKnowsARepeat()
        {
            var account = TestAccount.Register();
            var clientID = Guid.NewGuid();

            XElement reply = UploadImage(account, Data("photo.jpg"), clientID, ("doCreateCopies", "true"), ("quality", "90"));

            Assert.Equal(0, Site.Result(reply));
            // EXIF orientation 6 turns the picture a quarter turn clockwise, so the 8-wide, 4-high
            // sample is reported as 8 high and 4 wide.
            Assert.Equal(("8", "4"), ((string)reply.Element("height"), (string)reply.Element("width")));
            // The exif element holds JSON text, and the original orientation tag is still reported
            // after the rotation.
            Assert.Contains("\"Orientation\":6", (string)reply.Element("exif"));
            Assert.Equal(4, Files(clientID));

            // The repeat is posted without doCreateCopies or quality.
            Assert.Equal(0, Site.Result(UploadImage(account, Data("photo.jpg"), clientID)));
            Assert.Equal(4, Files(clientID));
        }

        [Fact]
        public void UserImageUpload_EscapesExifTextAndStoresA150PixelThumbnailAsJpeg()
        {
            var account = TestAccount.Register();
            Guid quoted = Guid.NewGuid(), thumb = Guid.NewGuid();

            XElement reply = UploadImage(account, Data("quote.jpg"), quoted);
            // Parsing the exif JSON only succeeds if the quotes and backslash in the description
            // were escaped; an unescaped quote would make JsonDocument.Parse throw.
            Assert.Equal("Ann \"Lee\" \\ home", System.Text.Json.JsonDocument.Parse((string)reply.Element("exif")).RootElement.GetProperty("ImageDescription").GetString());

            // Posted directly because UploadImage would fix file type 0; type 7 stores the result
            // as a JPEG named after the client ID.
            Assert.Equal(0, Site.Result(XElement.Parse(Post(Upload, account, Data("photo.jpg"), ("clientID", thumb.ToString()), ("fileType", "7")))));
            Assert.True(File.Exists(StoredFile(account, thumb, thumb.ToString("N") + ".jpg")));
        }

        /// <summary>
        /// Neither a caller with an empty token nor a second account can put a thumbnail on the
        /// owner's project by naming a tempAccountID, and a missing token is refused on the image
        /// upload too.
        /// </summary>
        [Fact]
        public void Uploads_RefuseATemporaryAccountOrProjectInPlaceOfAToken()
        {
            var owner = TestAccount.Register();
            var other = TestAccount.Register();
            long projectID = TestProject.Upload(owner, Guid.NewGuid());
            // Only the token is set; every other property keeps its default value.
            var anonymous = new TestAccount { Token = "" };
            var project = ("projectID", projectID.ToString());
            const string Thumbnail = "Vellevan_Server_CALLEFEN/Vellevan_Server/UserProjectThumbnailUpload.aspx";
            const string PageThumbnail = "Plugins/WebDLLs/UploadImageThumbnail.aspx";

            // Each caller tries both thumbnail pages with the other account as tempAccountID and
            // the owner's project.
            foreach (var caller in new[] { anonymous, other })
            {
                Assert.Equal(-1, Site.Result(XElement.Parse(Post(Thumbnail, caller, Data("photo.jpg"), ("clientID", Guid.NewGuid().ToString()), ("tempAccountID", other.AccountID), project))));
                Assert.Equal(-1, Site.Result(XElement.Parse(Post(PageThumbnail, caller, Data("image.png"), ("clientID", Guid.NewGuid().ToString()), ("tempAccountID", other.AccountID), project))));
            }
            // DBNull.Value means the column is still SQL NULL after all four refused posts.
            Assert.Equal(DBNull.Value, Site.Scalar("SELECT thumbnailURL FROM UserProjects WHERE id = @id", ("@id", projectID)));

            // The empty token gets -1005 whether a tempAccountID or a projectID is offered.
            Assert.Equal(-1005, Site.Result(UploadImage(anonymous, Data("image.png"), Guid.NewGuid(), ("tempAccountID", owner.AccountID))));
            Assert.Equal(-1005, Site.Result(UploadImage(anonymous, Data("image.png"), Guid.NewGuid(), project)));
            // With sendChangesets the page answers in JSON rather than XML, and the refusal
            // carries its result code as a quoted string.
            Assert.Equal("{\"Result\":\"-1005\"}", Post(Upload, anonymous, Data("image.png"), ("clientID", Guid.NewGuid().ToString()), ("fileType", "1"), ("sendChangesets", "1"),
                project, ("portraitID", "p1"), ("csDateTaken", "2026-01-01"), ("csDateLastModified", "2026-01-02"), ("csFilename", "red.png")));
        }

        [Fact]
        public void UserImageUpload_StoresAPngAndAPdfAsAnSrgbJpegAndQueuesARawPdf()
        {
            var account = TestAccount.Register();
            Guid png = Guid.NewGuid(), pdf = Guid.NewGuid(), raw = Guid.NewGuid();
            long projectID = TestProject.Upload(account, Guid.NewGuid());

            // A fileHash that matches the bytes lets the PNG through, and it is stored with its
            // .png extension.
            Assert.Equal(0, Site.Result(UploadImage(account, Data("image.png"), png, ("fileHash", Md5(Data("image.png"))))));
            Assert.True(File.Exists(StoredFile(account, png, png.ToString("N") + ".png")));
            // File type 2 converts the PDF and stores the result as a JPEG named after the client
            // ID.
            Assert.Equal(0, Site.Result(XElement.Parse(Post(Upload, account, Encoding.ASCII.GetBytes(Pdf), ("clientID", pdf.ToString()), ("fileType", "2")))));
            byte[] jpeg = File.ReadAllBytes(StoredFile(account, pdf, pdf.ToString("N") + ".jpg"));
            // On a little-endian host, the first two bytes read as a UInt16 give 0xD8FF for the
            // JPEG start marker FF D8.
            Assert.Equal(0xD8FF, BitConverter.ToUInt16(jpeg, 0));
            // The ASCII text sRGB inside the output shows that a colour profile was embedded,
            // although the PDF carried none.
            Assert.Contains("sRGB", Encoding.ASCII.GetString(jpeg));

            // File type 3 with a project and a file name is not converted during the request; the
            // reply gives an upload ID and a store path instead.
            XElement queued = XElement.Parse(Post(Upload, account, Encoding.ASCII.GetBytes(Pdf), ("clientID", raw.ToString()), ("fileType", "3"),
                ("projectID", projectID.ToString()), ("csFilename", "book.pdf")));
            Assert.Equal(0, Site.Result(queued));
            // The upload row waits with status NEW.
            Assert.Equal("NEW", Site.Scalar("SELECT status FROM UserUploads WHERE pk = @pk", ("@pk", (int)queued.Element("uploadId"))));
            // Some file in the pdf-processing queue folder must mention the s3Path given in the
            // reply.
            Assert.Contains(Directory.GetFiles(Path.Combine(Site.Root, "var", "queues", "pdf-processing")),
                f => File.ReadAllText(f).Contains((string)queued.Element("s3Path")));
        }

        [Fact]
        public void UserImageUpload_RefusesAWrongHashNoFileAnUnknownTypeAndABadToken()
        {
            var account = TestAccount.Register();
            var clientID = Guid.NewGuid();

            // The MD5 of a single zero byte does not match image.png, so the hash check refuses
            // with -2015.
            Assert.Equal(-2015, Site.Result(UploadImage(account, Data("image.png"), clientID, ("fileHash", Md5(new byte[1])))));
            // A form with no file part is refused with -2016.
            Assert.Equal(-2016, Site.Result(UploadImage(account, null, clientID)));
            // File type 9 is refused with -2013.
            Assert.Equal(-2013, Site.Result(XElement.Parse(Post(Upload, account, Data("image.png"), ("clientID", clientID.ToString()), ("fileType", "9")))));
            // Same installation ID as the real account, so only the token differs.
            var badToken = new TestAccount { InstallationID = account.InstallationID, Token = "not a token" };
            Assert.Equal(-1005, Site.Result(UploadImage(badToken, Data("image.png"), clientID)));
            // None of the four refused posts left a file row for the client ID.
            Assert.Equal(0, Files(clientID));
        }

        [Fact]
        public void UserImageUpload_SendsTheChangesetsToTheProjectCache()
        {
            var account = TestAccount.Register();
            long projectID = TestProject.Upload(account, Guid.NewGuid());

            string reply = Post(Upload, account, Data("image.png"), ("clientID", Guid.NewGuid().ToString()), ("fileType", "1"), ("sendChangesets", "1"),
                ("projectID", projectID.ToString()), ("csDateTaken", "2026-01-01"), ("csDateLastModified", "2026-01-02"), ("csFilename", "red.png"), ("sectionID", "s1"));

            // The JSON reply echoes the project ID and reports received 2 and version 2.
            Assert.Equal("{\"Result\":0,\"projectID\":" + projectID + ",\"received\":2,\"version\":2}", reply);
            // The cache file, one per project ID, receives the sectionID sent with the upload.
            Assert.Contains("\"sectionID\":\"s1\"", File.ReadAllText(Path.Combine(Site.Root, "var", "services", "projectcache", projectID + ".json")));
        }

        [Fact]
        public void CheckUserImage_AnswersByQualityAndHash()
        {
            var account = TestAccount.Register();
            var clientID = Guid.NewGuid();
            UploadImage(account, Data("image.png"), clientID, ("quality", "50"));
            // Local helper that queries the check page for the uploaded image with the given
            // quality and hash and the account's credentials.
            XElement Check(string quality, string hash) => Site.GetXml("Server/Apps/CheckUserImage.aspx", ("clientID", clientID.ToString()),
                ("quality", quality), ("installationID", account.InstallationID.ToString()), ("token", account.Token), ("fileHash", hash));

            // The stored quality with the stored hash answers 0; a different quality (90) or a
            // wrong hash (ABC) gives -2030.
            Assert.Equal(0, Site.Result(Check("50", Md5(Data("image.png")))));
            Assert.Equal(-2030, Site.Result(Check("90", Md5(Data("image.png")))));
            Assert.Equal(-2030, Site.Result(Check("10", "ABC")));
        }

        [Fact]
        public void ProjectImages_AreListedFoundByEmailAndShown()
        {
            var account = TestAccount.Register();
            Guid uploaded = Guid.NewGuid(), missing = Guid.NewGuid(), project = Guid.NewGuid();
            // The project refers to two images, but only the first is uploaded below.
            TestProject.Upload(account, project, uploaded, missing);
            UploadImage(account, Data("image.png"), uploaded);
            // Example of the key: images/<account ID>/<client ID N>/<client ID N>.png, the same
            // folder layout StoredFile uses on disk.
            string key = "images/" + account.AccountID + "/" + uploaded.ToString("N") + "/" + uploaded.ToString("N") + ".png";

            XElement Images(string token) => Site.GetXml("Prod/WebService.XCess2/GetUserImages.aspx", ("projectID", project.ToString()), ("userID", account.AccountID), ("token", token));
            // An empty token gets -1005 and another account's token gets -1.
            Assert.Equal(-1005, Site.Result(Images("")));
            Assert.Equal(-1, Site.Result(Images(TestAccount.Register().Token)));
            XElement list = Images(account.Token);
            // The images come back in project order, with uploaded true for the stored one and
            // false for the missing one.
            Assert.Equal(new[] { "true", "false" }, list.Elements("TotalImage").Select(i => (string)i.Element("uploaded")));
            Assert.Equal(key, (string)list.Element("TotalImage").Element("filePath"));

            const string ByEmail = "Vellevan_Server_CALLEFEN/Vellevan_Server/GetUserImageByEmailAndID.aspx";
            // Looking up by email and image ID returns the same store key as the project listing.
            Assert.Equal(key, (string)Site.GetXml(ByEmail, ("email", account.Email), ("imageID", uploaded.ToString())).Element("Path"));
            // An image the project names but that was never uploaded gives -1000.
            Assert.Equal(-1000, Site.Result(Site.GetXml(ByEmail, ("email", account.Email), ("imageID", missing.ToString()))));

            // The project GUID goes in as clientID, and the page writes img sources relative to
            // Images/.
            string page = Site.Get("Server/ViewImages.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()),
                ("clientID", project.ToString()), ("token", account.Token)));
            Assert.Contains("src=\"Images/" + key + "\"", page);
            // Fetching Server/Images/ plus the key returns the uploaded bytes unchanged.
            Assert.Equal(Data("image.png"), Site.Http.GetByteArrayAsync("Server/Images/" + key).Result);
            // A project GUID the account does not have renders no images.
            Assert.DoesNotContain("src=\"Images/", Site.Get("Server/ViewImages.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()),
                ("clientID", Guid.NewGuid().ToString()), ("token", account.Token))));
        }

        [Fact]
        public void FixMissingImage_RegistersTheStoredPrintFileAndSendsTheChangesets()
        {
            var account = TestAccount.Register();
            var clientID = Guid.NewGuid();
            long projectID = TestProject.Upload(account, Guid.NewGuid());
            UploadImage(account, Data("photo.jpg"), clientID);
            // Writes a print file named p_<client ID N>.jpg into the image's folder, holding the
            // PNG bytes so that its size differs from photo.jpg's.
            File.WriteAllBytes(StoredFile(account, clientID, "p_" + clientID.ToString("N") + ".jpg"), Data("image.png"));
            string Fix(Guid image) => Site.Get("asp.net/startpage/server/FixMissingImage.aspx?" + Site.Query(("tokenData", account.Token),
                ("clientID", image.ToString()), ("projectPK", projectID.ToString()), ("sectionID", "s9")));

            // On success the page answers with the same changeset JSON that the upload page gives.
            Assert.Equal("{\"Result\":0,\"projectID\":" + projectID + ",\"received\":2,\"version\":2}", Fix(clientID));
            Assert.Equal(4, Files(clientID));
            // The row with imageType 4 records the length of the file written above, so the page
            // measured that stored print file.
            Assert.Equal(Data("image.png").Length, Convert.ToInt32(Site.Scalar("SELECT f.fileSize FROM UserImageFiles f JOIN UserImages i ON i.id = f.userImageID "
                + "WHERE i.clientID = @c AND f.imageType = 4", ("@c", clientID.ToString("N")))));
            // An unknown client ID gets -2001 as a quoted string in JSON.
            Assert.Equal("{\"Result\":\"-2001\"}", Fix(Guid.NewGuid()));
        }

        [Fact]
        public void Thumbnails_AreStoredAndTheirUrlsServeThem()
        {
            var account = TestAccount.Register();
            long projectID = TestProject.Upload(account, Guid.NewGuid());
            var page = Guid.NewGuid();

            // The project thumbnail page stores the JPEG and sets the project's thumbnailURL.
            Assert.Equal(0, Site.Result(XElement.Parse(Post("Vellevan_Server_CALLEFEN/Vellevan_Server/UserProjectThumbnailUpload.aspx", account,
                Data("photo.jpg"), ("clientID", page.ToString()), ("projectID", projectID.ToString())))));
            string url = (string)Site.Scalar("SELECT thumbnailURL FROM UserProjects WHERE id = @id", ("@id", projectID));
            // The URL saved on the project serves the uploaded JPEG byte for byte.
            Assert.Equal(Data("photo.jpg"), Site.Http.GetByteArrayAsync(url).Result);

            // The page thumbnail reply holds an Image element whose url attribute points at the
            // stored PNG.
            XElement image = XElement.Parse(Post("Plugins/WebDLLs/UploadImageThumbnail.aspx", account, Data("image.png"),
                ("clientID", page.ToString()), ("projectID", projectID.ToString()))).Element("Image");
            Assert.Equal(Data("image.png"), Site.Http.GetByteArrayAsync((string)image.Attribute("url")).Result);
            // The same URL is written into the project's cache file.
            Assert.Contains((string)image.Attribute("url"), File.ReadAllText(Path.Combine(Site.Root, "var", "services", "projectcache", projectID + ".json")));
        }

        [Fact]
        public void AccountLogging_StoresTheClientLogAndRefusesABadTokenAndAFailedStore()
        {
            var account = TestAccount.Register();
            // A GUID makes the log text unique, so an exact content match finds this upload and no
            // earlier one.
            string log = "client log " + Guid.NewGuid();

            Assert.Equal(0, Site.Result(XElement.Parse(Post("asp.net/startpage/handlers/AccountLogging.aspx", account, Encoding.UTF8.GetBytes(log)))));
            // Log files may sit in nested folders, so all directories under the logs folder are
            // searched.
            Assert.Contains(Directory.GetFiles(Path.Combine(Store, "vellevan-dev-logs"), "*.log", SearchOption.AllDirectories), f => File.ReadAllText(f) == log);

            var badToken = new TestAccount { InstallationID = account.InstallationID, Token = "not a token" };
            Assert.Equal(-1005, Site.Result(XElement.Parse(Post("asp.net/startpage/handlers/AccountLogging.aspx", badToken, Encoding.UTF8.GetBytes(log)))));

            var blocked = TestAccount.Register();
            // A plain file is written where the new account's log folder would go, so storing the
            // log fails and the page answers -1.
            File.WriteAllText(Path.Combine(Store, "vellevan-dev-logs", "uploads", blocked.AccountID), "a file where the account's folder goes");
            Assert.Equal(-1, Site.Result(XElement.Parse(Post("asp.net/startpage/handlers/AccountLogging.aspx", blocked, Encoding.UTF8.GetBytes(log)))));
        }
    }
}
