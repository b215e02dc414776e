/*
 * Drives the layout catalogue pages and the design-system layout and resource pages over HTTP,
 * then checks XML replies, database rows and the gzip files written under the store's
 * design-system folder. Post sends one file part under a given field name plus form fields and
 * parses the reply as XML; Unzip reads a published file back as text. Most tests take a token from
 * TestAccount.Staff with the flag bits listed above, and the publish test moves one layout through
 * add, update, review and publish in that order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The layout catalogue (db/data.sql's working set), submitted layouts, the design system's (MDS) layouts from work to
    /// publishing, and its resources. Staff flags: 1 Admin, 2 MDSManagement, 8 AccessMdsForAllViewsAndFeatures.
    /// </summary>
    public class LayoutTests
    {
        /// <summary>
        /// Prefix of the design-system service pages.
        /// </summary>
        private const string Services = "Server/Services/";
        /// <summary>
        /// Prefix of the layout pages that update and publish design-system layouts.
        /// </summary>
        private const string Layouts = "WebServices/Vellevan.Services.Server/Layouts/";

        /// <summary>
        /// Unlike ImageTests.Post it adds no token, so callers pass the token among the fields, and
        /// the file must not be null because ByteArrayContent rejects null.
        /// </summary>
        private static XElement Post(string page, string fileField, byte[] file, params (string name, string value)[] fields)
        {
            var form = new MultipartFormDataContent();
            // The file part is always named upload; only its field name varies.
            form.Add(new ByteArrayContent(file), fileField, "upload");
            foreach (var field in fields)
            {
                form.Add(new StringContent(field.Item2), field.Item1);
            }
            return XElement.Parse(Site.Post(page, form));
        }

        private static byte[] Bytes(string text)
        {
            return System.Text.Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Opens a gzip file under the design-system folder by its bucket key, for example
        /// metadata/Layouts7V3.xml, and returns the decompressed text.
        /// </summary>
        private static string Unzip(string bucketKey)
        {
            using (var zip = new GZipStream(File.OpenRead(Path.Combine(Site.Root, "var", "s3", "vellevan-mds", bucketKey)), CompressionMode.Decompress))
            {
                return new StreamReader(zip).ReadToEnd();
            }
        }

        [Fact]
        public void Catalogue_GivesLayoutsCategoriesCornersSectionsAndThemeBackgrounds()
        {
            // TYPE=101 with ID=1 selects a catalogue layout; its first TypeLayout must carry the
            // expected id and two graphic items, and the last item must have a circle mask.
            XElement layout = Site.GetXml("Server/Layout.aspx?TYPE=101&ID=1&lang=en").Element("TypeLayout");
            Assert.Equal(("a1000000000000000000000000000001", 2, "circle"), ((string)layout.Attribute("id"), layout.Elements("GraphicItem").Count(),
                (string)layout.Elements("GraphicItem").Last().Attribute("maskShape")));
            // With lang=fr the first category comes back under its French name.
            Assert.Equal("Une photo", (string)Site.GetXml("Server/LayoutCategories.aspx?lang=fr").Elements("LayoutCategory").First().Attribute("name"));
            // Client type 102 has exactly one category, Cards.
            Assert.Equal(new[] { "Cards" }, Site.GetXml("Prod/WebService.XCess2/GetLayoutCategories.aspx?clientTypeID=102").Elements().Select(c => (string)c.Attribute("name")));
            Assert.Equal(2, Site.GetXml("Server/Corner.aspx").Elements("Corner").Count());
            Assert.Equal(new[] { "Personnes", "Events" }, Site.GetXml("Plugins/WebDLLs/Section.aspx?lang=fr").Elements().Select(s => (string)s.Attribute("name")));
            // Theme 1 has exactly one background; Single throws if there are more.
            Assert.Equal("Linen", (string)Site.GetXml("Plugins/WebDLLs/ThemeBackgrounds.aspx?ID=1&lang=en").Descendants("Background").Single().Attribute("name"));
        }

        [Fact]
        public void SubmitLayout_AnAdminsLayoutJoinsItsCategoriesAndConvertsToAnMdsLayout()
        {
            // One graphic item with a Border filter, and a caption that is bold and aligned right.
            string page = "<page><pageType>P</pageType><graphicItems><graphicItem><positionX>0.1</positionX><positionY>0.2</positionY><width>0.5</width>"
                + "<height>0.4</height><rotation>5</rotation><filters><filter><name>Border</name></filter></filters></graphicItem><caption><positionX>0.1</positionX>"
                + "<positionY>0.7</positionY><width>0.8</width><height>0.1</height><fontFamily>Arial</fontFamily><fontSize>12</fontSize><fontColor>255</fontColor>"
                + "<fontAlignment>right</fontAlignment><isBold>true</isBold></caption></graphicItems></page>";
            const string Submit = "Prod/WebService.XCess2/SubmitLayout.aspx";
            // A plain registered account is refused with -1401.
            Assert.Equal(-1401, Site.Result(Post(Submit, "page", Bytes(page), ("token", TestAccount.Register().Token), ("clientTypeID", "101"), ("layoutCategories", "2"))));

            // An admin's submission (flag 1) returns the new layout's key in LayoutPK.
            string id = (string)Post(Submit, "page", Bytes(page), ("token", TestAccount.Staff(1).Token), ("clientTypeID", "101"), ("layoutCategories", "2")).Element("LayoutPK");
            // Category 2, the one the layout was submitted to, must list exactly one layout with
            // that id.
            XElement layout = Site.GetXml("Server/Layout.aspx?ID=2&lang=sl").Elements("TypeLayout").Single(l => (string)l.Attribute("id") == id);
            // The Border filter comes out as whiteBorder 1, and right alignment as
            // captionJustification Far.
            Assert.Equal(("1", "Far"), ((string)layout.Element("GraphicItem").Attribute("whiteBorder"), (string)layout.Element("CaptionItem").Attribute("captionJustification")));

            // After the conversion runs, the submitted layout appears among the design-system work
            // in progress.
            Assert.Equal("<Result>Success</Result>", Site.Get(Services + "LayoutConversion.aspx?lang=en"));
            Assert.Contains(Site.GetXml(Services + "MDSWorkInProgress.aspx").Descendants("Layout"), l => (string)l.Attribute("id") == id);
        }

        [Fact]
        public void SubmitLayout_RefusesAPostWithoutClientTypeOrBookCategoriesAndKeepsNothingOfAFailedOne()
        {
            var admin = TestAccount.Staff(1);
            // The admin token is always added after the given fields, so only clientTypeID and
            // layoutCategories vary between calls.
            XElement Submit(params (string, string)[] fields) => Post("Prod/WebService.XCess2/SubmitLayout.aspx", "page", Bytes("<page><pageType>P</pageType></page>"),
                fields.Append(("token", admin.Token)).ToArray());
            // A missing clientTypeID or a missing layoutCategories gives -1403.
            Assert.Equal(-1403, Site.Result(Submit(("layoutCategories", "2"))));
            Assert.Equal(-1403, Site.Result(Submit(("clientTypeID", "101"))));
            // An unknown category gets past that check but fails with -1.
            Assert.Equal(-1, Site.Result(Submit(("clientTypeID", "101"), ("layoutCategories", "999"))));
            // No Layouts row names the admin as author, so the failed submission left nothing; the
            // count comes back as a long.
            Assert.Equal(0L, Site.Scalar("SELECT COUNT(*) FROM Layouts WHERE author = @id", ("@id", admin.AccountID)));
        }

        [Fact]
        public void MdsLayout_ReportsAnUpdateOfNoLayoutAndPublishesNothingWithoutAVersion()
        {
            // 2 | 8 is 10: MDSManagement plus AccessMdsForAllViewsAndFeatures.
            string token = TestAccount.Staff(2 | 8).Token;
            // The Message element of the reply carries the new layout's id.
            string id = (string)Post(Services + "MDSAddTypeLayout.aspx", "layout", Bytes("<TypeLayout/>"), ("token", token), ("type", "8"), ("clientTypeId", "101"),
                ("authorId", "dee"), ("name", "Plain")).Element("Message");
            // Asking for status P without a version is refused with -1, and the stored status
            // stays W.
            Assert.Equal(-1, Site.Result(Site.GetXml(Layouts + "UpdateTypeLayoutStatus.aspx", ("token", token), ("id", id), ("type", "8"), ("clientTypeId", "101"), ("status", "P"))));
            Assert.Equal("W", Site.Scalar("SELECT status FROM MDSLayouts WHERE id = @id", ("@id", id)));
            // Updating an id that no layout has gives -1 rather than creating one.
            Assert.Equal(-1, Site.Result(Post(Layouts + "MDSUpdateTypeLayout.aspx", "layout", Bytes("<TypeLayout/>"), ("token", token),
                ("id", Guid.NewGuid().ToString("N")), ("type", "8"), ("clientTypeId", "101"), ("authorId", "dee"))));
            Assert.Empty(Site.GetXml("Plugins/WebDLLs/MDSTypeLayouts.aspx").Elements());
        }

        [Fact]
        public void MdsLayout_IsAddedUpdatedReviewedAndPublishedToTheStore()
        {
            string token = TestAccount.Staff(2 | 8).Token;
            const string Type = "7";
            // Adds a type 7 layout whose new subcategory, Portraits, is created under category 1.
            XElement added = Post(Services + "MDSAddTypeLayout.aspx", "layout", Bytes("<TypeLayout><GraphicItem pageIndex=\"1\"/></TypeLayout>"), ("token", token),
                ("type", Type), ("clientTypeId", "101"), ("authorId", "dee"), ("category", "1"), ("newSubcategory", "Portraits"), ("name", "Hero"));
            string id = (string)added.Element("Message");
            // A new layout starts in status W.
            Assert.Contains(Site.GetXml(Services + "GetLayoutsByStatus.aspx?clientTypeId=101&status=W").Elements(), l => (string)l.Attribute("id") == id);
            // The new subcategory is listed last, under the name it was given, in the pt listing.
            Assert.Equal("Portraits", (string)Site.GetXml("Server/LayoutCategories.aspx?lang=pt").Elements().Last().Attribute("name"));

            // The update changes the page index to 2 and the name to Hero 2.
            Assert.Equal(0, Site.Result(Post(Layouts + "MDSUpdateTypeLayout.aspx", "layout", Bytes("<TypeLayout><GraphicItem pageIndex=\"2\"/></TypeLayout>"),
                ("token", token), ("id", id), ("type", Type), ("clientTypeId", "101"), ("authorId", "dee"), ("name", "Hero 2"))));
            // Shared fields for the status calls; each call appends its own status and, for
            // publishing, a version.
            var status = new[] { ("token", token), ("id", id), ("type", Type), ("clientTypeId", "101") };
            // Status R puts the layout up for review, and the approver dashboard then counts one.
            Assert.Equal(0, Site.Result(Site.GetXml(Layouts + "UpdateTypeLayoutStatus.aspx", status.Append(("status", "R")).ToArray())));
            Assert.Equal("1", (string)Site.GetXml(Services + "MDSApproverDashboard.aspx").Element("LayoutReviewCounts").Element("Count"));
            // Status P with version 3 publishes the type to the store.
            Assert.Equal(0, Site.Result(Site.GetXml(Layouts + "UpdateTypeLayoutStatus.aspx", status.Append(("status", "P")).Append(("version", "3")).ToArray())));

            // The key is built as metadata/Layouts + 7 + V3.xml; the published XML shows the
            // updated name, pageIndex 2 and status P.
            XElement published = XElement.Parse(Unzip("metadata/Layouts" + Type + "V3.xml")).Element("TypeLayout");
            Assert.Equal(("Hero 2", "2", "P"), ((string)published.Attribute("name"), (string)published.Element("GraphicItem").Attribute("pageIndex"), (string)published.Attribute("status")));
            // The JSON form writes the name attribute under the key @name.
            Assert.Contains("\"@name\":\"Hero 2\"", Unzip("metadata/Layouts" + Type + "V3.json"));
            // Publishing type 7 again as version 4 writes a V4 file that still contains the
            // layout.
            Assert.Equal(0, Site.Result(Site.GetXml(Layouts + "PublishLayouts.aspx?type=" + Type + "&version=4")));
            Assert.Contains(id, Unzip("metadata/Layouts" + Type + "V4.xml"));
            // Filtered to type 7, each listing page returns exactly one element.
            Assert.Single(Site.GetXml("Plugins/WebDLLs/MDSTypeLayouts.aspx?type=" + Type).Elements());
            Assert.Single(Site.GetXml("Plugins/WebDLLs/MDSLayout.aspx?TYPE=" + Type).Elements());
        }

        [Fact]
        public void MdsLayout_RefusesATokenWithoutTheFlagAndABadUpload()
        {
            // Flag 8 only, without MDSManagement.
            string designer = TestAccount.Staff(8).Token;
            // An admin token (flag 1) lacks the design-system flags; the fields are ones that all
            // three pages accept.
            XElement NoFlag(string page) => Post(page, "layout", Bytes("<TypeLayout/>"), ("token", TestAccount.Staff(1).Token), ("id", "x"),
                ("type", "1"), ("clientTypeId", "101"), ("authorId", "dee"), ("status", "R"));
            // Add, update and status change all refuse that token with -1401.
            Assert.Equal(-1401, Site.Result(NoFlag(Services + "MDSAddTypeLayout.aspx")));
            Assert.Equal(-1401, Site.Result(NoFlag(Layouts + "MDSUpdateTypeLayout.aspx")));
            Assert.Equal(-1401, Site.Result(NoFlag(Layouts + "UpdateTypeLayoutStatus.aspx")));
            // A token that is not valid gets -1005 before any flag check.
            Assert.Equal(-1005, Site.Result(Post(Services + "MDSAddTypeLayout.aspx", "layout", Bytes("<TypeLayout/>"), ("token", "bad"), ("type", "1"), ("clientTypeId", "101"))));
            // The test expects -1 rather than -1401 for an unclosed TypeLayout element sent with
            // the flag 8 token.
            Assert.Equal(-1, Site.Result(Post(Services + "MDSAddTypeLayout.aspx", "layout", Bytes("<TypeLayout"), ("token", designer), ("type", "1"), ("clientTypeId", "101"))));
        }

        [Fact]
        public void MdsResources_AreStoredWithRenditionsAndBadUploadsRefused()
        {
            // A plain registered account is enough for the resource page.
            string token = TestAccount.Register().Token;
            byte[] photo = File.ReadAllBytes(Path.Combine(Site.Root, "tests", "Backend.Tests", "data", "photo.jpg"));
            // Local helper that uploads a resource named Sky with file type 0 for product types 1
            // and 2.
            XElement Upload(byte[] file, string assetType, Guid id) => Post("Plugins/WebDLLs/MDSUploadServerResource.aspx", "fileChunk", file, ("token", token),
                ("clientID", id.ToString()), ("name", "Sky"), ("fileType", "0"), ("assetType", assetType), ("productType", "1,2"));

            var background = Guid.NewGuid();
            // Asset type 1 answers with a Background element whose highres and thumbnail
            // attributes are URLs.
            XElement added = Upload(photo, "1", background).Element("Background");
            // The highres URL serves the original bytes unchanged.
            Assert.Equal(photo, Site.Http.GetByteArrayAsync((string)added.Attribute("highres")).Result);
            // The thumbnail starts with the JPEG marker, read little-endian as 0xD8FF.
            Assert.Equal(0xD8FF, BitConverter.ToUInt16(Site.Http.GetByteArrayAsync((string)added.Attribute("thumbnail")).Result, 0));
            // One background uses two MDSResources rows under the same id.
            Assert.Equal(2L, Site.Scalar("SELECT COUNT(*) FROM MDSResources WHERE id = @id", ("@id", background.ToString("N"))));
            // Asset type 2 answers with a Thumbnail element that keeps the given name.
            Assert.Equal("Sky", (string)Upload(photo, "2", Guid.NewGuid()).Element("Thumbnail").Attribute("name"));
            Assert.Equal(0, Site.Result(Upload(photo, "3", Guid.NewGuid())));

            // Bytes that are not an image give -1.
            Assert.Equal(-1, Site.Result(Upload(Bytes("not an image"), "3", Guid.NewGuid())));
            // Asset type 9 gives -2004.
            Assert.Equal(-2004, Site.Result(Upload(photo, "9", Guid.NewGuid())));
        }
    }
}
