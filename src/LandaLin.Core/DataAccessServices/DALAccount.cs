/*
 * Each account operation runs a stored procedure through Execute, which opens its own connection
 * per call. A caller proves who it is in one of two ways: by e-mail and password, checked by
 * PasswordMatches against HashPassword's "salt:hash" text, or by a token that
 * TokenHelper.CheckToken accepts for the installation. Every success ends in TokenResultXML, which
 * mints and encrypts a fresh token through NewToken and GetEncryptedToken. On a failure, resultXML
 * holds an AccountNotAuthenticated or e-mail-in-use envelope, or whatever CheckToken set, and the
 * method returns false. Changes to e-mail or name reload the account before minting, so the new
 * values reach the reply.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Accounts: registration, login, tokens and account changes. The methods that answer a page build its
    /// reply envelope; on success that holds the account's new token:
    /// &lt;token/&gt;&lt;accountID/&gt;&lt;email/&gt;&lt;firstName/&gt;&lt;lastName/&gt;.
    /// </summary>
    public class DALAccount : DALBaseDataAccessService
    {
        /// <summary>
        /// Gives the first row that GetAccountByID returns, or null when it returns none; Execute
        /// gives an empty table when the procedure yields no result set.
        /// </summary>
        internal DataRow GetAccountRow(string accountID)
        {
            DataTable rows = Execute("GetAccountByID", new SqlParameter("@accountID", accountID));
            return rows.Rows.Count > 0 ? rows.Rows[0] : null;
        }

        /// <summary>
        /// Gives null when no row comes back; otherwise the Account is built from the first row
        /// only.
        /// </summary>
        internal Account GetAccountByEmail(string email)
        {
            DataTable rows = Execute("GetAccountByEmail", new SqlParameter("@emailAddress", email));
            return rows.Rows.Count > 0 ? new Account(rows.Rows[0]) : null;
        }

        /// <summary>
        /// Whether another account than the given one has the e-mail address.
        /// </summary>
        internal bool EmailInUse(string email, string accountID)
        {
            // The account's own row does not count as a conflict, so re-saving the address an
            // account already has passes this check.
            Account owner = GetAccountByEmail(email);
            return owner != null && owner.ID != accountID;
        }

        internal void UpdateEmail(string accountID, string email)
        {
            Execute("UpdateAccountEmail", new SqlParameter("@accountID", accountID), new SqlParameter("@email", email));
        }

        internal void UpdateName(string accountID, string firstName, string lastName)
        {
            Execute("UpdateAccountName", new SqlParameter("@accountID", accountID),
                new SqlParameter("@firstName", firstName), new SqlParameter("@lastName", lastName));
        }

        /// <summary>
        /// Serialises the token to XML with Account.tokenSerializer, then encrypts that text as the
        /// "LandaLin.Account"/"Login" field.
        /// </summary>
        public string GetEncryptedToken(AccountToken token)
        {
            var xml = new StringWriter();
            Account.tokenSerializer.Serialize(xml, token);
            return VellevanEncryptionModule.processField("LandaLin.Account", "Login", xml.ToString(), VellevanEncryptionModule.Operations.encrypt);
        }

        /// <summary>
        /// The account's store credit.
        /// </summary>
        public double GetAccountPicabucksBalance(string accountID)
        {
            DataTable rows = Execute("GetAccountPicabucks", new SqlParameter("@accountID", accountID));
            // The picabucks column is read as a decimal and converted to double; an account with
            // no row gets 0.
            return rows.Rows.Count > 0 ? (double)(decimal)rows.Rows[0]["picabucks"] : 0;
        }

        /// <summary>
        /// The reply listing the account's stored cards, masked.
        /// </summary>
        public void AccountGetPaymentOptions(string accountID, ref string resultXML)
        {
            // AccountPayment builds the inner XML, and the envelope always carries the Success
            // code.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, new AccountPayment().GetPaymentOptionsXML(accountID));
        }

        /// <summary>
        /// A new token of the account for the server's own installation.
        /// </summary>
        public string GetEncryptedToken(Account account)
        {
            // The installation comes from the vellevanInstallationID setting, parsed as a GUID,
            // and no IP address is recorded in the token.
            return GetEncryptedToken(NewToken(account, new Guid(Pilot.Access["vellevanInstallationID"]), null));
        }

        private static AccountToken NewToken(Account account, Guid installationID, string ipAddress)
        {
            // The token holds only the account ID, the installation as 32 hex digits with no
            // dashes, specialOps, the e-mail, a UTC creation time and the IP; firstName, lastName
            // and password stay unset.
            return new AccountToken
            {
                token = new AccountTokenToken
                {
                    accountID = account.ID,
                    installationID = installationID.ToString("N"),
                    specialOps = account.SpecialOps,
                    email = account.EmailAddress,
                    creationTimestamp = DateTime.UtcNow,
                    ipAddress = ipAddress,
                }
            };
        }

        /// <summary>
        /// The success envelope with a new token of the account for the installation.
        /// </summary>
        private string TokenResultXML(Account account, Guid installationID, string ipAddress)
        {
            // Each success reply gets a newly minted token, so every login or account change hands
            // the client a new one.
            AccountToken token = NewToken(account, installationID, ipAddress);
            // The token, e-mail and names pass through SecurityElement.Escape so that characters
            // such as < or & cannot break the envelope; null names are written as empty elements.
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success,
                "<token>" + SecurityElement.Escape(GetEncryptedToken(token)) + "</token>"
                + "<accountID>" + account.ID + "</accountID>"
                + "<email>" + SecurityElement.Escape(account.EmailAddress) + "</email>"
                + "<firstName>" + SecurityElement.Escape(account.FirstName ?? "") + "</firstName>"
                + "<lastName>" + SecurityElement.Escape(account.LastName ?? "") + "</lastName>");
        }

        private static string EmailInUseXML()
        {
            // Registration and e-mail change both use this reply, so an address conflict is
            // reported the same way in both: UNSUCCESSFUL with a message.
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.UNSUCCESSFUL, "<Message>The e-mail address is already in use.</Message>");
        }

        /// <summary>
        /// PBKDF2 of the password with a new salt: "salt:hash" in base64.
        /// </summary>
        private static string HashPassword(string password)
        {
            // A new random 16-byte salt is made on each call, so hashing the same password twice
            // gives different strings; PasswordMatches re-derives the hash with the salt it finds
            // in the stored text.
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            // Runs 10,000 iterations of PBKDF2 (Rfc2898DeriveBytes, HMAC-SHA1 by default) for 32
            // bytes; PasswordMatches must use the same count and length, or no stored hash will
            // ever match.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                // 16 salt bytes encode to 24 base64 characters and 32 hash bytes to 44, so a
                // stored value is 24 + 1 + 44 = 69 characters long.
                return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
            }
        }

        private static bool PasswordMatches(string password, string passwordHash)
        {
            // A missing password, or an account with no stored hash, never matches.
            if (password == null || passwordHash == null)
            {
                return false;
            }
            // Base64 never contains ':', so parts[0] is the salt and parts[1] the hash.
            string[] parts = passwordHash.Split(':');
            using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[0]), 10000))
            {
                // Compares the base64 text of the re-derived bytes with the stored hash text.
                return Convert.ToBase64String(kdf.GetBytes(32)) == parts[1];
            }
        }

        /// <summary>
        /// The installation's anonymous account (made on its first call) and a token for it.
        /// </summary>
        public bool RegisterUnverifiedAccount(Guid installationID, string ipAddress, string siteID, out string resultXML, bool isTest)
        {
            // The installation is sent as 32 hex digits, and the token in the reply is bound to
            // that same installation.
            DataTable rows = Execute("RegisterUnverifiedAccount",
                new SqlParameter("@installationID", installationID.ToString("N")),
                new SqlParameter("@siteID", siteID),
                new SqlParameter("@isTest", isTest));
            // Reads rows.Rows[0] directly, so a row from the procedure is expected; the method
            // returns true whenever no exception occurs.
            resultXML = TokenResultXML(new Account(rows.Rows[0]), installationID, ipAddress);
            return true;
        }

        /// <summary>
        /// Registers an account: the unverified account of tempToken becomes it, or a new one is made.
        /// </summary>
        public bool RegisterNewAccount(string email, string password, Guid installationID, string siteID, int emailSignup, string tempToken,
            string firstName, string lastName, string zipCode, byte initialProductID, int? roleID, string createSource, int? brandID, ref string resultXML)
        {
            // When GetDecryptedToken gives null, @accountID is sent as null, which is the case
            // where a new account is made rather than the unverified one converted.
            AccountToken temporary = Account.GetDecryptedToken(tempToken);
            // The e-mail check runs before any write, so a taken address leaves the database
            // unchanged.
            if (GetAccountByEmail(email) != null)
            {
                resultXML = EmailInUseXML();
                return false;
            }
            // The password is stored only in HashPassword's salted form.
            DataTable rows = Execute("RegisterAccount",
                new SqlParameter("@accountID", temporary == null ? null : temporary.token.accountID),
                new SqlParameter("@email", email),
                new SqlParameter("@passwordHash", HashPassword(password)),
                new SqlParameter("@installationID", installationID.ToString("N")),
                new SqlParameter("@siteID", siteID),
                new SqlParameter("@firstName", firstName),
                new SqlParameter("@lastName", lastName),
                new SqlParameter("@zipCode", zipCode),
                new SqlParameter("@initialProductID", initialProductID),
                new SqlParameter("@roleID", roleID),
                new SqlParameter("@createSource", createSource),
                new SqlParameter("@brandID", brandID));
            var account = new Account(rows.Rows[0]);
            // Only the value 1 adds the address to the mailing list; any other value skips it.
            if (emailSignup == 1)
            {
                AddEmailSignup(email, account.ID, installationID, null);
            }
            // No IP address is passed here, so the new token carries none.
            resultXML = TokenResultXML(account, installationID, null);
            return true;
        }

        /// <summary>
        /// Logs in with the e-mail address and password, or, without them, with a token of this installation.
        /// </summary>
        public bool AccountLogin(string email, string password, Guid installationID, string ipAddress, string token, string clientChallenge, int? brandID,
            out string resultXML, out Account account, out string accountID, bool persist)
        {
            // Both outputs start as null, so every failure leaves account and accountID null.
            account = null;
            accountID = null;
            // The token path is taken only when no e-mail is given and a token is; an e-mail, with
            // or without a token, goes to the password path.
            if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(token))
            {
                AccountToken accountToken = null;
                resultXML = null;
                // When the token is refused, resultXML is whatever CheckToken set, and the method
                // returns at once rather than reaching the AccountNotAuthenticated reply below.
                if (TokenHelper.CheckToken(token, installationID, ref accountToken, ref resultXML) != ReturnCodes.Success)
                {
                    return false;
                }
                account = new Account();
                // An accepted token whose account no longer loads falls through to the
                // AccountNotAuthenticated reply.
                if (!account.GetAccountByID(accountToken.token.accountID))
                {
                    account = null;
                }
            }
            else
            {
                // A null e-mail is looked up as an empty string. An unknown address and a wrong
                // password end in the same reply, so the two cannot be told apart.
                account = GetAccountByEmail(email ?? "");
                if (account != null && !PasswordMatches(password, account.PasswordHash))
                {
                    account = null;
                }
            }
            if (account == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
                return false;
            }
            accountID = account.ID;
            // On success the new token is bound to the given installation and IP.
            resultXML = TokenResultXML(account, installationID, ipAddress);
            return true;
        }

        /// <summary>
        /// A new token for the account of a token of this installation.
        /// </summary>
        public bool RevalidateAccountLogin(Guid installationID, string ipAddress, string token, string challenge, ref string resultXML)
        {
            Account account;
            string accountID;
            // Passes no e-mail or password so that AccountLogin takes its token path. If the token
            // is empty, the call takes the password path instead with a null password, which
            // PasswordMatches always rejects.
            return AccountLogin(null, null, installationID, ipAddress, token, challenge, null, out resultXML, out account, out accountID, false);
        }

        /// <summary>
        /// The account of a token of this installation, or null with the refusal in resultXML.
        /// </summary>
        private Account GetTokenAccount(string token, Guid installationID, ref string resultXML)
        {
            AccountToken accountToken = null;
            // On refusal resultXML keeps what CheckToken set there.
            if (TokenHelper.CheckToken(token, installationID, ref accountToken, ref resultXML) != ReturnCodes.Success)
            {
                return null;
            }
            var account = new Account();
            // Unlike AccountLogin's token path, an account that cannot be loaded gets an explicit
            // AccountNotAuthenticated reply here.
            if (!account.GetAccountByID(accountToken.token.accountID))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
                return null;
            }
            return account;
        }

        public bool AccountChangeEmailAddress(string token, string oldEmail, string newEmail, Guid installationID, string ipAddress, string challenge, ref string resultXML)
        {
            Account account = GetTokenAccount(token, installationID, ref resultXML);
            if (account == null)
            {
                return false;
            }
            if (!string.Equals(account.EmailAddress, oldEmail, StringComparison.OrdinalIgnoreCase))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
                return false;
            }
            // Giving the account's own address as the new one passes, because EmailInUse ignores
            // the account's own row.
            if (EmailInUse(newEmail, account.ID))
            {
                resultXML = EmailInUseXML();
                return false;
            }
            UpdateEmail(account.ID, newEmail);
            // Reloads the account after the update so the token and reply carry the new address,
            // not the one loaded before.
            account.GetAccountByID(account.ID);
            resultXML = TokenResultXML(account, installationID, ipAddress);
            return true;
        }

        public bool AccountChangeName(string token, string firstName, string lastName, Guid installationID, string ipAddress, string challenge, ref string resultXML)
        {
            Account account = GetTokenAccount(token, installationID, ref resultXML);
            if (account == null)
            {
                return false;
            }
            UpdateName(account.ID, firstName, lastName);
            // Reloads the account so the reply carries the new names.
            account.GetAccountByID(account.ID);
            resultXML = TokenResultXML(account, installationID, ipAddress);
            return true;
        }

        public bool AccountChangePassword(string email, string oldPassword, string newPassword, Guid installationID, string ipAddress, string challenge, ref string resultXML, int? brandID)
        {
            // Authenticates by e-mail and old password rather than by token, so no token is needed
            // for this call.
            Account account = GetAccountByEmail(email ?? "");
            if (account == null || !PasswordMatches(oldPassword, account.PasswordHash))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
                return false;
            }
            // The new password gets a fresh salt through HashPassword.
            Execute("UpdateAccountPassword", new SqlParameter("@accountID", account.ID), new SqlParameter("@passwordHash", HashPassword(newPassword)));
            // The token is built from the account as loaded before the update; no field of the
            // token depends on the password.
            resultXML = TokenResultXML(account, installationID, ipAddress);
            return true;
        }

        private void AddEmailSignup(string email, string accountID, Guid installationID, string ipAddress)
        {
            // The installation is stored as 32 hex digits; accountID and ipAddress may be null, as
            // when registration passes no IP.
            Execute("AddEmailSignup", new SqlParameter("@email", email), new SqlParameter("@accountID", accountID),
                new SqlParameter("@installationID", installationID.ToString("N")), new SqlParameter("@ipAddress", ipAddress));
        }

        /// <summary>
        /// Puts the address on the mailing list, with the account of the token where there is one.
        /// </summary>
        public bool EmailSignup(string token, Guid installationID, string ipAddress, string emailAddress, ref string resultXML)
        {
            // The token is only decrypted, not checked against the installation; when decryption
            // gives null, the address is recorded with no account.
            AccountToken accountToken = Account.GetDecryptedToken(token);
            AddEmailSignup(emailAddress, accountToken == null ? null : accountToken.token.accountID, installationID, ipAddress);
            // The reply is Success once the signup has been written.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success);
            return true;
        }

        /// <summary>
        /// The reply envelope with the account's profile.
        /// </summary>
        public string GetAccountProfile(Guid accountID)
        {
            // The GUID is formatted as 32 digits with no dashes before the lookup.
            DataRow row = GetAccountRow(accountID.ToString("N"));
            if (row == null)
            {
                // An unknown account gives GENERIC_ERROR, not AccountNotAuthenticated.
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
            }
            var profile = new System.Text.StringBuilder("<Profile>");
            // Each listed column becomes an element of the same name, in this order.
            foreach (string column in new[] { "email", "firstName", "lastName", "zipCode", "genderID", "birthday",
                "doesLikeBook", "doesLikeCard", "doesLikeCalendar", "doesLikePoster", "doesLikePrint", "doesLikeCanvas", "doesLikePanel" })
            {
                object value = row[column];
                // Dates are written as yyyy-MM-dd, booleans as 1 or 0, and anything else through
                // Convert.ToString, which turns DBNull into an empty string; a missing birthday
                // therefore yields an empty birthday element.
                string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd")
                    : value is bool ? ((bool)value ? "1" : "0")
                    : Convert.ToString(value);
                // The values are escaped; the column names are fixed literals and are written as
                // they are.
                profile.Append("<" + column + ">" + SecurityElement.Escape(text) + "</" + column + ">");
            }
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, profile.Append("</Profile>").ToString());
        }
    }
}
