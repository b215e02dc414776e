/*
 * Drives the theme services end to end. A staff token creates a theme through a multipart upload,
 * and the test moves it through update, status change, sorting and publishing, checking each step
 * through the listing, navigation and file outputs. SubmitDesign is tested by building project XML
 * from small local functions, submitting it, and reading the resulting rows straight from the
 * database with Site.Scalar. Tests share the database and file store, so most look for the ids
 * they created within a listing instead of comparing it whole.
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
    /// Themes from the design tools, their navigation and publishing, and designs made from projects (SubmitDesign).
    /// Staff flags: 4 ThemeManagement, 16 CanBuildTheme. db/data.sql has categories 1 Seasons (2 Winter under it) and 3.
    /// </summary>
    public class ThemeTests
    {
        /// <summary>
        /// Base path of the theme service pages used below.
        /// </summary>
        private const string Themes = "WebServices/Vellevan.Services.Server/Themes/";
        /// <summary>
        /// Every page built for SubmitDesign names this as its currentLayout.
        /// </summary>
        private const string Layout = "a1000000000000000000000000000001";

        /// <summary>
        /// Sends the XML text as a file part under fileField with the name upload.xml, then each
        /// field as a string part, where Item1 is the field name and Item2 its value; the reply
        /// must parse as XML.
        /// </summary>
        private static XElement Post(string page, string fileField, string file, params (string name, string value)[] fields)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(file), fileField, "upload.xml");
            foreach (var field in fields)
            {
                form.Add(new StringContent(field.Item2), field.Item1);
            }
            return XElement.Parse(Site.Post(page, form));
        }

        [Fact]
        public void Theme_ShowsByStatusAndInTheNavigationInItsOrderAndIsPublished()
        {
            string token = TestAccount.Staff(4).Token;
            // AddTheme puts the new theme's id in an id element somewhere in its reply; category 2
            // places it under Winter.
            string id = (string)Post(Themes + "AddTheme.aspx", "xml", "<Theme name=\"Spring\"/>", ("token", token), ("productTypeId", "101"),
                ("productSubTypeId", "2"), ("categories", "2")).Descendants("id").Single();
            // A new theme is listed under status W for its client type.
            Assert.Contains(Site.GetXml(Themes + "GetThemesByStatus.aspx?clientTypeId=101&status=W").Elements(), t => (string)t.Attribute("id") == id);

            // UpdateTheme finds the theme by the id attribute in the uploaded XML and renames it.
            Assert.Equal(0, Site.Result(Post(Themes + "UpdateTheme.aspx", "xml", "<Theme id=\"" + id + "\" name=\"Spring 2\"/>", ("token", token),
                ("productTypeId", "101"), ("categories", "2"))));
            Assert.Equal(0, Site.Result(Site.GetXml(Themes + "UpdateThemeStatus.aspx?id=" + id + "&status=P")));
            Assert.Equal("Spring 2", (string)Site.GetXml("Server/Theme.aspx?ID=" + id).Element("Theme").Attribute("name"));
            // The variable holds the first top-level category, which the French name shows is
            // Seasons; its first child Category is Winter.
            XElement winter = Site.GetXml("Server/ThemeNav.aspx?lang=fr").Element("Category");
            Assert.Equal("Saisons", (string)winter.Attribute("name"));
            // Theme 1 comes first and the new theme is added after it.
            Assert.Equal(new[] { "1", id }, winter.Element("Category").Elements("Theme").Select(t => (string)t.Attribute("id")));

            // SortThemes takes the ids of category catid in their new order, so "id,1" puts the
            // new theme before theme 1.
            var sort = new FormUrlEncodedContent(new[] { ("themes", id + ",1"), ("catid", "2"), ("token", token) }.Select(f => new System.Collections.Generic.KeyValuePair<string, string>(f.Item1, f.Item2)));
            Assert.Equal(0, Site.Result(XElement.Parse(Site.Post(Themes + "SortThemes.aspx", sort))));
            Assert.Equal(new[] { id, "1" }, Site.GetXml(Themes + "GetThemeNav.aspx?id=2").Descendants("Theme").Select(t => (string)t.Attribute("id")));

            // Publishing category 2 as version 1 writes ThemeNav2V1.xml; the file name joins the
            // category id and the version.
            Assert.Equal(0, Site.Result(Site.GetXml(Themes + "PublishThemes.aspx", ("id", "2"), ("version", "1"), ("token", token))));
            // The published file is gzip-compressed, so it is read through a GZipStream to find
            // the renamed theme.
            using (var zip = new GZipStream(File.OpenRead(Path.Combine(Site.Root, "var", "s3", "vellevan-mds", "metadata", "ThemeNav2V1.xml")), CompressionMode.Decompress))
            {
                Assert.Contains("name=\"Spring 2\"", new StreamReader(zip).ReadToEnd());
            }
        }

        [Fact]
        public void Theme_IsFoundByItsSubTypeAndItsIdWithOrWithoutThemeID()
        {
            string id = (string)Post(Themes + "AddTheme.aspx", "xml", "<Theme name=\"Fall\"/>", ("token", TestAccount.Staff(4).Token), ("productTypeId", "101"),
                ("productSubTypeId", "2")).Descendants("id").Single();
            // The subTypeId filter leaves out a theme of another subtype and keeps one of the
            // asked subtype.
            Assert.DoesNotContain(Site.GetXml(Themes + "GetThemesByStatus.aspx?clientTypeId=101&subTypeId=3&status=W").Elements(), t => (string)t.Attribute("id") == id);
            Assert.Contains(Site.GetXml(Themes + "GetThemesByStatus.aspx?clientTypeId=101&subTypeId=2&status=W").Elements(), t => (string)t.Attribute("id") == id);
            Assert.Equal("Classic", (string)Site.GetXml("Server/Theme.aspx?ID=1").Element("Theme").Attribute("name"));
            // An empty ThemeID parameter still finds theme 1 by ID.
            Assert.Equal("Classic", (string)Site.GetXml("Server/Theme.aspx?ID=1&ThemeID=").Element("Theme").Attribute("name"));
        }

        [Fact]
        public void Theme_RefusesAnAnonymousPublishAndAStatusForNoTheme()
        {
            // Without a token publishing is refused, and no ThemeNav2V9.xml file is written.
            Assert.Equal(-1005, Site.Result(Site.GetXml(Themes + "PublishThemes.aspx?id=2&version=9")));
            Assert.False(File.Exists(Path.Combine(Site.Root, "var", "s3", "vellevan-mds", "metadata", "ThemeNav2V9.xml")));
            Assert.Equal(-1, Site.Result(Site.GetXml(Themes + "UpdateThemeStatus.aspx?id=999999&status=P")));
        }

        [Fact]
        public void Theme_RefusesATokenWithoutTheFlagAndBadXml()
        {
            // A flag-16 token cannot add a theme, and with a valid token the unclosed "<Theme" is
            // refused as bad XML.
            Assert.Equal(-1401, Site.Result(Post(Themes + "AddTheme.aspx", "xml", "<Theme/>", ("token", TestAccount.Staff(16).Token), ("productTypeId", "101"))));
            Assert.Equal(-1104, Site.Result(Post(Themes + "AddTheme.aspx", "xml", "<Theme", ("token", TestAccount.Staff(4).Token), ("productTypeId", "101"))));
        }

        [Fact]
        public void SubmitDesign_MakesADesignFromAProjectAndABackerForTheBackersList()
        {
            // Both image GUIDs are uploaded before the project refers to them as its preview and
            // its background.
            var designer = TestAccount.Staff(16);
            Guid preview = Guid.NewGuid(), background = Guid.NewGuid();
            ImageTests.UploadImage(designer, ImageTests.Data("photo.jpg"), preview);
            ImageTests.UploadImage(designer, ImageTests.Data("photo.jpg"), background);
            string Image(Guid id, int width, int height) => "<image><id>" + id + "</id><width>" + width + "</width><height>" + height
                + "</height><filename>" + id + ".jpg</filename><originalURL>file:///" + id + ".jpg</originalURL></image>";
            // Page p1 gets pageType P and every other page X.
            string Page(string id, string content = "") => "<page><id>" + id + "</id><pageType>" + (id == "p1" ? "P" : "X") + "</pageType><currentLayout>" + Layout + "</currentLayout>" + content + "</page>";
            // Each project gets a fresh GUID, so every submission is a separate project; the
            // cover's back, spine and front point at pages c1, c2 and c3.
            string Project(string name, string images, string pages) => "<Project><id>" + Guid.NewGuid() + "</id><name>" + name + "</name><defaultFontFamily>Arial</defaultFontFamily>"
                + "<defaultFontSize>12.5</defaultFontSize><defaultFontColor>255</defaultFontColor><defaultFontIsBold>true</defaultFontIsBold><defaultFontIsItalic>false</defaultFontIsItalic>"
                + "<coverElements><customCoverBack><pageID>c1</pageID></customCoverBack><customCoverSpine><pageID>c2</pageID></customCoverSpine><customCoverFront><pageID>c3</pageID></customCoverFront></coverElements>"
                + "<images>" + images + "</images><pages>" + pages + "</pages></Project>";
            // The book has two images and four pages: p1 with a background image, an imageless
            // graphic item with a Border filter of 255|3 and a caption, plus the three cover
            // pages.
            string book = Project("Autumn", Image(preview, 456, 360) + Image(background, 800, 600), Page("p1", "<background><graphicItem><imageID>" + background
                + "</imageID></graphicItem></background><graphicItems><graphicItem><imageID>null</imageID><filters><filter><name>Border</name><value>255|3</value></filter></filters></graphicItem>"
                + "<caption><positionX>0.1</positionX><positionY>0.8</positionY><width>0.8</width><height>0.1</height></caption></graphicItems>") + Page("c1") + Page("c2") + Page("c3"));
            // The project XML goes in the project file part; the token is the designer's unless
            // another account is given.
            XElement Submit(string project, string clientTypeID, TestAccount account = null) => Post("Server/PrivateServices/SubmitDesign.aspx", "project", project,
                ("token", (account ?? designer).Token), ("isFixed", "true"), ("clientTypeID", clientTypeID), ("emailAddress", designer.Email), ("layoutCategory", "1"));

            // A flag-4 token is refused for SubmitDesign, and client type 999 is refused with its
            // own code.
            Assert.Equal(-1401, Site.Result(Submit(book, "101", TestAccount.Staff(4))));
            Assert.Equal(-2000, Site.Result(Submit(book, "999")));
            // On success Message holds the new theme's id, used to look up its rows.
            string theme = (string)Submit(book, "101").Element("Message");
            // defaultFontIsBold true is stored as the fontStyle Bold.
            Assert.Equal("Bold", Site.Scalar("SELECT fontStyle FROM Themes WHERE id = @id", ("@id", theme)));
            // The four pages give four ThemePages rows; COUNT(*) is a long, hence 4L.
            Assert.Equal(4L, Site.Scalar("SELECT COUNT(*) FROM ThemePages WHERE themeID = @id", ("@id", theme)));
            // The Border filter value 255|3 yields a borderColor of 255.
            Assert.Equal(255, Site.Scalar("SELECT borderColor FROM ThemeWells WHERE themeID = @id", ("@id", theme)));
            Assert.Equal(1L, Site.Scalar("SELECT COUNT(*) FROM ThemeCaptions WHERE themeID = @id", ("@id", theme)));
            var bg = (string)Site.Scalar("SELECT backgroundID FROM ThemeBackgrounds WHERE themeID = @id", ("@id", theme));
            // The background id is also written to a text file named after the project,
            // Autumn.txt.
            Assert.Contains(bg, File.ReadAllText(Path.Combine(Site.Root, "var", "services", "backgrounds", "Autumn.txt")));

            // A one-page project for client type 103 makes the backer theme.
            string backer = (string)Submit(Project("Card back - backer", "", Page("p1")), "103").Element("Message");
            Site.GetXml(Themes + "UpdateThemeStatus.aspx?id=" + backer + "&status=P");
            // Once its status is P, the backer is listed under its name without the " - backer"
            // suffix, as "Card back".
            Assert.Contains(Site.GetXml("Vellevan.com/Vellevan_Server/Vellevan.Web/WWW/Backer.aspx?doForceRefresh=true").Elements(),
                b => (string)b.Attribute("id") == backer && (string)b.Attribute("name") == "Card back");
        }
    }
}
