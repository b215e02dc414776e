/*
 * Drives the order helper, the order, address and payment forms, the gateway's approve endpoint
 * and the render-job pages over HTTP, then checks replies, rendered HTML and database rows. Call
 * sends an operation number as ID together with the account's token and installation ID. Customer
 * builds a buyer with a saved address and card and a project retyped to book 101 style 1, and
 * Order reads back the first address and payment option to order two copies. Orders are declined
 * until Approve has told the gateway to accept the card or token, so tests approve before an order
 * that should succeed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// OrderHelper's addresses, cards, gift cards and coupons, the order forms, orders through the payment gateway
    /// stand-in (which declines what a test has not approved), the receipt and the render jobs. db/data.sql sells book 101
    /// style 1 (BK88: 29.99 for 20 pages, 0.99 a further page) and ships it by method 4 (8.99 and 1.00 an item).
    /// </summary>
    public class OrderTests
    {
        /// <summary>
        /// The helper page; the ID parameter selects the operation.
        /// </summary>
        private const string Helper = "Web/OrderHelper.aspx";
        private const string Web = "Vellevan/Vellevan/Server/Server.Web/";
        /// <summary>
        /// Base URL of the local payment gateway; Approve posts to its approve endpoint.
        /// </summary>
        private const string Gateway = "http://127.0.0.1:8090/payment/";

        private static XElement Call(string id, TestAccount account, params (string name, string value)[] fields)
        {
            // The operation ID, token and installation ID go first, followed by the caller's
            // fields.
            return Site.GetXml(Helper, new[] { ("ID", id), ("token", account.Token), ("installationID", account.InstallationID.ToString()) }.Concat(fields).ToArray());
        }

        private static string Html(string page, TestAccount account, params (string name, string value)[] fields)
        {
            // Builds the query string from the account's credentials plus any fields and returns
            // the rendered page.
            return Site.Get(page + "?" + Site.Query(new[] { ("token", account.Token), ("installationID", account.InstallationID.ToString()) }.Concat(fields).ToArray()));
        }

        private static XElement SaveAddress(TestAccount account, string labelID, string city, params (string name, string value)[] card)
        {
            // labelID 0 sets newAddress to true and saves a new address, while any other labelID
            // edits that address; card fields, when given, are appended after the address fields.
            return Call("4", account, new[] { ("labelID", labelID), ("title", "Ms."), ("firstname", "Ann"), ("lastname", "Lee"), ("address", "1 Main St"),
                ("city", city), ("state", "CA"), ("zipcode", "93650"), ("countryisocode", "US"), ("phone", "5595551234"), ("billing", "true"),
                ("shipping", "true"), ("defaultAddress", "true"), ("newAddress", labelID == "0" ? "true" : "false"), ("editingMode", "0") }.Concat(card).ToArray());
        }

        private static void Approve(string field, string value)
        {
            // Posts a single field to the gateway; EnsureSuccessStatusCode throws on a non-success
            // answer, so the test fails at this point.
            Site.Http.PostAsync(Gateway + "approve", new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>(field, value) })).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// An account with an address (with the further fields) and a card, and a 25-page book whose first page has its image
        /// unless told otherwise.
        /// </summary>
        private static (TestAccount account, Guid project, string card) Customer(bool image = true, params (string name, string value)[] address)
        {
            var account = TestAccount.Register();
            // 4, a nine-digit random number and 012345 make a 16-digit number that starts with 4
            // and always ends in 2345.
            string card = "4" + new Random().Next(100000000, 999999999) + "012345";
            // Saves the address and the card in a single call, with the card set as the default
            // payment.
            SaveAddress(account, "0", "Fresno", new[] { ("card", card), ("expiresMonth", "12"), ("expiresYear", "2030"), ("defaultPayment", "true"), ("newPaymentOption", "true") }.Concat(address).ToArray());
            var project = Guid.NewGuid();
            long projectID = TestProject.Upload(account, project);
            // The project is retyped in both columns and inside its XML; REPLACE only matches the
            // literal type 0 style 0 text.
            Site.Scalar("UPDATE UserProjects SET productTypeID = 101, productSubTypeID = 1, xml = REPLACE(xml, '<type>0</type><style>0</style>', '<type>101</type><style>1</style>') WHERE id = @id",
                ("@id", projectID));
            string xml = (string)Site.Scalar("SELECT xml FROM UserProjects WHERE id = @id", ("@id", projectID));
            // The first page's id in the project XML is the client ID its image must be uploaded
            // under.
            Guid firstPage = Guid.Parse(System.Text.RegularExpressions.Regex.Match(xml, "<page><id>([^<]+)</id>").Groups[1].Value);
            if (image)
            {
                ImageTests.UploadImage(account, ImageTests.Data("image.png"), firstPage);
            }
            return (account, project, card);
        }

        private static XElement Order(TestAccount account, Guid project, params (string name, string value)[] fields)
        {
            // Operation 9 lists addresses and 7 lists payment options; the first of each is used
            // for billing and payment.
            string address = (string)Call("9", account).Descendants("Address").First().Attribute("labelID");
            string payment = (string)Call("7", account).Descendants("PaymentOption").First().Attribute("id");
            // Ships two copies of product 101 style 1 to the billing address by method 4; extra
            // fields such as couponCode or paypal are appended after these.
            return Call("11", account, new[] { ("billingID", address), ("paymentID", payment), ("confirmationEmail", account.Email), ("projectID", project.ToString()),
                ("recipient0", address), ("productID0_0", "101"), ("style0_0", "1"), ("quantity0_0", "2"), ("shippingMethod0", "4") }.Concat(fields).ToArray());
        }

        [Fact]
        public void Addresses_AreAddedListedChangedAndRemoved()
        {
            var account = TestAccount.Register();
            // Saving a new address returns its labelID.
            string label = (string)SaveAddress(account, "0", "Fresno").Element("labelID");
            Assert.Equal("Fresno", (string)Call("9", account).Descendants("Address").Single().Attribute("city"));

            Assert.Equal(0, Site.Result(SaveAddress(account, label, "Modesto")));
            Assert.Contains("value=\"Modesto\"", Html(Web + "Address.aspx", account, ("id", label), ("mode", "0")));
            // Submits the rendered form again with only the city field changed.
            string posted = Site.SubmitForm(Web + "Address.aspx?" + Site.Query(("token", account.Token), ("installationID", account.InstallationID.ToString()),
                ("id", label), ("mode", "0")), ("Ecom_ShipTo_Postal_City", "Visalia"));
            Assert.Contains("value=\"Visalia\"", posted);
            // The posted page contains value="US" exactly once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(posted, "value=\"US\""));
            // Another account that uses this labelID is refused with -1.
            Assert.Equal(-1, Site.Result(SaveAddress(TestAccount.Register(), label, "Stolen")));

            // Mode 0 and then mode 1 both succeed; afterwards no address is listed, mode 0 again
            // fails with -1, and no rows are left.
            Assert.Equal(0, Site.Result(Call("14", account, ("labelID", label), ("mode", "0"))));
            Assert.Equal(0, Site.Result(Call("14", account, ("labelID", label), ("mode", "1"))));
            Assert.Empty(Call("9", account).Descendants("Address"));
            Assert.Equal(-1, Site.Result(Call("14", account, ("labelID", label), ("mode", "0"))));
            Assert.Equal(0L, Site.Scalar("SELECT COUNT(*) FROM AccountAddresses WHERE accountID = @a", ("@a", account.AccountID)));
        }

        [Fact]
        public void Cards_AreStoredEncryptedListedMaskedChangedAndRemoved()
        {
            var (account, _, card) = Customer();
            XElement option = Call("7", account).Descendants("PaymentOption").Single();
            // For a number ending in 2345 the label is xxxx-xxxx-xxxx-2345.
            Assert.Equal("xxxx-xxxx-xxxx-" + card.Substring(card.Length - 4), (string)option.Attribute("label"));
            string stored = (string)Site.Scalar("SELECT creditCardNumber FROM AccountPayments WHERE accountID = @a", ("@a", account.AccountID));
            // The stored column does not contain the plain number.
            Assert.DoesNotContain(card, stored);

            string id = (string)option.Attribute("id");
            // Operation 8 changes only the expiry of the existing option.
            Assert.Equal(0, Site.Result(Call("8", account, ("paymentID", id), ("expiresMonth", "3"), ("expiresYear", "2031"), ("defaultPayment", "true"), ("newPaymentOption", "false"))));
            Assert.Contains("<option selected=\"selected\" value=\"2031\">", Html("Server/PaymentOption.aspx", account, ("label", id)));
            // The stored number is unchanged by the expiry update.
            Assert.Equal(stored, Site.Scalar("SELECT creditCardNumber FROM AccountPayments WHERE id = @id", ("@id", id)));

            // Operation 10 removes the card, and removing it a second time gives -1.
            Assert.Equal(0, Site.Result(Call("10", account, ("paymentID", id))));
            Assert.Equal(-1, Site.Result(Call("10", account, ("paymentID", id))));
            // With a token that is not valid, the form renders an error text instead of the card.
            Assert.Contains("there was a problem with your request", Html("Server/PaymentOption.aspx", new TestAccount { InstallationID = account.InstallationID, Token = "bad" }));
        }

        [Fact]
        public void Catalogue_GivesStatesShippingGiftCardsAndCoupons()
        {
            var account = TestAccount.Register();
            // The US states come back in the order CA, NY, WA.
            Assert.Equal(new[] { "CA", "NY", "WA" }, Site.GetXml(Helper + "?ID=3&country=US").Elements().Select(s => (string)s.Attribute("code")));
            Assert.Contains(Site.GetXml(Helper + "?ID=6&country=US&state=CA&productType=101").Descendants("Option"), o => (string)o.Attribute("price") == "9.99");
            // Operation 12 looks up a gift card; an unknown code gives -2027.
            Assert.Equal("100.00", (string)Call("12", account, ("code", "GIFT-0002")).Element("GiftCard").Attribute("balance"));
            Assert.Equal(-2027, Site.Result(Call("12", account, ("code", "NO-SUCH-CARD"))));
            // Operation 13 accepts the lowercase code book20 for product 101 style 1, and refuses
            // BOOK20 for product 102 with -2027.
            Assert.Equal("20", (string)Call("13", account, ("couponCode", "book20"), ("productType", "101"), ("productSubType", "1")).Element("Coupon").Attribute("discountPercent"));
            Assert.Equal(-2027, Site.Result(Call("13", account, ("couponCode", "BOOK20"), ("productType", "102"), ("productSubType", "1"))));
            Assert.Contains("Redeem a gift card", Html("VellevanServer/Server.Web/Giftcard.aspx", account));
        }

        [Fact]
        public void Order_IsDeclinedUntilApprovedThenReceiptedQueuedAndRendered()
        {
            var (account, project, card) = Customer();
            // The name is stored as &amp; inside the project XML, so the order reply and the
            // receipt show how the ampersand is decoded and escaped again.
            Site.Scalar("UPDATE UserProjects SET xml = REPLACE(xml, '<name>Pictures</name>', '<name>Tom &amp; Jerry</name>') WHERE accountID = @a", ("@a", account.AccountID));
            // The order form reports two pages for the project.
            Assert.Contains("var projectPages = 2;", Html(Web + "Order.aspx", account, ("projectID", project.ToString())));
            Assert.Contains("BK88", Html("Server/OrderPrintsV3.aspx", account, ("projectID", project.ToString())));

            // Before the card is approved, the gateway declines and the order gets -2031.
            Assert.Equal(-2031, Site.Result(Order(account, project)));
            Approve("card", card);
            XElement order = Order(account, project, ("couponCode", "FIVEOFF")).Element("Order");
            string number = (string)order.Element("orderNumber");
            // Subtotal 2 x 29.99 = 59.98; shipping 8.99 + 2 x 1.00 = 10.99; 59.98 + 10.99 + 4.35 =
            // 75.32, and the total of 70.32 is 5.00 less, the reduction from the coupon.
            Assert.Equal(("59.98", "10.99", "4.35", "70.32"), ((string)order.Element("orderSubTotal"), (string)order.Element("orderShipping"),
                (string)order.Element("orderTax"), (string)order.Element("orderTotal")));
            // Reading the element's value decodes the entity, giving a plain ampersand.
            Assert.Equal("Tom & Jerry", (string)order.Descendants("itemTitle").Single());
            string receipt = Site.Get("repo/Server.Web/OrderConfirmation.aspx?orderNumber=" + number);
            Assert.Contains(number, receipt);
            // The HTML receipt escapes the ampersand again.
            Assert.Contains("Tom &amp; Jerry (", receipt);
            // Exactly one email to the buyer mentions the order number.
            Assert.Equal(1L, Site.Scalar("SELECT COUNT(*) FROM UserEmails WHERE toAddresses = @e AND bodyText LIKE CONCAT('%', @n, '%')", ("@e", account.Email), ("@n", number)));

            const string Callefen = "Vellevan_Server_CALLEFEN/Vellevan_Server/";
            // The order queues a render job with status Q.
            XElement job = Site.GetXml(Callefen + "GetProjectByOrderNumber.aspx", ("orderNumber", number));
            Assert.Equal("Q", (string)job.Element("status"));
            // Looking the job up by project client ID and user finds the same job.
            Assert.Equal((string)job.Element("jobID"), (string)Site.GetXml(Callefen + "GetProjectByClientID.aspx", ("clientID", project.ToString()), ("userID", account.AccountID)).Element("jobID"));
            // Claiming the job for render1 moves it to R, records the server, and exposes the
            // order's sku.
            XElement claimed = Site.GetXml(Callefen + "GetNextProjectForRender.aspx", ("server", "render1"), ("pk", (string)job.Element("jobID")));
            Assert.Equal(("R", "render1", "BK88-2"), ((string)claimed.Element("status"), (string)claimed.Element("server"), (string)claimed.Element("order").Element("sku")));
            const string Lab = "Vellevan.com/Vellevan_Server/Vellevan.Web/LabUpdateHooks/UpdateRendererJobStatus.aspx";
            // The lab hook sets status S, which is then stored on the job row.
            Assert.Equal(0, Site.Result(Site.GetXml(Lab, ("jobID", (string)job.Element("jobID")), ("status", "S"), ("message", "shipped"))));
            Assert.Equal("S", Site.Scalar("SELECT status FROM RendererJobs WHERE orderNumber = @n", ("@n", number)));
        }

        [Fact]
        public void OrderForms_KeepAddressesAndPagesWholeInTheirScriptAndShowABookWithoutImages()
        {
            // The buyer has no page image, and address2 ends in a backslash.
            var (account, project, _) = Customer(false, ("address2", @"Unit 5\"));
            // Inside the SQL literal, '' is one apostrophe, so the last page id gains the suffix "
            // of Ann's".
            Site.Scalar("UPDATE UserProjects SET xml = REPLACE(xml, '</id></page></pages>', ' of Ann''s</id></page></pages>') WHERE accountID = @a", ("@a", account.AccountID));
            // Without an image, the order form's thumbnail URL is an empty string.
            Assert.Contains("var thumbnailURL = \"\";", Html(Web + "Order.aspx", account, ("projectID", project.ToString())));

            string page = Html("Server/OrderPrintsV3.aspx", account, ("projectID", project.ToString()));
            // Captures the body of a script string literal between the given quote characters,
            // allowing backslash escapes, turns the escapes back with Regex.Unescape, and parses
            // the result as XML; if the literal's escaping were broken, the match or the parse
            // would fail.
            XElement Script(string name, string quote) => XElement.Parse(System.Text.RegularExpressions.Regex.Unescape(System.Text.RegularExpressions.Regex.Match(page,
                "var " + name + " = " + quote + @"((?:[^" + quote + @"\\]|\\.)*)" + quote + ";").Groups[1].Value));
            // The backslash comes back intact from the double-quoted recipients script.
            Assert.Equal(@"Unit 5\", (string)Script("recipientsXML", "\"").Descendants("Address").Single().Attribute("address2"));
            // The apostrophe comes back intact from the single-quoted pages script.
            Assert.EndsWith(" of Ann's", (string)Script("projectPagesXML", "'").Elements("page").Last().Attribute("id"));
        }

        [Fact]
        public void PayPalOrder_IsConfirmedOnceTheBuyerApprovesOrCancelled()
        {
            var (account, project, _) = Customer();
            // With the paypal field set, the order is left pending with -2022 and carries an order
            // number and a gateway URL.
            XElement pending = Order(account, project, ("paypal", "1"));
            Assert.Equal(-2022, Site.Result(pending));
            string number = (string)pending.Descendants("orderNumber").Single();
            string url = (string)pending.Descendants("paypalURL").Single();
            // The gateway page at that URL names the order.
            Assert.Contains("order " + number, Site.Http.GetStringAsync(url).Result);

            // Operation 15 refuses with -1 until the buyer has approved.
            Assert.Equal(-1, Site.Result(Site.GetXml(Helper, ("ID", "15"), ("orderNumber", number))));
            // The token is everything after token=, whose six characters the offset skips.
            Approve("token", url.Substring(url.IndexOf("token=") + 6));
            Assert.Equal(0, Site.Result(Site.GetXml(Helper, ("ID", "15"), ("orderNumber", number))));
            // Once confirmed, the order's result code is stored as 0.
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("SELECT verisignResultCode FROM Orders WHERE orderNumber = @n", ("@n", number))));
            // The test expects a further call with postprocess set to be declined with -2031.
            Assert.Equal(-2031, Site.Result(Site.GetXml(Helper, ("ID", "15"), ("orderNumber", number), ("postprocess", "1"))));
        }
    }
}
