using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Countries and their states.
    /// </summary>
    public class DALCountry : DALBaseDataAccessService
    {
        /// <summary>
        /// The countries, "ISO:Name", by name.
        /// </summary>
        public ArrayList GetAvailableCountries()
        {
            return new ArrayList(Execute("GetCountries").Rows.Cast<DataRow>().Select(row => row["iso"] + ":" + row["name"]).ToArray());
        }

        /// <summary>
        /// The codes of the country's states (their names with names); "*" alone for a country whose states are not
        /// validated, which takes any state text.
        /// </summary>
        public ArrayList GetAvailableStates(string countryISO, bool names)
        {
            var states = new ArrayList(Execute("GetStates", new SqlParameter("@country", countryISO)).Rows.Cast<DataRow>()
                .Select(row => row[names ? "name" : "code"]).ToArray());
            if (states.Count == 0)
            {
                states.Add("*");
            }
            return states;
        }

        /// <summary>
        /// The country's states: &lt;States country="" validated=""&gt;&lt;State code="" name=""/&gt;...; with names, the
        /// names stand in the codes' place.
        /// </summary>
        public string GetAvailableStatesXML(string country, bool names)
        {
            DataRow[] states = Execute("GetStates", new SqlParameter("@country", country)).Rows.Cast<DataRow>().ToArray();
            return new XElement("States", new XAttribute("country", country), new XAttribute("validated", states.Length > 0 ? 1 : 0),
                states.Select(row => new XElement("State", new XAttribute("code", row[names ? "name" : "code"]), new XAttribute("name", row["name"])))).ToString();
        }
    }

    /// <summary>
    /// Gift cards and their balances.
    /// </summary>
    public class DALGiftCard : DALBaseDataAccessService
    {
        /// <summary>
        /// The reply with the gift card's balance, &lt;GiftCard code="" balance=""/&gt;; ReturnErrorNoData for an unknown code.
        /// </summary>
        public void GetGiftCard(string code, ref string resultXML)
        {
            DataTable rows = Execute("GetGiftCard", DBHelper.NewParameter("@code", code, true));
            resultXML = rows.Rows.Count == 0 ? ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnErrorNoData)
                : ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, new XElement("GiftCard", new XAttribute("code", rows.Rows[0]["code"]),
                    new XAttribute("balance", ((decimal)rows.Rows[0]["balance"]).ToString("0.00", CultureInfo.InvariantCulture))).ToString());
        }
    }

    /// <summary>
    /// Coupons.
    /// </summary>
    public class DALCoupon : DALBaseDataAccessService
    {
        /// <summary>
        /// The reply with the coupon's discount for the product and style, &lt;Coupon code="" discountPercent=""
        /// discountAmount=""/&gt;; ReturnErrorNoData for an unknown or expired code, or one for other products.
        /// </summary>
        public void GetCouponXML(string couponCode, string accountID, int productType, int productSubType, ref string resultXML)
        {
            DataRow coupon = GetCoupon(couponCode, productType, productSubType);
            resultXML = coupon == null ? ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnErrorNoData)
                : ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, new XElement("Coupon", new XAttribute("code", coupon["code"]),
                    new XAttribute("discountPercent", ((decimal)coupon["discountPercent"]).ToString("0.##", CultureInfo.InvariantCulture)),
                    new XAttribute("discountAmount", ((decimal)coupon["discountAmount"]).ToString("0.00", CultureInfo.InvariantCulture))).ToString());
        }

        internal DataRow GetCoupon(string couponCode, int productType, int productSubType)
        {
            DataTable rows = Execute("GetCoupon", DBHelper.NewParameter("@code", couponCode?.ToUpperInvariant(), true),
                new SqlParameter("@productType", productType), new SqlParameter("@productSubType", productSubType));
            return rows.Rows.Count > 0 ? rows.Rows[0] : null;
        }
    }
}
