using System;
using System.Xml.Linq;

namespace Backend.Tests
{
    /// <summary>
    /// An account made through the account pages, as a client makes one.
    /// </summary>
    public class TestAccount
    {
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
            XElement unverified = Site.GetXml("asp.net/startpage/server/CreateUnverifiedAccount.aspx", ("installationID", account.InstallationID.ToString()));
            XElement registered = Site.GetXml("LandaLin/LandaLin/CreateAccount.aspx",
                ("installationID", account.InstallationID.ToString()), ("email", account.Email), ("password", account.Password),
                ("tempToken", (string)unverified.Element("token")), ("firstName", firstName), ("lastName", lastName));
            if (Site.Result(registered) != 0)
            {
                throw new InvalidOperationException("CreateAccount refused: " + registered);
            }
            account.AccountID = (string)registered.Element("accountID");
            account.Token = (string)registered.Element("token");
            return account;
        }
    }
}
