using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// An address of an account's, for shipping and/or billing.
    /// </summary>
    public class AccountAddress : DALBaseDataAccessService
    {
        public enum AddressType
        {
            Shipping,
            Billing,
        }

        public long ID { get; set; }
        public string accountID { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string CountryISOCode { get; set; }
        public string Phone { get; set; }
        public bool Billing { get; set; }
        public bool Shipping { get; set; }
        public bool IsDefaultShipping { get; set; }
        public bool IsDefaultBilling { get; set; }
        public bool IsPOBox { get; private set; }

        private void Load(DataRow row)
        {
            ID = (long)row["id"];
            accountID = (string)row["accountID"];
            Title = row["title"] as string;
            FirstName = row["firstName"] as string;
            LastName = row["lastName"] as string;
            Address = row["address"] as string;
            Address2 = row["address2"] as string;
            City = row["city"] as string;
            State = row["state"] as string;
            ZipCode = row["zipCode"] as string;
            CountryISOCode = row["countryISOCode"] as string;
            Phone = row["phone"] as string;
            Billing = Convert.ToBoolean(row["billing"]);
            Shipping = Convert.ToBoolean(row["shipping"]);
            IsDefaultShipping = Convert.ToBoolean(row["isDefaultShipping"]);
            IsDefaultBilling = Convert.ToBoolean(row["isDefaultBilling"]);
            IsPOBox = Convert.ToBoolean(row["isPOBox"]);
        }

        /// <summary>
        /// Saves the address for its account, a new one with create (its id set then); editingMode 0 edits a shipping
        /// address, 1 a billing one, which nothing here tells apart. Marks a post-office box. False for an unknown address.
        /// </summary>
        public bool SaveAccountAddress(bool create, int editingMode)
        {
            IsPOBox = Regex.IsMatch((Address ?? "") + " " + (Address2 ?? ""), @"\bP\.?\s*O\.?\s*Box\b", RegexOptions.IgnoreCase);
            DataTable rows = Execute("SaveAccountAddress", new SqlParameter("@id", create ? (object)DBNull.Value : ID), new SqlParameter("@accountID", accountID),
                DBHelper.NewParameter("@title", Title, true), DBHelper.NewParameter("@firstName", FirstName, true),
                DBHelper.NewParameter("@lastName", LastName, true), DBHelper.NewParameter("@address", Address, true),
                DBHelper.NewParameter("@address2", Address2, true), DBHelper.NewParameter("@city", City, true),
                DBHelper.NewParameter("@state", State, true), DBHelper.NewParameter("@zipCode", ZipCode, true),
                DBHelper.NewParameter("@countryISOCode", CountryISOCode, true), DBHelper.NewParameter("@phone", Phone, true),
                new SqlParameter("@billing", Billing), new SqlParameter("@shipping", Shipping), new SqlParameter("@isDefaultShipping", IsDefaultShipping),
                new SqlParameter("@isDefaultBilling", IsDefaultBilling), new SqlParameter("@isPOBox", IsPOBox));
            if (rows.Rows.Count == 0)
            {
                return false;
            }
            ID = Convert.ToInt64(rows.Rows[0]["id"]);
            return true;
        }

        /// <summary>
        /// Loads the account's address of the id that is of the type; false when there is none.
        /// </summary>
        public bool GetAddressByID(string accountID, long id, AddressType type)
        {
            DataRow row = Execute("GetAccountAddresses", new SqlParameter("@accountID", accountID)).Rows.Cast<DataRow>()
                .FirstOrDefault(r => (long)r["id"] == id && Convert.ToBoolean(r[type == AddressType.Billing ? "billing" : "shipping"]));
            if (row == null)
            {
                return false;
            }
            Load(row);
            return true;
        }

        /// <summary>
        /// The reply listing the account's shipping addresses:
        /// &lt;Addresses&gt;&lt;Address labelID="" title="" firstName="" ... isDefault="" isPOBox=""/&gt;...
        /// </summary>
        public string GetAllShippingAddressesXML(string accountID)
        {
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, new XElement("Addresses", Execute("GetAccountAddresses", new SqlParameter("@accountID", accountID))
                .Rows.Cast<DataRow>().Where(r => Convert.ToBoolean(r["shipping"])).Select(r => new XElement("Address", new XAttribute("labelID", r["id"]),
                    new[] { "title", "firstName", "lastName", "address", "address2", "city", "state", "zipCode", "countryISOCode", "phone" }
                        .Select(name => new XAttribute(name, r[name] as string ?? "")),
                    new XAttribute("isDefault", Convert.ToBoolean(r["isDefaultShipping"]) ? 1 : 0), new XAttribute("isPOBox", Convert.ToBoolean(r["isPOBox"]) ? 1 : 0))))
                .ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Takes the shipping (mode 0) or billing (1) role off the account's address, which goes when it has neither;
        /// false when the account has no such address.
        /// </summary>
        public bool RemoveAccountAddressByID(string accountID, long id, int mode)
        {
            return Convert.ToInt32(Execute("RemoveAccountAddress", new SqlParameter("@accountID", accountID), new SqlParameter("@id", id),
                new SqlParameter("@mode", mode)).Rows[0]["found"]) > 0;
        }
    }

    /// <summary>
    /// A card an account has stored: its number encrypted (the LandaLin.Payment_CreditCard key), its label masked.
    /// </summary>
    public class AccountPayment : DALBaseDataAccessService
    {
        public int ID { get; set; }
        public Guid AccountID { get; set; }
        public string CreditCardNumber { get; set; }
        public string CreditCardLabel { get; set; }
        public short ExpiresMonth { get; set; }
        public short ExpiresYear { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// Saves the card, a new one with create (its id set then); an update with no number keeps the number. False for
        /// an unknown card, or a new one with no number.
        /// </summary>
        public bool SavePaymentMethod(bool create)
        {
            if (create && CreditCardNumber == null)
            {
                return false;
            }
            DataTable rows = Execute("SaveAccountPayment", new SqlParameter("@id", create ? (object)DBNull.Value : ID), new SqlParameter("@accountID", AccountID.ToString("N")),
                DBHelper.NewParameter("@creditCardNumber", CreditCardNumber, true), DBHelper.NewParameter("@creditCardLabel", CreditCardLabel, true),
                new SqlParameter("@expiresMonth", ExpiresMonth), new SqlParameter("@expiresYear", ExpiresYear), new SqlParameter("@isDefault", IsDefault));
            if (rows.Rows.Count == 0)
            {
                return false;
            }
            ID = Convert.ToInt32(rows.Rows[0]["id"]);
            return true;
        }

        /// <summary>
        /// Loads the account's card of the id; false when there is none.
        /// </summary>
        public bool GetAccountPayment(string accountID, int id)
        {
            DataRow row = Execute("GetAccountPayments", new SqlParameter("@accountID", accountID)).Rows.Cast<DataRow>().FirstOrDefault(r => (int)r["id"] == id);
            if (row == null)
            {
                return false;
            }
            ID = id;
            AccountID = new Guid(accountID);
            CreditCardNumber = (string)row["creditCardNumber"];
            CreditCardLabel = (string)row["creditCardLabel"];
            ExpiresMonth = (short)row["expiresMonth"];
            ExpiresYear = (short)row["expiresYear"];
            IsDefault = Convert.ToBoolean(row["isDefault"]);
            return true;
        }

        public bool RemoveAccountPayment(string accountID, int id)
        {
            return Convert.ToInt32(Execute("RemoveAccountPayment", new SqlParameter("@accountID", accountID), new SqlParameter("@id", id)).Rows[0]["removed"]) > 0;
        }

        /// <summary>
        /// The account's cards, masked: &lt;PaymentOptions&gt;&lt;PaymentOption id="" label="" expiresMonth="" expiresYear="" isDefault=""/&gt;...
        /// </summary>
        internal string GetPaymentOptionsXML(string accountID)
        {
            return new XElement("PaymentOptions", Execute("GetAccountPayments", new SqlParameter("@accountID", accountID)).Rows.Cast<DataRow>()
                .Select(r => new XElement("PaymentOption", new XAttribute("id", r["id"]), new XAttribute("label", r["creditCardLabel"]),
                    new XAttribute("expiresMonth", r["expiresMonth"]), new XAttribute("expiresYear", r["expiresYear"]),
                    new XAttribute("isDefault", Convert.ToBoolean(r["isDefault"]) ? 1 : 0)))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
