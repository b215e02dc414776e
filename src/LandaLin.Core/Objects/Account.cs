using System;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using LandaLin.Core.DataAccessServices;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// An account, as the Accounts table holds it.
    /// </summary>
    public class Account
    {
        internal static readonly XmlSerializer tokenSerializer = new XmlSerializer(typeof(AccountToken));

        internal string ID { get; private set; }
        internal string PasswordHash { get; private set; }
        internal int SpecialOps { get; private set; }

        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string EmailAddress { get; private set; }
        public int? brandID { get; private set; }

        public Account() { }

        internal Account(DataRow row)
        {
            Load(row);
        }

        private void Load(DataRow row)
        {
            ID = (string)row["id"];
            EmailAddress = (string)row["email"];
            PasswordHash = row["passwordHash"] as string;
            FirstName = row["firstName"] as string;
            LastName = row["lastName"] as string;
            SpecialOps = (int)row["specialOps"];
            brandID = row["brandID"] as int?;
        }

        /// <summary>
        /// Loads the account of the given id ("N" GUID); false when there is none.
        /// </summary>
        public bool GetAccountByID(string accountIdN)
        {
            DataRow row = new DALAccount().GetAccountRow(accountIdN);
            if (row == null)
            {
                return false;
            }
            Load(row);
            return true;
        }

        /// <summary>
        /// The Pilot key of a setting for the brand: {key}_{brand} where the Pilot file has it, the key otherwise.
        /// </summary>
        public string GetPilotKey(string key, int? brand)
        {
            return brand.HasValue && LandaLin.Core.Utility.Pilot.Access[key + "_" + brand.Value] != null ? key + "_" + brand.Value : key;
        }

        /// <summary>
        /// The token inside an encrypted token string, or null for a missing, altered or unreadable one.
        /// </summary>
        public static AccountToken GetDecryptedToken(string encrypted)
        {
            try
            {
                string xml = VellevanEncryptionModule.processField("LandaLin.Account", "Login", encrypted, VellevanEncryptionModule.Operations.decrypt);
                var token = (AccountToken)tokenSerializer.Deserialize(new StringReader(xml));
                return token.token == null ? null : token;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
