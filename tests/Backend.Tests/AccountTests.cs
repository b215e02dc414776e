/*
 * Drives the account pages over HTTP through the Site helpers. Each test checks the numeric Result
 * of a reply, and checks the database through Site.Scalar where a page's effect is not in its
 * reply. Most tests start from a fresh account made by TestAccount.Register, whose GUID-based
 * installation and e-mail keep tests apart. Replies are XML unless a test asks for JSON or JSONP.
 * The codes seen are 0 for success, -1 generic, -1005 for a wrong password or unfitting token,
 * -2025 for an incomplete profile and -2019 for a hash mismatch.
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
    public class AccountTests
    {
        /// <summary>
        /// Two page roots: most account pages sit under the first, while login, the unverified
        /// account and the settings upload sit under the second.
        /// </summary>
        private const string LandaLin = "LandaLin/LandaLin/";
        private const string StartPage = "asp.net/startpage/server/";

        /// <summary>
        /// Takes the password apart from the account so tests can try a wrong or changed one; on
        /// success the reply carries a fresh token for the installation.
        /// </summary>
        private static XElement Login(TestAccount account, string password)
        {
            return Site.GetXml(StartPage + "LoginAccount.aspx",
                ("installationID", account.InstallationID.ToString()), ("email", account.Email), ("password", password));
        }

        [Fact]
        public void CreateAccount_RegistersTheUnverifiedAccountAndSetsTheCookies()
        {
            // Calls Site.Http itself rather than Site.GetXml because the test needs the response's
            // Set-Cookie headers as well as the body.
            var installation = Guid.NewGuid().ToString();
            var unverified = Site.GetXml(StartPage + "CreateUnverifiedAccount.aspx", ("installationID", installation));
            Assert.Equal(0, Site.Result(unverified));
            // The unverified account's e-mail is the installation GUID in "N" form, 32 hex digits
            // without hyphens.
            Assert.Equal(Guid.Parse(installation).ToString("N"), (string)unverified.Element("email"));

            // The tempToken from the unverified account ties the registration to it, and the
            // accountID check below shows that account is upgraded rather than a new one made.
            var response = Site.Http.GetAsync(LandaLin + "CreateAccount.aspx?" + Site.Query(("installationID", installation),
                ("email", "new-" + installation + "@example.com"), ("password", "pw1"), ("tempToken", (string)unverified.Element("token")),
                ("firstName", "Ann"), ("lastName", "Lee"))).Result;
            var registered = XElement.Parse(response.Content.ReadAsStringAsync().Result);

            Assert.Equal(0, Site.Result(registered));
            Assert.Equal((string)unverified.Element("accountID"), (string)registered.Element("accountID"));
            // All Set-Cookie values are joined so one Contains can search every cookie.
            string cookies = string.Join(";", response.Headers.GetValues("Set-Cookie"));
            Assert.Contains("accountID=" + (string)registered.Element("accountID"), cookies);
            Assert.Contains("firstName=Ann", cookies);
            // Convert.ToInt64 takes whatever convertible type Site.Scalar gives for the column, so
            // the check holds for any of them.
            Assert.Equal(1L, Convert.ToInt64(Site.Scalar("SELECT isVerified FROM Accounts WHERE id = @id", ("@id", (string)registered.Element("accountID")))));
        }

        [Fact]
        public void CreateAccount_RefusesAnEmailAddressInUse()
        {
            var account = TestAccount.Register();

            var reply = Site.GetXml(LandaLin + "CreateAccount.aspx", ("installationID", Guid.NewGuid().ToString()),
                ("email", account.Email), ("password", "other"), ("firstName", "Bob"), ("lastName", "Roe"));

            // The address is already registered; the request comes from another installation
            // without a tempToken and still gets -1 with this message.
            Assert.Equal(-1, Site.Result(reply));
            Assert.Equal("The e-mail address is already in use.", (string)reply.Element("Message"));
        }

        [Fact]
        public void LoginAccount_GivesATokenForTheRightPasswordOnly()
        {
            var account = TestAccount.Register();

            // A token from a login is accepted by CheckAccountToken for the same installation.
            var reply = Login(account, account.Password);
            Assert.Equal(0, Site.Result(reply));
            Assert.Equal(account.AccountID, (string)reply.Element("accountID"));
            Assert.Equal(0, Site.Result(Site.GetXml(LandaLin + "CheckAccountToken.aspx",
                ("installationID", account.InstallationID.ToString()), ("token", (string)reply.Element("token")))));

            // A wrong password gives -1005, the same code a tampered token gets below.
            Assert.Equal(-1005, Site.Result(Login(account, "wrong")));
        }

        [Fact]
        public void LoginAccount_AnswersJsonpAndSetsTheCookies()
        {
            var account = TestAccount.Register("Jo", "Day");

            // With a callback the reply is JSONP, the callback name wrapping a JSON object whose
            // Result is a string; cookies=true also sets the name cookies.
            var response = Site.Http.GetAsync(StartPage + "LoginAccount.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()),
                ("email", account.Email), ("password", account.Password), ("cookies", "true"), ("callback", "done"))).Result;
            string body = response.Content.ReadAsStringAsync().Result;

            Assert.StartsWith("done({\"Result\":\"0\",\"token\":", body);
            Assert.EndsWith(");", body);
            Assert.Contains("lastName=Day", string.Join(";", response.Headers.GetValues("Set-Cookie")));
        }

        [Fact]
        public void LoginAccount_JsonpRefusesAWrongPasswordWithoutCookiesAndEncodesTheCallback()
        {
            var account = TestAccount.Register();

            var response = Site.Http.GetAsync(StartPage + "LoginAccount.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()),
                ("email", account.Email), ("password", "wrong"), ("cookies", "true"), ("callback", "on\"done"))).Result;

            // The quote in the callback name comes back backslash-escaped, and a refused login
            // still answers JSONP with Result "-1005".
            Assert.Equal("on\\\"done({\"Result\":\"-1005\"});", response.Content.ReadAsStringAsync().Result);
            // Passes when there is no Set-Cookie header at all or when none of the cookies carries
            // an accountID.
            Assert.False(response.Headers.TryGetValues("Set-Cookie", out var cookies) && string.Join(";", cookies).Contains("accountID="));
        }

        [Fact]
        public void CheckAccountToken_RefusesATamperedToken()
        {
            var account = TestAccount.Register();
            char[] tampered = account.Token.ToCharArray();
            int middle = tampered.Length / 2;
            // Swaps the middle character between 'A' and 'B', so the token always differs in one
            // place: a 40-character token has index 20 changed, 'A' becoming 'B' and anything else
            // becoming 'A'.
            tampered[middle] = tampered[middle] == 'A' ? 'B' : 'A';

            var reply = Site.GetXml(LandaLin + "CheckAccountToken.aspx",
                ("installationID", account.InstallationID.ToString()), ("token", new string(tampered)));

            // One changed character makes the token fail with -1005, as a wrong password does.
            Assert.Equal(-1005, Site.Result(reply));
        }

        [Fact]
        public void GetTokenProps_ShowsTheTokenWithTheAccountsName()
        {
            var account = TestAccount.Register("Kim", "Ng");

            var token = Site.GetXml(LandaLin + "GetTokenProps.aspx", ("token", account.Token)).Element("token");

            Assert.Equal(account.AccountID, (string)token.Element("accountID"));
            // The installation ID comes back in "N" form, without hyphens, though it was sent in
            // the hyphenated form.
            Assert.Equal(account.InstallationID.ToString("N"), (string)token.Element("installationID"));
            Assert.Equal("Kim", (string)token.Element("firstName"));
            Assert.Equal(account.Email, (string)token.Element("email"));
            // GetTokenProps answers text that is no token with the generic -1, where
            // CheckAccountToken answered a tampered token with -1005.
            Assert.Equal(-1, Site.Result(Site.GetXml(LandaLin + "GetTokenProps.aspx", ("token", "not a token"))));
        }

        [Fact]
        public void GetAccountProfile_GivesTheProfileOfTheTokensAccount()
        {
            var account = TestAccount.Register("Lu", "Ma");

            var profile = Site.GetXml(LandaLin + "GetAccountProfile.aspx", ("token", account.Token)).Element("Profile");

            Assert.Equal(account.Email, (string)profile.Element("email"));
            Assert.Equal("Lu", (string)profile.Element("firstName"));
            // The profile page likewise answers text that is no token with -1.
            Assert.Equal(-1, Site.Result(Site.GetXml(LandaLin + "GetAccountProfile.aspx", ("token", "not a token"))));
        }

        [Fact]
        public void ProfileCheck_IsCompleteOnlyWithGenderBirthdayAndALikedProduct()
        {
            var account = TestAccount.Register();
            Assert.Equal(-2025, Site.Result(Site.GetXml(LandaLin + "ProfileCheck.aspx", ("token", account.Token))));  // PROFILE_INCOMPLETE

            // no page sets these: the clients' profile editor writes them elsewhere
            Site.Scalar("UPDATE Accounts SET genderID = 2, birthday = '1990-01-02', doesLikeCalendar = 1 WHERE id = @id", ("@id", account.AccountID));

            // Setting gender, birthday and doesLikeCalendar together turns -2025 into 0; the test
            // does not try them one at a time.
            Assert.Equal(0, Site.Result(Site.GetXml(LandaLin + "ProfileCheck.aspx", ("token", account.Token))));
        }

        [Fact]
        public void AccountPermission_GivesTheFlagsToTheTokensInstallationOnly()
        {
            var account = TestAccount.Register();
            // specialOps is written straight to the table after registration, so a new login is
            // needed to get a token that carries the flags.
            Site.Scalar("UPDATE Accounts SET specialOps = 5 WHERE id = @id", ("@id", account.AccountID));
            string token = (string)Login(account, account.Password).Element("token");

            var reply = Site.GetXml(LandaLin + "AccountPermission.aspx", ("installationID", account.InstallationID.ToString()), ("token", token));
            Assert.Equal(0, Site.Result(reply));
            Assert.Equal(5, (int)reply.Element("flags"));

            // The same token sent with another installation's ID gives -1005, so the flags answer
            // only for the installation the token was issued to.
            var elsewhere = Site.GetXml(LandaLin + "AccountPermission.aspx", ("installationID", Guid.NewGuid().ToString()), ("token", token));
            Assert.Equal(-1005, Site.Result(elsewhere));
        }

        [Fact]
        public void ChangeAccountEmailAddress_MovesTheLoginToTheNewAddress()
        {
            var account = TestAccount.Register();
            string oldEmail = account.Email;
            // Email is changed on the object before the call so the Login below uses the new
            // address with the unchanged password.
            account.Email = "moved-" + Guid.NewGuid().ToString("N") + "@example.com";

            var reply = Site.GetXml(LandaLin + "ChangeAccountEmailAddress.aspx", ("installationID", account.InstallationID.ToString()),
                ("token", account.Token), ("oldEmailAddress", oldEmail), ("newEmailAddress", account.Email));

            Assert.Equal(0, Site.Result(reply));
            Assert.Equal(0, Site.Result(Login(account, account.Password)));
            // the old address is no longer the account's
            var again = Site.GetXml(LandaLin + "ChangeAccountEmailAddress.aspx", ("installationID", account.InstallationID.ToString()),
                ("token", account.Token), ("oldEmailAddress", oldEmail), ("newEmailAddress", "x-" + account.Email));
            // A second move that names the old address as the current one gives -1005.
            Assert.Equal(-1005, Site.Result(again));
        }

        [Fact]
        public void ChangeAccountPassword_ChangesItWithTheOldPasswordOnly()
        {
            var account = TestAccount.Register();

            // responseFormat=json makes the page answer a JSON object, Result as a string followed
            // by a new token.
            string json = Site.Get(LandaLin + "ChangeAccountPassword.aspx?" + Site.Query(("installationID", account.InstallationID.ToString()),
                ("email", account.Email), ("oldpassword", account.Password), ("newpassword", "changed"), ("responseFormat", "json")));
            Assert.StartsWith("{\"Result\":\"0\",\"token\":", json);
            Assert.Equal(0, Site.Result(Login(account, "changed")));
            // The old password no longer logs in once the change has gone through.
            Assert.Equal(-1005, Site.Result(Login(account, account.Password)));

            // account.Password still holds the old password, so this repeat sends a wrong old
            // password and gets -1005.
            var wrong = Site.GetXml(LandaLin + "ChangeAccountPassword.aspx", ("installationID", account.InstallationID.ToString()),
                ("email", account.Email), ("oldpassword", account.Password), ("newpassword", "again"));
            Assert.Equal(-1005, Site.Result(wrong));
        }

        [Fact]
        public void UpdateAccount_ChangesTheName()
        {
            var account = TestAccount.Register();

            var reply = Site.GetXml(LandaLin + "UpdateAccount.aspx", ("installationID", account.InstallationID.ToString()),
                ("token", account.Token), ("firstName", "Renamed"), ("lastName", "Person"));

            Assert.Equal(0, Site.Result(reply));
            // The token issued before the rename already shows the new first name, so
            // GetTokenProps does not give the name as it was when the token was made.
            var token = Site.GetXml(LandaLin + "GetTokenProps.aspx", ("token", account.Token)).Element("token");
            Assert.Equal("Renamed", (string)token.Element("firstName"));
        }

        [Fact]
        public void AccountPages_AnswerAGenericErrorForAMalformedInstallationID()
        {
            var account = TestAccount.Register();

            Assert.Equal(-1, Site.Result(Site.GetXml(LandaLin + "UpdateAccount.aspx", ("installationID", "bad"),
                ("token", account.Token), ("firstName", "Renamed"), ("lastName", "Person"))));
            // The e-mail is made new with "bad-" so the -1 can only come from the installation ID,
            // not from an address in use, which also gives -1.
            Assert.Equal(-1, Site.Result(Site.GetXml(LandaLin + "CreateAccount.aspx", ("installationID", "bad"),
                ("email", "bad-" + account.Email), ("password", "pw"), ("firstName", "Ann"), ("lastName", "Lee"))));
            // In JSON the generic error is the bare object with Result "-1".
            Assert.Equal("{\"Result\":\"-1\"}", Site.Get(LandaLin + "ChangeAccountPassword.aspx?" + Site.Query(("installationID", "bad"),
                ("email", account.Email), ("oldpassword", account.Password), ("newpassword", "changed"), ("responseFormat", "json"))));
        }

        [Fact]
        public void EmailSignup_PutsTheAddressOnTheMailingList()
        {
            var account = TestAccount.Register();
            string address = "list-" + Guid.NewGuid().ToString("N") + "@example.com";

            var reply = Site.GetXml(LandaLin + "EmailSignup.aspx", ("installationID", account.InstallationID.ToString()),
                ("token", account.Token), ("emailAddress", address));

            Assert.Equal(0, Site.Result(reply));
            // The signup row records the token's account, though the address differs from the
            // account's own.
            Assert.Equal(account.AccountID, Site.Scalar("SELECT accountID FROM EmailSignups WHERE email = @email", ("@email", address)));
        }

        [Fact]
        public void RevalidateLoginAccount_RenewsATokenOfTheSameInstallationOnly()
        {
            var account = TestAccount.Register();

            var reply = Site.GetXml(LandaLin + "RevalidateLoginAccount.aspx", ("installationID", account.InstallationID.ToString()), ("token", account.Token));
            Assert.Equal(0, Site.Result(reply));
            // Revalidation gives a different token string from the one sent.
            Assert.NotEqual(account.Token, (string)reply.Element("token"));

            var elsewhere = Site.GetXml(LandaLin + "RevalidateLoginAccount.aspx", ("installationID", Guid.NewGuid().ToString()), ("token", account.Token));
            // As with the permissions page, a token sent with another installation's ID is refused
            // with -1005.
            Assert.Equal(-1005, Site.Result(elsewhere));
        }

        [Fact]
        public void TransferAccount_GivesTheAccountItsNewAddressAndName()
        {
            var account = TestAccount.Register();
            string newEmail = "transfer-" + Guid.NewGuid().ToString("N") + "@example.com";

            var reply = Site.GetXml(LandaLin + "TransferAccount.aspx", ("installationID", account.InstallationID.ToString()), ("token", account.Token),
                ("oldEmailAddress", account.Email), ("newEmailAddress", newEmail), ("newFirstName", "Tia"), ("newLastName", "Fox"));

            Assert.Equal(0, Site.Result(reply));
            // One call changes both the e-mail and the name, both read back from the Accounts row.
            Assert.Equal(newEmail, Site.Scalar("SELECT email FROM Accounts WHERE id = @id", ("@id", account.AccountID)));
            Assert.Equal("Fox", Site.Scalar("SELECT lastName FROM Accounts WHERE id = @id", ("@id", account.AccountID)));
        }

        /// <summary>
        /// Posts the upload form to SaveSettingsXML with the settings name fixed to CalendarDays,
        /// and gives the raw reply text for the caller to parse.
        /// </summary>
        private static string SaveSettings(TestAccount account, byte[] file, string fileHash = null, bool gzip = false)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(account.Token), "token" },
                { new StringContent("CalendarDays"), "settingsName" },
                { new ByteArrayContent(file), "file", "settings.xml" },
            };
            // fileHash is sent only when given, so a null hash makes an upload without one.
            if (fileHash != null)
            {
                form.Add(new StringContent(fileHash), "fileHash");
            }
            var request = new HttpRequestMessage(HttpMethod.Post, StartPage + "SaveSettingsXML.aspx") { Content = form };
            // Only adds a Content-Encoding header; the bytes go as passed, so the caller must
            // compress the file itself.
            if (gzip)
            {
                request.Content.Headers.ContentEncoding.Add("gzip");
            }
            var response = Site.Http.SendAsync(request).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void Settings_LoadGivesWhatWasSaved()
        {
            var account = TestAccount.Register();
            var load = (LandaLin + "LoadSettingsXML.aspx?" + Site.Query(("token", account.Token), ("settingsName", "CalendarDays")));
            // Before anything is saved, the load gives an empty element named after the settings.
            Assert.Equal("<CalendarDays/>", Site.Get(load));

            string xml = "<CalendarDays><day date=\"2026-12-25\">Christmas</day></CalendarDays>";
            Assert.Equal(0, Site.Result(XElement.Parse(SaveSettings(account, Encoding.UTF8.GetBytes(xml)))));

            // The saved text comes back character for character.
            Assert.Equal(xml, Site.Get(load));
        }

        [Fact]
        public void SaveSettingsXML_TakesGzippedUtf16AndChecksTheHash()
        {
            var account = TestAccount.Register();
            string xml = "<CalendarDays><day date=\"2026-01-01\">Neujahr</day></CalendarDays>";
            var gzipped = new MemoryStream();
            // The GZipStream must be disposed before ToArray so its final block is written;
            // ToArray still works on the closed MemoryStream.
            using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
            {
                // Encoding.Unicode is UTF-16 little-endian, and GetBytes writes it without a
                // byte-order mark.
                byte[] utf16 = Encoding.Unicode.GetBytes(xml);
                gzip.Write(utf16, 0, utf16.Length);
            }
            // The MD5 is taken over the UTF-8 text, not over the gzipped UTF-16 bytes that are
            // sent, and the page accepts it below.
            string hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(xml)));

            // "0123" is no MD5 of the content, so it gives -2019 though the file itself is fine.
            Assert.Equal(-2019, Site.Result(XElement.Parse(SaveSettings(account, gzipped.ToArray(), "0123", gzip: true))));  // HashMismatch
            // Convert.ToHexString gives upper-case hex; the lower-cased form is accepted.
            Assert.Equal(0, Site.Result(XElement.Parse(SaveSettings(account, gzipped.ToArray(), hash.ToLower(), gzip: true))));

            // The gzipped UTF-16 upload loads back as the same text.
            Assert.Equal(xml, Site.Get(LandaLin + "LoadSettingsXML.aspx?" + Site.Query(("token", account.Token), ("settingsName", "CalendarDays"))));
        }

        [Fact]
        public void LoadSettingsXML_RefusesABadToken()
        {
            var reply = Site.GetXml(LandaLin + "LoadSettingsXML.aspx", ("token", "bad"), ("settingsName", "CalendarDays"));

            // A bad token gives -1005 on the load page.
            Assert.Equal(-1005, Site.Result(reply));
        }
    }
}
