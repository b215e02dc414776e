/*
 * Shows the confirmation page for one order, looked up by the request's orderNumber value.
 * Page_Load loads the order into the pOrder field and fills the tracking number label. It builds
 * an HTML table of recipients and their items and fills the money labels. It then hands two panels
 * render delegates. Those delegates run later, during page rendering, and read the same pOrder
 * field, so they rely on Page_Load having loaded it first. If no order comes back, Page_Load
 * returns before setting any label or delegate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.ServiceProcess;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Wrapper; 
using System.Data.SqlClient;
using System.Web.Services; 
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Server.Web
{
	public partial class OrderConfirmation : System.Web.UI.Page
	{
		private String _trackingNumber = "";
		/// <summary>
		/// Order shared by Page_Load and both render delegates within one request; it stays null
		/// until Page_Load creates it.
		/// </summary>
		private LandaLin.Core.Objects.VellevanOrder pOrder = null;

        protected void Page_Load(object sender, System.EventArgs e)
		{
            _trackingNumber = Request["orderNumber"] ;

			try
			{
				pOrder = new LandaLin.Core.Objects.VellevanOrder(null,null) ;
				pOrder.GetOrder(_trackingNumber) ;
                // A null OrderNumber after GetOrder is treated as order not found, so the labels
                // and panels keep their markup defaults.
                if (pOrder.OrderNumber == null) return;

                Label_TrackingNumber.Text = pOrder.OrderNumber;
			    
				// oBFContent holds the whole outer table. oRRContent collects item rows for the
				// current recipient group. prevBillToName is the key of that group.
				StringBuilder oBFContent = new StringBuilder();
				StringBuilder oRRContent = new StringBuilder();
				string prevBillToName = String.Empty;
				oBFContent.Append("<TABLE width=\"100%\">");
				oBFContent.Append("<TR bgcolor=\"#d1d5c9\">");
				oBFContent.Append("<TD align=\"left\" width=\"30%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Recipient</TD>");
				oBFContent.Append("<TD align=\"left\" width=\"37%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item</TD>");
                oBFContent.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Quantity</TD>");
                oBFContent.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item Price</TD>");
                oBFContent.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\" class=\"orderLabelRowBold\">Item Total</TD>");
                oBFContent.Append("</TR>");

                foreach (LandaLin.Core.Objects.VellevanOrderItem item in pOrder.OrderItems)
                {
                    // The group key is built from ship-to fields, with no separator between the
                    // last name and the address. For example, "Ann" and "Lee" with address "12 Oak
                    // St" and an empty second line give "Ann Lee12 Oak St". Only consecutive items
                    // with equal keys share one recipient cell.
                    string currBillToName = item.ShipToFirstName + " " +
                                          item.ShipToLastName                                         
                                          + item.ShipToAddress1 + item.ShipToAddress2;

                    // The key always contains a space, so it never equals the empty starting
                    // value, and the first item always opens a group.
                    if (prevBillToName != currBillToName)
                    {
                        // When a later group starts, the previous group's buffered rows are
                        // flushed and its nested table is closed. oRRContent is then reset so rows
                        // do not carry over.
                        if (prevBillToName != string.Empty)
                        {
                            oBFContent.Append(oRRContent.ToString());
                            oBFContent.Append("</TABLE></TD></TR>");
                            oRRContent = new StringBuilder();
                        }
                        oBFContent.Append("<TR>");
                        oBFContent.Append("<TD align=\"left\" valign=\"top\" style=\"width: 30%\" class=\"orderLabelRowSmall\">");
                        oBFContent.Append(HttpUtility.HtmlEncode(item.ShipToFirstName + " " + item.ShipToLastName));
                        oBFContent.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\">" + HttpUtility.HtmlEncode(item.ShipToAddress1 + " " + item.ShipToAddress2) + "</p>");
                        oBFContent.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\">" + HttpUtility.HtmlEncode(item.ShipToCity + " " + item.ShipToState + " " + item.ShipToZip) + "</p>");
                        oBFContent.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\">" + HttpUtility.HtmlEncode(item.ShipToCountry) + "</p>");
                        oBFContent.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\">" + HttpUtility.HtmlEncode(item.ShippingMethod) + "</p>");
                        oBFContent.Append("</TD>");
                        // Opens a nested table spanning the four item columns. It is closed when
                        // the next group starts or after the loop.
                        oBFContent.Append("<TD width=\"70%\" valign=\"top\" colspan=\"4\"><TABLE width=\"100%\">");
                        prevBillToName = currBillToName;
                    }

                    oRRContent.Append("<TR>");
                    oRRContent.Append("<TD align=\"left\" valign=\"top\" style=\"width: 55%;\" class=\"orderLabelRowSmall\">" + HttpUtility.HtmlEncode(item.ProjectTitleDisplay) +
                                              " (" + HttpUtility.HtmlEncode(item.ProductDescription) + ")</TD>");

                    oRRContent.Append("<TD align=\"center\" valign=\"top\" style=\"width: 15%;\" class=\"orderLabelRowSmall\">" + item.OrderQuantity.ToString() + "</TD>");
                    // Math.Round then plain ToString gives no fixed decimals, so 5.5 shows as
                    // "$5.5" and 5 as "$5". The totals below use F2 instead.
                    oRRContent.Append("<TD align=\"right\" valign=\"top\" style=\"width: 15%;\" class=\"orderLabelRowSmall\">$" + Math.Round(item.GetItemPrice(), 2).ToString() + "</TD>");
                    oRRContent.Append("<TD align=\"right\" valign=\"top\" style=\"height: 15%\" class=\"orderLabelRowSmall\">$" + Math.Round(item.ItemTotal, 2).ToString() + "</TD>");
                    oRRContent.Append("</TR>");
                }
                // Flushes the last group's rows and closes its nested table, then the outer table.
                oBFContent.Append(oRRContent.ToString());
                oBFContent.Append("</TABLE></TD></TR>");
                oBFContent.Append("</TABLE>");
				Label_Recipients.Text = oBFContent.ToString();

				double dbl_SubTotal = pOrder.GetSubTotal ();
				Label_TotalSub.Text = "$" + dbl_SubTotal.ToString("F2");

				Label_TotalShipping.Text = "$" + pOrder.ShippingTotal.ToString ( "F2" ) ;
				Label_TotalTax.Text = "$" + pOrder.TaxesTotal.ToString ( "F2" ) ;
                double couponDiscount = pOrder.CouponDiscount;
                // A zero discount is shown plainly. Any other value is shown red in parentheses as
                // a deduction, so 5 becomes "$(5.00)".
                if (couponDiscount == 0)
                {
                    Label_CouponDiscount.Text = "$" + couponDiscount.ToString("F2");
                }
                else
                {
                    Label_CouponDiscount.ForeColor = System.Drawing.Color.Red;
                    Label_CouponDiscount.Text = "$(" + couponDiscount.ToString("F2") + ")";
                }
				// Gift cards are always shown in parentheses, even at zero, as "$(0.00)".
				Label_Giftcards.Text = "$(" + pOrder.GiftCardAmount.ToString ( "F2" ) + ")" ;
				Label_TotalOrder.Text =  "US $" + pOrder.OrderTotal.ToString ( "F2" ) ; 

			    // These delegates replace the panels' own child rendering and run at render time,
			    // after Page_Load has set pOrder.
			    Panel_BillToValue.SetRenderMethodDelegate(new RenderMethod(RenderAddressPanel));
				Panel_CCInfo.SetRenderMethodDelegate(new RenderMethod(RenderCCInfoPanel));
			}
			finally
			{
			}
		}

        /// <summary>
        /// Writes the billing name and address as HTML-encoded lines joined by &lt;br&gt;. The
        /// second address line is left out when it is null or empty.
        /// </summary>
        private void RenderAddressPanel(HtmlTextWriter textWriter, Control theControl)
        {
            string billName = "";
            string billAddress1 = "";
            string billAddress2 = "";
            string billCityState = "";
            string billZip = "";
            string billCountry = "";
            string billPhone = "";

            billName = pOrder.BillToFirstName + " " + pOrder.BillToLastName;
            billAddress1 = pOrder.BillToAddress1;
            billAddress2 = pOrder.BillToAddress2;


			// States are not applicable for mailing addresses in all countries
            if (pOrder.BillToState.ToLower() != "na")
                billCityState = pOrder.BillToCity + ", " + pOrder.BillToState;
            else
                billCityState = pOrder.BillToCity;

            // For zip, country and phone, "na" becomes a single space, so the line and its <br>
            // are still written.
            if (pOrder.BillToZip.ToLower() != "na")
                billZip = pOrder.BillToZip;
            else
                billZip = " ";

            if (pOrder.BillToCountry.ToLower() != "na")
                billCountry = pOrder.BillToCountry;
            else
                billCountry = " ";

            if (pOrder.BillToPhone.ToLower() != "na")
                billPhone = pOrder.BillToPhone;
            else
                billPhone = " ";


			string html = HttpUtility.HtmlEncode(billName) + "<br>";
		    
            html = html + HttpUtility.HtmlEncode(billAddress1) + "<br>";
            if (billAddress2 != null && billAddress2.Length > 0)
                html = html + HttpUtility.HtmlEncode(billAddress2) + "<br>";

            // City/state and zip share one line, separated by two non-breaking spaces.
            html = html + HttpUtility.HtmlEncode(billCityState) + "&nbsp;&nbsp;" + HttpUtility.HtmlEncode(billZip) + "<br>";
            html = html + HttpUtility.HtmlEncode(billCountry) + "<br>";
            html = html + HttpUtility.HtmlEncode(billPhone);

            textWriter.Write(html); 
		}

	    /// <summary>
	    /// Writes the masked card number, then the expiry as month-year. The "00" format pads the
	    /// month, so 3 becomes "03".
	    /// </summary>
	    private void RenderCCInfoPanel(HtmlTextWriter textWriter, Control theControl)
	    {
			string html = pOrder.CCMaskedNumber + "<br>";
		    html = html +  pOrder.CCExpMonth.ToString ("00") + "-" + pOrder.CCExpYear.ToString ();
		    textWriter.Write(html);
          
		}


		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion

       
	}
}
