using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;

namespace Backend.Tests
{
    /// <summary>
    /// An account made through the account pages, as a client makes one.
    /// </summary>
    public class TestAccount
    {
        /// <summary>
        /// Each account gets a fresh installation, address and password, so tests running side by
        /// side never register the same e-mail. The password is "pass-" plus 8 hex digits, 13
        /// characters in all.
        /// </summary>
        public Guid InstallationID = Guid.NewGuid();
        public string Email = "user-" + Guid.NewGuid().ToString("N") + "@example.com";
        public string Password = "pass-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string AccountID;
        public string Token;

        /// <summary>
        /// The installation's unverified account, registered under an e-mail address and password.
        /// </summary>
        public static TestAccount Register(string firstName = "Ann", string lastName = "Lee")
        {
            var account = new TestAccount();
            // CreateAccount takes this unverified account's token as tempToken, so this call has
            // to come first.
            XElement unverified = Site.GetXml("asp.net/startpage/server/CreateUnverifiedAccount.aspx", ("installationID", account.InstallationID.ToString()));
            XElement registered = Site.GetXml("LandaLin/LandaLin/CreateAccount.aspx",
                ("installationID", account.InstallationID.ToString()), ("email", account.Email), ("password", account.Password),
                ("tempToken", (string)unverified.Element("token")), ("firstName", firstName), ("lastName", lastName));
            // Any result but 0 stops here, so later calls never run with a null AccountID or
            // Token.
            if (Site.Result(registered) != 0)
            {
                throw new InvalidOperationException("CreateAccount refused: " + registered);
            }
            account.AccountID = (string)registered.Element("accountID");
            account.Token = (string)registered.Element("token");
            return account;
        }

        /// <summary>
        /// A registered account with the staff permissions (specialOps), which a new login puts into its token.
        /// </summary>
        public static TestAccount Staff(int specialOps)
        {
            var account = Register();
            // The token from Register was issued before this update. Only the login below gives a
            // token that carries the new flags.
            Site.Scalar("UPDATE Accounts SET specialOps = @flags WHERE id = @id", ("@flags", specialOps), ("@id", account.AccountID));
            account.Token = (string)Site.GetXml("asp.net/startpage/server/LoginAccount.aspx", ("installationID", account.InstallationID.ToString()),
                ("email", account.Email), ("password", account.Password)).Element("token");
            return account;
        }
    }

    /// <summary>
    /// A project of an account's, uploaded as the clients do.
    /// </summary>
    public static class TestProject
    {
        /// <summary>
        /// A document with the images and two pages, 1.5 times as wide as high.
        /// </summary>
        public static string Xml(Guid projectClientID, params Guid[] images)
        {
            // The share tests check the two pages and the 1.5 ratio against numPages and ratio.
            // Page ids are new on every call, so two documents for the same project never share
            // page ids.
            return "<Project><id>" + projectClientID + "</id><name>Pictures</name><ratio>1.5</ratio><images>"
                + string.Concat(images.Select(i => "<image><id>" + i + "</id><isServerResource>false</isServerResource></image>"))
                + "</images><pages><page><id>" + Guid.NewGuid() + "</id></page><page><id>" + Guid.NewGuid() + "</id></page></pages></Project>";
        }

        /// <summary>
        /// Uploads the project and gives its id.
        /// </summary>
        public static long Upload(TestAccount account, Guid projectClientID, params Guid[] images)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(Xml(projectClientID, images)), "projectXML", "project.xml");
            form.Add(new StringContent(account.InstallationID.ToString()), "installationID");
            form.Add(new StringContent(account.Token), "token");
            // This is the server's numeric project id, not the client Guid. A reply without
            // projectID throws on the cast.
            return (long)XElement.Parse(Site.Post("UserProjectUpload.aspx", form)).Element("projectID");
        }
    }
}
