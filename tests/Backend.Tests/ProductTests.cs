/*
 * Exercises the store endpoints over HTTP through the Site helper and checks them against rows the
 * tests put straight into the database: the product and shipping catalogues, an account's shopping
 * cart, and store pricing for an uploaded project. Tests that need accounts register fresh ones,
 * so one test's rows do not get in another's way. Endpoints that need a signed-in caller get
 * installationID and token through Call.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The product and shipping catalogues (db/data.sql), the shopping cart that the store site fills, and store pricing.
    /// </summary>
    public class ProductTests
    {
        /// <summary>
        /// Path prefix shared by the web product catalogue and shipping pages.
        /// </summary>
        private const string Web = "Vellevan.com/Vellevan_Server/Vellevan.Web/WWW/";

        /// <summary>
        /// Puts the account's installationID and token ahead of any extra fields, so every cart
        /// call is authenticated the same way.
        /// </summary>
        private static XElement Call(string page, TestAccount account, params (string name, string value)[] fields)
        {
            return Site.GetXml(page, new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields).ToArray());
        }

        [Fact]
        public void Catalogues_GiveProductsPricesAndShippingByDestination()
        {
            XElement book = Site.GetXml("Server/Product.aspx?lang=fr").Element("Product");
            // The price checked is the one on the last Style element of the first product in the
            // French catalogue.
            Assert.Equal(("Livre photo", "39.99"), ((string)book.Attribute("name"), (string)book.Elements("Style").Last().Attribute("price")));
            Assert.Equal(3, Site.GetXml(Web + "WWWProduct.aspx?lang=de").Elements("Item").Count());

            // With p=10, country US and state CA, three shipping options are expected with prices
            // in exactly this order, while GB with no state gives a single option.
            XElement california = Site.GetXml(Web + "WWWShipping.aspx?p=10&c=US&s=CA");
            Assert.Equal(new[] { "5.49", "13.99", "19.99" }, california.Elements().Select(o => (string)o.Attribute("price")));
            Assert.Single(Site.GetXml(Web + "WWWShipping.aspx?p=10&c=GB").Elements());
        }

        [Fact]
        public void ShoppingCart_LosesOneItemOrAProjectsItemsButNotAnotherAccounts()
        {
            var account = TestAccount.Register();
            var other = TestAccount.Register();
            string project = Guid.NewGuid().ToString("N");
            // Three rows for the account and one for the other account, all with the same project
            // client ID and quantity 2. This shows that a project-wide removal stops at the
            // account boundary.
            foreach (string owner in new[] { account.AccountID, account.AccountID, account.AccountID, other.AccountID })
            {
                Site.Scalar("INSERT INTO ShoppingCartItems (accountID, userProjectClientID, quantity) VALUES (@a, @p, 2)", ("@a", owner), ("@p", project));
            }
            string[] Cart(TestAccount a) => Call("Prod/WebService.XCess2/GetAccountShoppingCart.aspx", a).Descendants("Item").Select(i => (string)i.Attribute("cartID")).ToArray();
            string[] items = Cart(account);
            const string Remove = "LandaLin/LandaLin/RemoveAccountShoppingCartItem.aspx";

            // Removing the other account's cart ID with this account's token returns -1. Removing
            // items[0] then takes that item alone, leaving items[1] and items[2].
            Assert.Equal(-1, Site.Result(Call(Remove, account, ("id", Cart(other).Single()))));
            Assert.Equal(0, Site.Result(Call(Remove, account, ("id", items[0]))));
            Assert.Equal(items.Skip(1), Cart(account));
            // With project=1, removing items[1] also takes items[2], which shares its project. The
            // account's cart ends empty while the other account keeps its item.
            Assert.Equal(0, Site.Result(Call(Remove, account, ("id", items[1]), ("project", "1"))));
            Assert.Empty(Cart(account));
            Assert.Single(Cart(other));
            // A wrong token for a real installation gives -1.
            Assert.Equal(-1, Site.Result(Call("Prod/WebService.XCess2/GetAccountShoppingCart.aspx", new TestAccount { InstallationID = account.InstallationID, Token = "bad" })));
        }

        [Fact]
        public void StorePricing_AddsThePagesBeyondThoseTheBasePriceCovers()
        {
            var account = TestAccount.Register();
            long projectID = TestProject.Upload(account, Guid.NewGuid());
            // Sets product type 101, subtype 2 and 25 pages directly. The expected extraPages of 5
            // means 20 pages are taken to be covered by the base price.
            Site.Scalar("UPDATE UserProjects SET productTypeID = 101, productSubTypeID = 2, pageCount = 25 WHERE id = @id", ("@id", projectID));
            const string Pricing = "Prod/WebService.XCess2/GetUserProjectStorePricing.aspx";

            XElement pricing = Site.GetXml(Pricing, ("token", account.Token), ("projectID", projectID.ToString())).Element("StorePricing");
            Assert.Equal(("BK118", "5", "47.44"), ((string)pricing.Attribute("sku"), (string)pricing.Attribute("extraPages"), (string)pricing.Attribute("price")));
            // A valid token from an unrelated account gives -2026; a bad token gives -1.
            Assert.Equal(-2026, Site.Result(Site.GetXml(Pricing, ("token", TestAccount.Register().Token), ("projectID", projectID.ToString()))));
            Assert.Equal(-1, Site.Result(Site.GetXml(Pricing, ("token", "bad"), ("projectID", projectID.ToString()))));
        }
    }
}
