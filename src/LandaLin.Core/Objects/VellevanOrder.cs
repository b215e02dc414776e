/*
 * Builds, prices, stores and charges orders. Callers add VellevanOrderItem objects, each priced
 * from its product style by SetProductSKUAndDescription. ValidateOrder then prices shipping, tax,
 * coupon and gift cards and collects any problems as text. SaveOrder writes the order through
 * CreateOrder, which yields the order number, and then each item and applied gift card under that
 * number; ProcessPayment and ConfirmPayPalPayment need that number and record the gateway's answer
 * through UpdateOrderPayment. Order totals are computed from the item list on each read, so they
 * change whenever an item is added or repriced; GetOrder reloads an order and its items, and
 * UserEmail queues a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;
using LandaLin.Core.Utility;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// An order of the items of a project for recipients, its prices, and its payment through the payment gateway
    /// (Pilot PaymentGatewayURL): VerisignResultCode 0 approved, 10 PayPal pending, -1 no answer, others refused.
    /// </summary>
    public class VellevanOrder : DALBaseDataAccessService
    {
        /// <summary>
        /// The single list behind OrderItemList, OrderItems and every total, so changing it through
        /// either property changes the totals at once.
        /// </summary>
        private readonly List<VellevanOrderItem> items = new List<VellevanOrderItem>();
        /// <summary>
        /// Gift card code to the amount (a double) ValidateOrder actually took from that card;
        /// SaveOrder writes these rows, so it is replaced on each validation.
        /// </summary>
        private Hashtable giftCardsApplied = new Hashtable();
        /// <summary>
        /// Set by ProcessPayment on a PayPal start or by GetOrder; ConfirmPayPalPayment sends it
        /// back to the gateway and RecordPayment stores it.
        /// </summary>
        private string payPalToken;

        public VellevanOrder() { }

        public VellevanOrder(object connection, object transaction) { }

        public string OrderNumber { get; private set; }
        public Guid AccountID { get; set; }
        public bool DoNotDeliver { get; set; }
        public bool DoNotDispatch { get; set; }
        public string EmailAddress { get; set; }
        public string PaymentResult { get; set; }
        public string CouponCode { get; set; }
        public string PaymentGateway { get; set; }
        public string CCNumber { get; set; }
        public string CCMaskedNumber { get; set; }
        public int CCExpMonth { get; set; }
        public int CCExpYear { get; set; }
        public int VerisignResultCode { get; set; }
        public string PayPalURL { get; private set; }
        public string BillToFirstName { get; set; }
        public string BillToLastName { get; set; }
        public string BillToAddress1 { get; set; }
        public string BillToAddress2 { get; set; }
        public string BillToCity { get; set; }
        public string BillToState { get; set; }
        public string BillToZip { get; set; }
        public string BillToCountry { get; set; }
        public string BillToPhone { get; set; }

        /// <summary>
        /// The gift cards to pay with: code, amount.
        /// </summary>
        public Hashtable GiftCardsUsed { get; set; } = new Hashtable();
        /// <summary>
        /// Recomputed by ValidateOrder from the accepted cards and subtracted in OrderTotal.
        /// </summary>
        public double GiftCardAmount { get; set; }
        public double CouponDiscount { get; private set; }
        public double PicabucksAmount { get; private set; }
        public int? BrandID { get; private set; }

        /// <summary>
        /// Whether the order uses international direct delivery (outside the United States) or expedited delivery
        /// (three days or fewer).
        /// </summary>
        public bool UsedIDD { get { return items.Any(i => i.ShipToCountry != "US"); } }
        /// <summary>
        /// MaxShippingDays stays int.MaxValue until PriceShipping succeeds, so unpriced items, and
        /// items loaded by GetOrder, never count as expedited.
        /// </summary>
        public bool UsedEDD { get { return items.Any(i => i.MaxShippingDays <= 3); } }

        public List<VellevanOrderItem> OrderItemList { get { return items; } }
        public ICollection<VellevanOrderItem> OrderItems { get { return items; } }

        public double ShippingTotal { get { return items.Sum(i => i.ItemShipping); } }
        public double TaxesTotal { get { return items.Sum(i => i.ItemTax); } }
        public double InternationalSurchargeTotal { get { return items.Sum(i => i.ItemInternationalSurcharge); } }

        public double OrderTotal
        {
            // Example: subtotal 56, shipping 8, tax 4.48, no surcharge, coupon 7 and gift cards 10
            // give 51.48. Because gift cards are subtracted here, the total shrinks as
            // ValidateOrder applies each card, and it can reach zero.
            get { return Math.Round(GetSubTotal() + ShippingTotal + TaxesTotal + InternationalSurchargeTotal - CouponDiscount - GiftCardAmount - PicabucksAmount, 2); }
        }

        public double GetSubTotal()
        {
            // Unit price times quantity over all items, unrounded; coupon discounts are capped at
            // this value.
            return items.Sum(i => i.BasePrice * i.OrderQuantity);
        }

        public void AddOrderItem(VellevanOrderItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// Checks the order and prices its shipping, taxes, coupon and gift cards: each item's product and style must be
        /// sold and take its pages, and its shipping method go to its recipient; the coupon must hold for the project's
        /// product and style; each gift card must exist, and pays at most its balance and what is left to pay.
        /// Describes what is wrong in errors.
        /// </summary>
        public void ValidateOrder(int productType, int productStyle, ref string errors)
        {
            var problems = new StringBuilder();
            foreach (VellevanOrderItem item in items)
            {
                // Needs SetProductSKUAndDescription to have run on the item first; otherwise its
                // SKU is null and it is reported as not sold. Problems are joined with a space.
                string problem = item.PriceShipping();
                if (problem != null)
                {
                    problems.Append(problem).Append(' ');
                }
            }
            // Discounts and gift cards are reset before being worked out again, so calling
            // ValidateOrder again does not add them twice.
            CouponDiscount = 0;
            if (!string.IsNullOrEmpty(CouponCode))
            {
                DataRow coupon = new DALCoupon().GetCoupon(CouponCode, productType, productStyle);
                if (coupon == null)
                {
                    problems.Append("Coupon ").Append(CouponCode).Append(" does not hold. ");
                }
                else
                {
                    // The percentage applies to the subtotal and the fixed amount is added, and
                    // the result never exceeds the subtotal. Example: subtotal 50, 10 percent and
                    // 2 off gives 7; subtotal 5, 0 percent and 10 off gives 5.
                    CouponDiscount = Math.Min(GetSubTotal(), Math.Round(GetSubTotal() * (double)(decimal)coupon["discountPercent"] / 100 + (double)(decimal)coupon["discountAmount"], 2));
                }
            }
            GiftCardAmount = 0;
            giftCardsApplied = new Hashtable();
            foreach (DictionaryEntry card in GiftCardsUsed)
            {
                DataTable rows = Execute("GetGiftCard", new SqlParameter("@code", card.Key));
                // Each value of GiftCardsUsed must be a string in invariant format, such as
                // "20.00"; any other type fails the cast, and text that is not a number fails the
                // parse.
                double wanted = double.Parse((string)card.Value, CultureInfo.InvariantCulture);
                // A card that is missing, or whose balance is below the wanted amount, is rejected
                // outright rather than partly used.
                if (rows.Rows.Count == 0 || (double)(decimal)rows.Rows[0]["balance"] < wanted)
                {
                    problems.Append("Gift card ").Append(card.Key).Append(" cannot pay ").Append(card.Value).Append(". ");
                    continue;
                }
                // Each card pays at most what is still owed. Example: total 30 and two cards
                // wanting 20 each give 20 and then 10. Hashtable order is not defined, so which
                // card is cut back is not fixed.
                double amount = Math.Min(wanted, OrderTotal);
                giftCardsApplied[card.Key] = amount;
                GiftCardAmount += amount;
            }
            // Trim drops the trailing space; an empty string means the order passed every check.
            errors = problems.ToString().Trim();
        }

        /// <summary>
        /// Stores the order, its items and its gift cards, and gives it its number.
        /// </summary>
        public void SaveOrder(object connection, bool b, bool isNew, object transaction)
        {
            // The account's brand is copied onto the order so that CreateOrder stores it with the
            // order.
            var account = new Account();
            account.GetAccountByID(AccountID.ToString("N"));
            BrandID = account.brandID;
            // All totals are read at this moment, so the order should already be validated and
            // priced. The account id is sent as 32 hex digits without hyphens.
            DataTable rows = Execute("CreateOrder", new SqlParameter("@accountID", AccountID.ToString("N")), DBHelper.NewParameter("@emailAddress", EmailAddress, true),
                DBHelper.NewParameter("@billToFirstName", BillToFirstName, true), DBHelper.NewParameter("@billToLastName", BillToLastName, true), DBHelper.NewParameter("@billToAddress1", BillToAddress1, true), DBHelper.NewParameter("@billToAddress2", BillToAddress2, true),
                DBHelper.NewParameter("@billToCity", BillToCity, true), DBHelper.NewParameter("@billToState", BillToState, true), DBHelper.NewParameter("@billToZip", BillToZip, true), DBHelper.NewParameter("@billToCountry", BillToCountry, true), DBHelper.NewParameter("@billToPhone", BillToPhone, true),
                DBHelper.NewParameter("@ccMaskedNumber", CCMaskedNumber, true), new SqlParameter("@ccExpMonth", CCExpMonth), new SqlParameter("@ccExpYear", CCExpYear),
                DBHelper.NewParameter("@paymentGateway", PaymentGateway, true), DBHelper.NewParameter("@couponCode", string.IsNullOrEmpty(CouponCode) ? null : CouponCode, true), MoneyParameter("@subTotal", GetSubTotal()),
                MoneyParameter("@shippingTotal", ShippingTotal), MoneyParameter("@taxesTotal", TaxesTotal), MoneyParameter("@internationalSurchargeTotal", InternationalSurchargeTotal),
                MoneyParameter("@couponDiscount", CouponDiscount), MoneyParameter("@giftCardAmount", GiftCardAmount), MoneyParameter("@picabucksAmount", PicabucksAmount), MoneyParameter("@orderTotal", OrderTotal),
                DBHelper.NewParameter("@brandID", BrandID, true), new SqlParameter("@doNotDeliver", DoNotDeliver), new SqlParameter("@doNotDispatch", DoNotDispatch));
            // The order number comes from the CreateOrder procedure and is needed before items and
            // gift cards can be saved.
            OrderNumber = (string)rows.Rows[0]["orderNumber"];
            // Items are stored with their position in the list, starting at 0, as the line number.
            for (int line = 0; line < items.Count; line++)
            {
                items[line].Save(OrderNumber, line);
            }
            // Only cards accepted by the last ValidateOrder are written; if validation never ran,
            // the table is empty and nothing is written.
            foreach (DictionaryEntry card in giftCardsApplied)
            {
                Execute("AddOrderGiftCard", new SqlParameter("@orderNumber", OrderNumber), new SqlParameter("@code", card.Key), MoneyParameter("@amount", (double)card.Value));
            }
        }

        /// <summary>
        /// Posts to the payment gateway and gives its answer's fields (RESULT, RESPMSG, PNREF, TOKEN).
        /// </summary>
        private static NameValueCollection Gateway(string path, NameValueCollection fields)
        {
            // Posts the fields form-encoded and reads the reply as name=value pairs joined by '&'.
            // Example: "RESULT=0&RESPMSG=Approved" gives RESULT "0" and RESPMSG "Approved".
            using (var client = new WebClient())
            {
                byte[] answer = client.UploadValues(Pilot.Access["PaymentGatewayURL"] + path, fields);
                var result = new NameValueCollection();
                foreach (string pair in Encoding.UTF8.GetString(answer).Split('&'))
                {
                    // Splitting into at most two parts keeps any '=' inside a value. A pair
                    // without '=' becomes a key with an empty value; only values are URL-decoded,
                    // and a repeated key keeps its last value.
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    result[parts[0]] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
                }
                return result;
            }
        }

        /// <summary>
        /// Charges the card (or, with isPayPal, starts a PayPal payment, which stays pending, 10, until it is confirmed)
        /// for the order's total; an order with nothing to pay is approved at once. Records the answer, and gives whether
        /// that could be recorded.
        /// </summary>
        public bool ProcessPayment(bool isPayPal, bool b, string merchantLogin, bool b2)
        {
            // The amount is fixed to two decimals with a dot, for example 51.48 gives "51.48", and
            // is used by both gateway calls.
            string amount = OrderTotal.ToString("0.00", CultureInfo.InvariantCulture);
            // Needs OrderNumber from SaveOrder, since it is sent to the gateway and used by
            // RecordPayment. Only WebException is caught; a missing or non-numeric RESULT throws
            // before anything is recorded.
            try
            {
                // Coupons and gift cards can bring the total to zero; no gateway call is made, and
                // the order is recorded as approved.
                if (OrderTotal <= 0)
                {
                    VerisignResultCode = 0;
                    PaymentResult = "Nothing to charge";
                }
                else if (isPayPal)
                {
                    NameValueCollection answer = Gateway("/paypal/start", new NameValueCollection { { "merchant", merchantLogin }, { "order", OrderNumber }, { "amount", amount } });
                    payPalToken = answer["TOKEN"];
                    // A successful PayPal start only means the payer must still approve it, so
                    // result 0 is stored as 10 (pending); any other result is stored as it came.
                    VerisignResultCode = int.Parse(answer["RESULT"]) == 0 ? 10 : int.Parse(answer["RESULT"]);
                    PaymentResult = answer["RESPMSG"];
                    // The payer is sent to this checkout address with the token;
                    // ConfirmPayPalPayment completes the payment afterwards.
                    PayPalURL = Pilot.Access["PaymentGatewayURL"] + "/paypal/checkout?token=" + payPalToken;
                }
                else
                {
                    NameValueCollection answer = Gateway("/charge", new NameValueCollection { { "merchant", merchantLogin }, { "order", OrderNumber },
                        { "amount", amount }, { "card", CCNumber }, { "expMonth", CCExpMonth.ToString() }, { "expYear", CCExpYear.ToString() } });
                    VerisignResultCode = int.Parse(answer["RESULT"]);
                    // The gateway reference, when present, is kept after the message so that it is
                    // stored with the result.
                    PaymentResult = answer["RESPMSG"] + (answer["PNREF"] != null ? " " + answer["PNREF"] : "");
                }
            }
            catch (WebException ex)
            {
                // A failed or unreachable gateway is recorded as -1 with the exception's message
                // rather than thrown.
                VerisignResultCode = -1;
                PaymentResult = ex.Message;
            }
            // Every handled outcome, whether approved, refused, pending or no answer, is written
            // to the order.
            return RecordPayment();
        }

        private bool RecordPayment()
        {
            DataTable rows = Execute("UpdateOrderPayment", new SqlParameter("@orderNumber", OrderNumber), new SqlParameter("@verisignResultCode", VerisignResultCode),
                DBHelper.NewParameter("@paymentResult", PaymentResult, true), DBHelper.NewParameter("@payPalToken", payPalToken, true));
            // UpdateOrderPayment returns a "found" count; 0 means no stored order had this number.
            return Convert.ToInt32(rows.Rows[0]["found"]) > 0;
        }

        /// <summary>
        /// Completes the order's pending PayPal payment; false when PayPal does not approve it.
        /// </summary>
        public bool ConfirmPayPalPayment(string payerID, int amount)
        {
            // Works on a freshly loaded order as well, since GetOrder restores the token, and the
            // amount is then recomputed from the stored prices and discounts.
            NameValueCollection answer = Gateway("/paypal/confirm", new NameValueCollection { { "token", payPalToken },
                { "amount", OrderTotal.ToString("0.00", CultureInfo.InvariantCulture) } });
            // A refusal returns false without recording anything, so the stored code stays as it
            // was, normally 10.
            if (int.Parse(answer["RESULT"]) != 0)
            {
                return false;
            }
            VerisignResultCode = 0;
            PaymentResult = answer["RESPMSG"] + " " + answer["PNREF"];
            return RecordPayment();
        }

        /// <summary>
        /// Loads the order of the number and its items; false when there is none.
        /// </summary>
        public bool GetOrder(string orderNumber)
        {
            // The first result table holds the order row and the second its items, one
            // VellevanOrderItem per row.
            DataSet data = ExecuteSet("GetOrder", new SqlParameter("@orderNumber", orderNumber));
            if (data.Tables[0].Rows.Count == 0)
            {
                return false;
            }
            DataRow o = data.Tables[0].Rows[0];
            OrderNumber = orderNumber;
            // The account id is stored as text and parsed back; the Guid constructor accepts the
            // no-hyphen form SaveOrder writes.
            AccountID = new Guid((string)o["accountID"]);
            EmailAddress = o["emailAddress"] as string;
            // Billing fields that are null in the database become empty strings, while the e-mail,
            // gateway, result and coupon stay null.
            BillToFirstName = o["billToFirstName"] as string ?? "";
            BillToLastName = o["billToLastName"] as string ?? "";
            BillToAddress1 = o["billToAddress1"] as string ?? "";
            BillToAddress2 = o["billToAddress2"] as string ?? "";
            BillToCity = o["billToCity"] as string ?? "";
            BillToState = o["billToState"] as string ?? "";
            BillToZip = o["billToZip"] as string ?? "";
            BillToCountry = o["billToCountry"] as string ?? "";
            BillToPhone = o["billToPhone"] as string ?? "";
            CCMaskedNumber = o["ccMaskedNumber"] as string ?? "";
            // These columns are cast directly, so a database null in them throws.
            CCExpMonth = (int)o["ccExpMonth"];
            CCExpYear = (int)o["ccExpYear"];
            PaymentGateway = o["paymentGateway"] as string;
            PaymentResult = o["paymentResult"] as string;
            VerisignResultCode = (int)o["verisignResultCode"];
            payPalToken = o["payPalToken"] as string;
            CouponCode = o["couponCode"] as string;
            CouponDiscount = (double)(decimal)o["couponDiscount"];
            GiftCardAmount = (double)(decimal)o["giftCardAmount"];
            PicabucksAmount = (double)(decimal)o["picabucksAmount"];
            // A null brand becomes null here instead of throwing.
            BrandID = o["brandID"] as int?;
            // Replaces any items added earlier, so the loaded order holds only its stored items.
            items.Clear();
            items.AddRange(data.Tables[1].Rows.Cast<DataRow>().Select(row => new VellevanOrderItem(row)));
            return true;
        }

        /// <summary>
        /// The items, one a recipient and SKU (the quantities of the same SKU for the same recipient added up), by recipient.
        /// </summary>
        public VellevanOrderItem[] AggregateOrderItemsByRecipientSKU()
        {
            // Anonymous-type keys compare by value, so items match when every address field and
            // the SKU are equal.
            return items.GroupBy(i => new { i.ShipToFirstName, i.ShipToLastName, i.ShipToAddress1, i.ShipToAddress2, i.ShipToCity, i.ShipToState, i.ShipToZip,
                    i.ShipToCountry, i.VellevanSKU })
                .Select(g => g.First().WithQuantity((ushort)g.Sum(i => i.OrderQuantity)))
                .OrderBy(i => i.ShipToFirstName + " " + i.ShipToLastName + i.ShipToAddress1 + i.ShipToAddress2).ToArray();
        }

        /// <summary>
        /// The order's dealer and dealer program: there are no dealers here, so both are empty.
        /// </summary>
        public void GetDealerInfoByOrderNumber(out string csp, out string picsp)
        {
            csp = string.Empty;
            picsp = string.Empty;
        }
    }

    /// <summary>
    /// An item of an order: a product and style of a project, for a recipient, its SKU, description and prices from the
    /// product tables (the style's base price, the pages beyond those it covers, lay-flat paper), shipping (the method's
    /// base price and price an item) and the destination's tax and surcharge.
    /// </summary>
    public class VellevanOrderItem : DALBaseDataAccessService
    {
        public VellevanOrderItem() { }

        /// <summary>
        /// Rebuilds an item from an AddOrderItem row using the stored SKU and prices, without
        /// pricing it again.
        /// </summary>
        internal VellevanOrderItem(DataRow row)
        {
            ShipToFirstName = row["shipToFirstName"] as string;
            ShipToLastName = row["shipToLastName"] as string;
            ShipToAddress1 = row["shipToAddress1"] as string;
            ShipToAddress2 = row["shipToAddress2"] as string;
            ShipToCity = row["shipToCity"] as string;
            ShipToState = row["shipToState"] as string;
            ShipToZip = row["shipToZip"] as string;
            ShipToCountry = row["shipToCountry"] as string;
            ShipToPhone = row["shipToPhone"] as string;
            ShippingMethod = row["shippingMethod"] as string;
            ProjectPK = row["projectPK"] as string;
            ProjectAccountID = row["projectAccountID"] as string;
            // The number, decimal and flag columns are cast or converted without null checks, so a
            // database null in them throws.
            UserProjectSharedPK = (long)row["userProjectSharedPK"];
            ProjectTitle = row["projectTitle"] as string;
            ProductPK = row["productPK"] as string;
            ProductStylePK = row["productStylePK"] as string;
            VellevanSKU = row["sku"] as string;
            ProductDescription = row["description"] as string;
            PrintedPageCount = (int)row["printedPageCount"];
            OrderQuantity = Convert.ToUInt16(row["quantity"]);
            LayflatPaper = Convert.ToBoolean(row["layflat"]);
            PageID = row["pageID"] as string;
            BasePrice = (double)(decimal)row["basePrice"];
            ItemShipping = (double)(decimal)row["itemShipping"];
            ItemTax = (double)(decimal)row["itemTax"];
            ItemInternationalSurcharge = (double)(decimal)row["itemSurcharge"];
        }

        public string ShipToFirstName { get; set; }
        public string ShipToLastName { get; set; }
        public string ShipToAddress1 { get; set; }
        public string ShipToAddress2 { get; set; }
        public string ShipToCity { get; set; }
        public string ShipToState { get; set; }
        public string ShipToZip { get; set; }
        public string ShipToCountry { get; set; }
        public string ShipToPhone { get; set; }
        public string ShippingMethod { get; set; }
        public string ProjectPK { get; set; }
        public string ProjectAccountID { get; set; }
        public string ProjectTitle { get; set; }
        public string ProductPK { get; set; }
        public string ProductStylePK { get; set; }
        public string PageID { get; set; }
        public long UserProjectSharedPK { get; set; }
        public int PrintedPageCount { get; set; }
        public ushort OrderQuantity { get; set; }
        public bool LayflatPaper { get; set; }

        /// <summary>
        /// An empty or null title shows as "Untitled project".
        /// </summary>
        public string ProjectTitleDisplay { get { return string.IsNullOrEmpty(ProjectTitle) ? "Untitled project" : ProjectTitle; } }
        public string ProductDescription { get; private set; }
        public string VellevanSKU { get; private set; }
        public double BasePrice { get; private set; }
        public double ItemShipping { get; private set; }
        public double ItemTax { get; private set; }
        public double ItemInternationalSurcharge { get; private set; }
        /// <summary>
        /// Starts at int.MaxValue so that an unpriced item never counts as expedited in UsedEDD.
        /// </summary>
        internal int MaxShippingDays { get; private set; } = int.MaxValue;

        public double ItemTotal
        {
            // Example: base 28, quantity 2, shipping 8, tax 4.48 and no surcharge give 68.48.
            get { return Math.Round(BasePrice * OrderQuantity + ItemShipping + ItemTax + ItemInternationalSurcharge, 2); }
        }

        public double GetItemPrice()
        {
            // The unit price, not multiplied by the quantity.
            return BasePrice;
        }

        /// <summary>
        /// Sets the SKU ({style SKU}-{pages}[-LF]), the description and the base price from the product and style; an
        /// item whose product and style are not sold gets none.
        /// </summary>
        public void SetProductSKUAndDescription()
        {
            // ProductPK and ProductStylePK must hold whole numbers, or int.Parse throws before the
            // database call.
            DataTable rows = Execute("GetProductStyle", new SqlParameter("@productType", int.Parse(ProductPK)), new SqlParameter("@style", int.Parse(ProductStylePK)));
            if (rows.Rows.Count == 0)
            {
                return;
            }
            DataRow style = rows.Rows[0];
            // Only pages beyond those the style includes are charged. Example: 26 pages against 20
            // included gives 6 extra pages.
            int extraPages = Math.Max(0, PrintedPageCount - (int)style["includedPages"]);
            // Lay-flat applies only when it is asked for and the style has a lay-flat price;
            // otherwise price, SKU and description leave it out, while LayflatPaper itself stays
            // as set.
            bool layflat = LayflatPaper && style["layflatPrice"] != DBNull.Value;
            // Example: base 20, 6 extra pages at 0.50 and lay-flat 5 give 28. The sum is taken in
            // decimal and converted once.
            BasePrice = (double)((decimal)style["basePrice"] + extraPages * (decimal)style["pricePerExtraPage"] + (layflat ? (decimal)style["layflatPrice"] : 0));
            // Example: 26 pages on lay-flat paper give the style's SKU followed by "-26-LF".
            VellevanSKU = (string)style["sku"] + "-" + PrintedPageCount + (layflat ? "-LF" : "");
            ProductDescription = style["productName"] + ", " + style["name"] + ", " + PrintedPageCount + " pages" + (layflat ? ", lay-flat paper" : "");
            // Kept for PriceShipping, which refuses items with more pages than this.
            MaxPages = (int)style["maxPages"];
        }

        private int MaxPages { get; set; }

        /// <summary>
        /// Prices the shipping, tax and surcharge to the recipient; what is wrong with the item, or null.
        /// </summary>
        internal string PriceShipping()
        {
            // A null SKU means SetProductSKUAndDescription found no sold style or was never
            // called.
            if (VellevanSKU == null)
            {
                return "Product " + ProductPK + " style " + ProductStylePK + " is not sold.";
            }
            // Quantity 0 or a page count above the style's maximum is refused before any shipping
            // lookup.
            if (OrderQuantity == 0 || PrintedPageCount > MaxPages)
            {
                return "Item " + VellevanSKU + " cannot be made " + OrderQuantity + " times with " + PrintedPageCount + " pages.";
            }
            // The method is matched by comparing its id as text with ShippingMethod, among the
            // methods listed for this product and destination.
            DataRow method = new DALShipping().GetShippingMethods(int.Parse(ProductPK), ShipToCountry, ShipToState, "en")
                .FirstOrDefault(m => m["id"].ToString() == ShippingMethod);
            DataTable destination = Execute("GetDestination", DBHelper.NewParameter("@country", ShipToCountry, true),
                DBHelper.NewParameter("@state", ShipToState, true));
            // An unknown method or destination leaves the item's earlier prices as they were and
            // reports the problem.
            if (method == null || destination.Rows.Count == 0)
            {
                return "Shipping method " + ShippingMethod + " does not go to " + ShipToCountry + " " + ShipToState + ".";
            }
            // Tax and surcharge are rates on the goods only. Example: 28 times 2 is 56; a rate of
            // 0.08 gives 4.48.
            double price = BasePrice * OrderQuantity;
            // A fixed part plus a part for each unit. Example: 5 plus 2 times 1.5 gives 8.
            ItemShipping = Math.Round((double)((decimal)method["basePrice"] + OrderQuantity * (decimal)method["pricePerItem"]), 2);
            ItemTax = Math.Round(price * (double)(decimal)destination.Rows[0]["taxRate"], 2);
            ItemInternationalSurcharge = Math.Round(price * (double)(decimal)destination.Rows[0]["surchargeRate"], 2);
            MaxShippingDays = (int)method["maxDays"];
            return null;
        }

        internal VellevanOrderItem WithQuantity(ushort quantity)
        {
            // A shallow copy that keeps the first item's shipping, tax and surcharge as they are,
            // without pricing them again for the new quantity.
            var copy = (VellevanOrderItem)MemberwiseClone();
            copy.OrderQuantity = quantity;
            return copy;
        }

        /// <summary>
        /// The position is stored as the line number, with the columns GetOrder reads back through
        /// the row constructor.
        /// </summary>
        internal void Save(string orderNumber, int line)
        {
            Execute("AddOrderItem", new SqlParameter("@orderNumber", orderNumber), new SqlParameter("@line", line),
                DBHelper.NewParameter("@shipToFirstName", ShipToFirstName, true), DBHelper.NewParameter("@shipToLastName", ShipToLastName, true), DBHelper.NewParameter("@shipToAddress1", ShipToAddress1, true),
                DBHelper.NewParameter("@shipToAddress2", ShipToAddress2, true), DBHelper.NewParameter("@shipToCity", ShipToCity, true), DBHelper.NewParameter("@shipToState", ShipToState, true),
                DBHelper.NewParameter("@shipToZip", ShipToZip, true), DBHelper.NewParameter("@shipToCountry", ShipToCountry, true), DBHelper.NewParameter("@shipToPhone", ShipToPhone, true),
                DBHelper.NewParameter("@shippingMethod", ShippingMethod, true), DBHelper.NewParameter("@projectPK", ProjectPK, true), DBHelper.NewParameter("@projectAccountID", ProjectAccountID, true),
                new SqlParameter("@userProjectSharedPK", UserProjectSharedPK), DBHelper.NewParameter("@projectTitle", ProjectTitle, true), DBHelper.NewParameter("@productPK", ProductPK, true),
                DBHelper.NewParameter("@productStylePK", ProductStylePK, true), DBHelper.NewParameter("@sku", VellevanSKU, true), DBHelper.NewParameter("@description", ProductDescription, true),
                new SqlParameter("@printedPageCount", PrintedPageCount), new SqlParameter("@quantity", (int)OrderQuantity), new SqlParameter("@layflat", LayflatPaper),
                DBHelper.NewParameter("@pageID", PageID, true), MoneyParameter("@basePrice", BasePrice), MoneyParameter("@itemShipping", ItemShipping),
                MoneyParameter("@itemTax", ItemTax), MoneyParameter("@itemSurcharge", ItemInternationalSurcharge));
        }
    }

    /// <summary>
    /// An e-mail for the outgoing mail queue, which another process sends.
    /// </summary>
    public class UserEmail : DALBaseDataAccessService
    {
        /// <summary>
        /// These fields are sent as they stand by QueueEmail; nothing checks them first.
        /// </summary>
        public Guid accountID;
        public string bodyText;
        public DateTime creationTimestamp;
        public string fromAddress;
        public bool htmlBody;
        public string subject;
        public string toAddresses;
        public string bccAddresses;
        public string emailType;

        /// <summary>
        /// Puts the e-mail into the queue.
        /// </summary>
        public void QueueEmail(object connection, object transaction)
        {
            // The account id goes as 32 hex digits without hyphens, the same form SaveOrder uses
            // for orders.
            Execute("QueueUserEmail", new SqlParameter("@accountID", accountID.ToString("N")), DBHelper.NewParameter("@fromAddress", fromAddress, true),
                new SqlParameter("@toAddresses", toAddresses), DBHelper.NewParameter("@bccAddresses", bccAddresses, true), DBHelper.NewParameter("@subject", subject, true),
                new SqlParameter("@bodyText", bodyText), new SqlParameter("@htmlBody", htmlBody), DBHelper.NewParameter("@emailType", emailType, true),
                new SqlParameter("@created", creationTimestamp));
        }
    }
}
