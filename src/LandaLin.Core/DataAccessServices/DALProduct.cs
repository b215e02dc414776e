using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The product catalogue: products (client types) and their styles with their prices.
    /// </summary>
    public class DALProduct : DALBaseDataAccessService
    {
        /// <summary>
        /// Prices get two decimals and a point whatever the server's culture: 12.5 gives "12.50"
        /// and 3 gives "3.00". A null column (DBNull) throws, so only non-null price columns may be
        /// passed.
        /// </summary>
        private static string Money(object amount)
        {
            return Convert.ToDecimal(amount).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The products for the clients, named in the language:
        /// &lt;Products&gt;&lt;Product id="" name=""&gt;&lt;Style id="" name="" ratio="" sku="" price="" includedPages=""
        /// maxPages="" pricePerExtraPage=""/&gt;...
        /// </summary>
        public string GetAvailableProductsXML(string language)
        {
            // Rows are grouped by product id and name together, so a product appears once only
            // when all its rows carry the same name. Products keep the order of their first row,
            // and styles the order of the rows. A null sku is not a string and becomes an empty
            // attribute.
            return new XElement("Products", Execute("GetProducts", new SqlParameter("@language", language)).Rows.Cast<DataRow>()
                .GroupBy(row => new { id = row["productTypePK"], name = row["productName"] })
                .Select(product => new XElement("Product", new XAttribute("id", product.Key.id), new XAttribute("name", product.Key.name),
                    product.Select(row => new XElement("Style", new XAttribute("id", row["style"]), new XAttribute("name", row["name"]),
                        new XAttribute("ratio", row["ratio"]), new XAttribute("sku", row["sku"] as string ?? ""), new XAttribute("price", Money(row["basePrice"])),
                        new XAttribute("includedPages", row["includedPages"]), new XAttribute("maxPages", row["maxPages"]),
                        new XAttribute("pricePerExtraPage", Money(row["pricePerExtraPage"]))))))).ToString();
        }

        /// <summary>
        /// The products for the web site, one item a style, named in the language:
        /// &lt;WWWProducts&gt;&lt;Item sku="" product="" style="" description="" price=""/&gt;...
        /// </summary>
        public string GetAvailableWWWProductsXML(string language)
        {
            // There is one item for each row, with no grouping. A product with three styles gives
            // three items, each described as "{productName}, {style name}".
            return new XElement("WWWProducts", Execute("GetProducts", new SqlParameter("@language", language)).Rows.Cast<DataRow>()
                .Select(row => new XElement("Item", new XAttribute("sku", row["sku"] as string ?? ""), new XAttribute("product", row["productTypePK"]),
                    new XAttribute("style", row["style"]), new XAttribute("description", row["productName"] + ", " + row["name"]),
                    new XAttribute("price", Money(row["basePrice"]))))).ToString();
        }
    }

    /// <summary>
    /// The options of an order form.
    /// </summary>
    public class DALOrder : DALBaseDataAccessService
    {
        /// <summary>
        /// The styles a project of the product can be ordered in, with their prices, the project's style and spine text
        /// flag, and where the design system's images are: &lt;OrderOptions productType="" style="" spineText="" mdsURL=""&gt;
        /// &lt;Style id="" name="" sku="" price="" includedPages="" maxPages="" pricePerExtraPage="" layflatPrice=""/&gt;...;
        /// empty when the product is not sold.
        /// </summary>
        public void GetOrderOptions(int projectType, int projectStyle, string s3MdsUrl, ref string optionsXml, int spineTextFlag)
        {
            // Styles are always read in English and filtered here. The cast needs productTypePK to
            // come back as an int.
            DataRow[] styles = Execute("GetProducts", new SqlParameter("@language", "en")).Rows.Cast<DataRow>()
                .Where(row => (int)row["productTypePK"] == projectType).ToArray();
            // A product that is not sold gives an empty string, not an empty element. A null
            // layflatPrice becomes an empty attribute instead of going through Money, which would
            // throw on it. DisableFormatting keeps the reply on one line.
            optionsXml = styles.Length == 0 ? string.Empty : new XElement("OrderOptions", new XAttribute("productType", projectType), new XAttribute("style", projectStyle),
                new XAttribute("spineText", spineTextFlag), new XAttribute("mdsURL", s3MdsUrl ?? ""),
                styles.Select(row => new XElement("Style", new XAttribute("id", row["style"]), new XAttribute("name", row["name"]), new XAttribute("sku", row["sku"] as string ?? ""),
                    new XAttribute("price", Money(row["basePrice"])), new XAttribute("includedPages", row["includedPages"]), new XAttribute("maxPages", row["maxPages"]),
                    new XAttribute("pricePerExtraPage", Money(row["pricePerExtraPage"])), new XAttribute("layflatPrice", row["layflatPrice"] == DBNull.Value ? "" : Money(row["layflatPrice"])))))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// This uses the same format as DALProduct's Money: two decimals and an invariant point.
        /// </summary>
        private static string Money(object amount)
        {
            return Convert.ToDecimal(amount).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Shipping methods and their prices.
    /// </summary>
    public class DALShipping : DALBaseDataAccessService
    {
        /// <summary>
        /// The ways to ship the number of prints to the country and state ("*" for none), cheapest first, named in the
        /// language: &lt;ShippingOptions&gt;&lt;Option id="" name="" price="" minDays="" maxDays=""/&gt;...
        /// </summary>
        public string GetAvailableWWWShippingXML(string language, string photoCount, string countryId, string stateId)
        {
            // photoCount arrives as a string, and int.Parse throws FormatException when it is not
            // a whole number. No product type is passed.
            return OptionsXML(null, int.Parse(photoCount), countryId, stateId, language);
        }

        /// <summary>
        /// The reply with the ways to ship one item of the product to the country and state, cheapest first (the style
        /// makes no difference): &lt;ShippingOptions&gt;&lt;Option id="" name="" price="" minDays="" maxDays=""/&gt;...
        /// </summary>
        public string GetAvailableShippingOptionsXML(int productType, int productSubType, string country, string state)
        {
            // Options are priced for one item, always in English, and wrapped in a Success reply.
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, OptionsXML(productType, 1, country, state, "en"));
        }

        private string OptionsXML(int? productType, int items, string country, string state, string language)
        {
            // The price is basePrice plus pricePerItem for each item: 20 prints at 4.00 + 20 ×
            // 0.25 give 9.00. The same sum orders the options and is printed. OrderBy is stable,
            // so equal prices keep the database's order.
            return new XElement("ShippingOptions", GetShippingMethods(productType, country, state, language)
                .OrderBy(row => Convert.ToDecimal(row["basePrice"]) + items * Convert.ToDecimal(row["pricePerItem"])).Select(row => new XElement("Option",
                new XAttribute("id", row["id"]), new XAttribute("name", row["name"]),
                new XAttribute("price", (Convert.ToDecimal(row["basePrice"]) + items * Convert.ToDecimal(row["pricePerItem"])).ToString("0.00", CultureInfo.InvariantCulture)),
                new XAttribute("minDays", row["minDays"]), new XAttribute("maxDays", row["maxDays"])))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Every row of the procedure is returned in its order; OptionsXML does the sorting.
        /// </summary>
        internal DataRow[] GetShippingMethods(int? productType, string country, string state, string language)
        {
            return Execute("GetShippingMethods", DBHelper.NewParameter("@productType", productType, true), new SqlParameter("@country", country),
                new SqlParameter("@state", state), new SqlParameter("@language", language)).Rows.Cast<DataRow>().ToArray();
        }
    }
}
