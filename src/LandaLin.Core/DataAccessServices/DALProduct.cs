using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The product catalogue: products (client types) and their styles with their prices.
    /// </summary>
    public class DALProduct : DALBaseDataAccessService
    {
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
            return new XElement("WWWProducts", Execute("GetProducts", new SqlParameter("@language", language)).Rows.Cast<DataRow>()
                .Select(row => new XElement("Item", new XAttribute("sku", row["sku"] as string ?? ""), new XAttribute("product", row["productTypePK"]),
                    new XAttribute("style", row["style"]), new XAttribute("description", row["productName"] + ", " + row["name"]),
                    new XAttribute("price", Money(row["basePrice"]))))).ToString();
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
            int prints = int.Parse(photoCount);
            return new XElement("ShippingOptions", Execute("GetShippingMethods", new SqlParameter("@country", countryId), new SqlParameter("@state", stateId),
                new SqlParameter("@language", language)).Rows.Cast<DataRow>()
                .Select(row => new XElement("Option", new XAttribute("id", row["id"]), new XAttribute("name", row["name"]),
                    new XAttribute("price", (Convert.ToDecimal(row["basePrice"]) + prints * Convert.ToDecimal(row["pricePerItem"])).ToString("0.00", CultureInfo.InvariantCulture)),
                    new XAttribute("minDays", row["minDays"]), new XAttribute("maxDays", row["maxDays"])))).ToString();
        }
    }
}
