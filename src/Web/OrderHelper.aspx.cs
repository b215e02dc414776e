/*
 * Serves XML replies to client requests, with the ID request value choosing the operation: state
 * lists, shipping options, saved addresses and payment cards, gift card and coupon lookups, order
 * checkout, and PayPal confirmation. Page_Load picks a case. Most cases decrypt the token
 * parameter into an AccountToken, call a data-access object or a private helper, and write one XML
 * string before calling Response.End. Checkout runs ProcessOrder, which builds an order from
 * indexed request fields through SetBilling, SetShipping, SetProjectData and SetPayment, then
 * validates, saves and charges it. On success ProcessOrder hands the order to SetOrderToProcess
 * for the confirmation email and the render queue. Helpers report back either by filling a ref
 * resultXML string or by throwing, and each case's catch turns a throw into a GeneralError reply.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;
using LandaLin.Core.Logger;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using System.Xml.XPath;
using System.Data.SqlClient;
using LandaLin.Core.Helpers;

using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Text;


namespace Server.Web
{
	/// <summary>
	/// Page used as an XML endpoint: each case of Page_Load that completes clears the response,
	/// writes at most one XML string and ends the request.
	/// </summary>
	public class OrderHelper : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		/// <summary>
		/// Only requests that are not postbacks are served. Unknown ID values and postbacks get an
		/// empty body with no error code.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (!IsPostBack)
			{
				// The HttpRequest indexer searches the query string, form, cookies and server
				// variables in turn, so ID may arrive by any of them.
				string sMode = Request["ID"];
				string token = (string)this.Session["token"];
				AccountToken accountToken = null;
				string installationID = null;
				// resultXML starts empty, so a case that never assigns it writes an empty body.
				// One example is case 6 when the state is missing.
				string resultXML = string.Empty;

				switch (sMode)
				{
					// State list for a country. It runs without a token check and without its own
					// try, so an exception from the data layer does not become an XML error code.
					case "3":
					{
						string countryToLookup		= Request["country"];
						string resultXMLObj     = "";

						// A missing or empty country leaves resultXMLObj as "", giving an empty
						// text/xml body instead of an error code.
						if(countryToLookup != null && countryToLookup != string.Empty)
						{
							DALCountry proxy = new DALCountry();
							resultXMLObj = proxy.GetAvailableStatesXML(countryToLookup, false);
						}
						
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXMLObj);						
						// Response.End raises a ThreadAbortException to stop the page, so in
						// normal flow the break after it is never reached.
						Response.End();
						break;
					}

					// Case 4 saves an address and, when a card parameter is present, also a
					// payment card in the same request.
					case "4":
						try
						{
							// A null token result is answered with InvalidToken and nothing is
							// saved.
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								// Build temp variables.
								AccountAddress tempAddress = new AccountAddress();
								// labelID must parse as a long. A missing or non-numeric value
								// throws, and the catch below reports it as GeneralError.
								tempAddress.ID						= long.Parse(Request.Params["labelID"]);
								tempAddress.Title					= Request.Params["title"];
								tempAddress.FirstName				= Request.Params["firstname"];
								tempAddress.LastName				= Request.Params["lastname"];
								tempAddress.Address					= Request.Params["address"];
								tempAddress.Address2				= Request.Params["address2"];
								tempAddress.City					= Request.Params["city"];
								tempAddress.State					= Request.Params["state"];
								tempAddress.ZipCode					= Request.Params["zipcode"];
								tempAddress.CountryISOCode			= Request.Params["countryisocode"];
								tempAddress.Phone					= Request.Params["phone"];
								// A missing billing or shipping flag defaults to false. A present
								// value must be "true" or "false" in any letter case, because
								// Boolean.Parse rejects values such as "1".
								if (Request.Params["billing"] != null)
									tempAddress.Billing			= System.Boolean.Parse(Request.Params["billing"]);
								else
									tempAddress.Billing				= false;

								if (Request.Params["shipping"] != null)
									tempAddress.Shipping			= System.Boolean.Parse(Request.Params["shipping"]);
								else
									tempAddress.Shipping				= false;

								// Only set this to true if the address is a shipping address.
								if (tempAddress.Shipping)
									tempAddress.IsDefaultShipping = System.Boolean.Parse(Request.Params["defaultAddress"]);
								else
									tempAddress.IsDefaultShipping = false;

								// Only set this to true if the address is a billing address.
								if (tempAddress.Billing)
									tempAddress.IsDefaultBilling = System.Boolean.Parse(Request.Params["defaultAddress"]);
								else
									tempAddress.IsDefaultBilling = false;

								// Both values are passed unchanged through AddUpdateAccountAddress
								// to SaveAccountAddress. Both must be present and parse, or the
								// request ends as GeneralError.
								bool bCreate = System.Boolean.Parse(Request.Params["newAddress"]);
								int iEditingMode = System.Int32.Parse(Request.Params["editingMode"]);

								// The card step runs only after the address saved.
								// AddUpdatePaymentOption then overwrites resultXML, so a reply for
								// a saved card carries the payment id rather than the labelID. A
								// failed card save reports GeneralError even though the address is
								// already stored.
								if(AddUpdateAccountAddress(accountToken, tempAddress, bCreate, iEditingMode, ref resultXML))
								{
									string card = Request.Params["card"];
									if(card != null && card != string.Empty)
									{
										AccountPayment accountPayment = new AccountPayment();

										// The token's accountID must be a string the Guid
										// constructor accepts, or the request ends as
										// GeneralError.
										accountPayment.AccountID = new Guid(accountToken.token.accountID);

										// The full card number is kept only in encrypted form. The
										// label below keeps just the last four characters in
										// clear.
										accountPayment.CreditCardNumber =
											VellevanEncryptionModule.processField("LandaLin.Payment", "CreditCard", card, VellevanEncryptionModule.Operations.encrypt);

										// For example, card "1234567812345678" gives the label
										// "xxxx-xxxx-xxxx-5678". A card shorter than four
										// characters makes Substring throw, which ends as
										// GeneralError.
										accountPayment.CreditCardLabel = "xxxx-xxxx-xxxx-" + Request.Params["card"].Substring((Request.Params["card"].Length - 4));
										// Expiry month and year are parsed as short with no range
										// check in this page.
										accountPayment.ExpiresMonth =  short.Parse(Request.Params["expiresMonth"]);
										accountPayment.ExpiresYear =  short.Parse(Request.Params["expiresYear"]);

										accountPayment.IsDefault =  bool.Parse(Request.Params["defaultPayment"]);

										// newPaymentOption is passed on unchanged to
										// SavePaymentMethod through AddUpdatePaymentOption.
										bool bPaymentCreate = bool.Parse(Request.Params["newPaymentOption"]);
										AddUpdatePaymentOption(accountToken, accountPayment, bPaymentCreate, ref resultXML);
									}
								}
							}
						}
						catch (System.Exception err)
						{
							// The log entry carries the current method's name from a new
							// StackFrame, here Page_Load. The client reply keeps no detail of the
							// exception.
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						// The write and Response.End sit outside the try, so the
						// ThreadAbortException from Response.End is not caught and turned into a
						// GeneralError reply.
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					case "5":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								AccountAddress tempAddress = new AccountAddress();
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Shipping options for a destination. No token is needed, and productSubType
					// defaults to -1 when absent.
					case "6":
						try
						{
							string countryToLookup = Request["country"];
							string state = Request["state"];
							// productType is required. A missing or non-numeric value throws, and
							// the catch reports it as GeneralError.
							int productType = Int32.Parse(Request["productType"]);
							int productSubType = -1;

							if(Request["productSubType"] != null)
								productSubType = Int32.Parse(Request["productSubType"]);

							// Country and state must both be non-empty. Otherwise resultXML stays
							// "" and the body is empty.
							if(countryToLookup != null && countryToLookup != string.Empty && 
								state != null && state != string.Empty)
							{
								DALShipping proxy = new DALShipping();
								resultXML = proxy.GetAvailableShippingOptionsXML(productType, productSubType, countryToLookup, state);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);						
						Response.End();
						break;

					// Case 7 lists the saved payment options of the token's account. The DAL call
					// fills resultXML through its ref parameter.
					case "7":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								DALAccount proxy = new DALAccount();
								proxy.AccountGetPaymentOptions(accountToken.token.accountID, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Case 8 saves a payment option on its own, without an address.
					case "8":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								AccountPayment accountPayment = new AccountPayment();

								string card = Request.Params["card"];
								// paymentID must parse as an int even when newPaymentOption is
								// true.
								accountPayment.ID = int.Parse(Request.Params["paymentID"]);
								accountPayment.AccountID = new Guid(accountToken.token.accountID);
								// Without a card parameter, the number and label are set to null
								// while expiry and the default flag are still parsed and passed on
								// with the option.
								if (card != null && card != string.Empty)
								{
									accountPayment.CreditCardNumber =
										VellevanEncryptionModule.processField("LandaLin.Payment", "CreditCard", card, VellevanEncryptionModule.Operations.encrypt);

									accountPayment.CreditCardLabel = "xxxx-xxxx-xxxx-" + Request.Params["card"].Substring((Request.Params["card"].Length - 4));
								}
								else
								{
									accountPayment.CreditCardNumber = null;
									accountPayment.CreditCardLabel = null;
								}
								accountPayment.ExpiresMonth =  short.Parse(Request.Params["expiresMonth"]);
								accountPayment.ExpiresYear =  short.Parse(Request.Params["expiresYear"]);

								accountPayment.IsDefault =  bool.Parse(Request.Params["defaultPayment"]);

								bool bCreate = bool.Parse(Request.Params["newPaymentOption"]);
								AddUpdatePaymentOption(accountToken, accountPayment, bCreate, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Case 9 returns every shipping address of the token's account as XML built by
					// AccountAddress.
					case "9":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								AccountAddress addrs = new AccountAddress();
								resultXML = addrs.GetAllShippingAddressesXML(accountToken.token.accountID);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Besides a usable token, this case requires installationID to be present with
					// any value, or it answers InvalidToken.
					case "10": // RemovePaymentOption
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
							installationID = Request.Params["installationID"];
							// paymentID is parsed before the token check, so a missing paymentID
							// gives GeneralError even when the token is also bad.
							int paymentID = int.Parse(Request.Params["paymentID"]);

							if(accountToken == null || installationID == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								AccountPayment accountPayment = new AccountPayment();

								// The boolean from RemoveAccountPayment maps to Success or to
								// GeneralError with no description.
								if (accountPayment.RemoveAccountPayment(accountToken.token.accountID, paymentID))
									resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.Success);
								else
									resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Case 11 is checkout. ProcessOrder either fills resultXML or throws. A bad
					// billing id, no items, validation errors or an unreadable project all end as
					// GeneralError here.
					case "11":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								ProcessOrder(accountToken, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					case "12":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								// The code is passed to the gift card lookup as received, with no
								// trimming or case change.
								string giftCardCode = Request.Params["code"];
								DALGiftCard giftCardDAL = new DALGiftCard();
								giftCardDAL.GetGiftCard(giftCardCode, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// Coupon lookup for the token's account. It requires both productType and
					// productSubType, unlike case 6 where the subtype is optional.
					case "13":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);

							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								string couponCode = Request.Params["couponCode"];
								int productType = Int32.Parse(Request.Params["productType"]);
								int productSubType = Int32.Parse(Request.Params["productSubType"]);
								DALCoupon couponDAL = new DALCoupon();
								couponDAL.GetCouponXML(couponCode, accountToken.token.accountID, productType, productSubType, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					case "14":
						try
						{
							accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
							if(accountToken == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
							}
							else
							{
								AccountAddress accountAddress = new AccountAddress();
								// labelID is parsed as Int64 and mode as Int32, and both are
								// required. A false result becomes GeneralError with an
								// ErrorDescription element.
								if(!accountAddress.RemoveAccountAddressByID(accountToken.token.accountID, Int64.Parse(Request.Params["labelID"]), Int32.Parse(Request.Params["mode"])))
								{
									resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "<ErrorDescription>Error Deleting Record</ErrorDescription>");
								}
								else
									resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.Success);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;

					// PayPal Order confirmation
					case "15":
						try
						{
							string orderNumber  = Request.Params["orderNumber"];
							// Any value of postprocess, even an empty one, counts as present. The
							// flag is passed as the cancelled argument, so presence means
							// cancellation. This case reads no token; the order is found by its
							// number alone.
							bool bIsPostProcess = (null != Request.Params["postprocess"]) ? true : false;

							// A missing orderNumber is answered with UnspecifiedParameter without
							// any order lookup.
							if(orderNumber == null)
							{
								resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.UnspecifiedParameter);
							}

							else
							{
								ProcessPaypalPayment(orderNumber, bIsPostProcess, ref resultXML);
							}
						}
						catch (System.Exception err)
						{
							LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
							resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError);
						}

						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(resultXML);
						Response.End();

						break;
					
					// An unrecognised or missing ID gets an empty response.
					default:
						Response.Clear();
						Response.End();
						break;

				}// end of switch
 
			}
			else
			{
				// Postbacks are answered with an empty response.
				Response.Clear();
				Response.End();
			}

		}

		/// <summary>
		/// Builds the suffix pairing a recipient index with an item index. For example, (2, 0)
		/// gives "2_0", which ProcessOrder reads as productID2_0, quantity2_0, style2_0 and so on.
		/// </summary>
		private string BuildRecipientItemKey(int recipient, int product)
		{
			return recipient.ToString() + "_" + product.ToString();
		}

		/// <summary>
		/// Completes a PayPal order. A cancellation returns VerisignError with a message and reads
		/// nothing. Otherwise the stored order must load and must have result code 10, the code for
		/// which ProcessOrder answers PaypalOrderSubmitted. Each failure is logged and thrown, and
		/// case 15 turns it into GeneralError.
		/// </summary>
		private void ProcessPaypalPayment(string orderNumber, bool cancelled, ref string resultXML)
		{
			if(cancelled)
			{
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.VerisignError, "Your paypal payment was cancelled. Please start the order process again");
				return;
			}

			VellevanOrder order = new VellevanOrder(null, null);
			if(!order.GetOrder(orderNumber))
			{
				Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Paypal Payment Processing: Order <" + orderNumber + "> can't be read.", 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Error Validating Order");
			}
			
			if(order.VerisignResultCode != 10)
			{
				Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Paypal Payment Processing: Order <" + orderNumber + "> can't be processed as paypal since status is not 10.", 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Error Validating Order");
			}

            // When confirmation succeeds, the reply carries the full order XML. SetOrderToProcess
            // then runs with a null token, so the email's %Token% placeholder is left blank.
            if (order.ConfirmPayPalPayment("", -1))
			{
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, BuildOrderConfirmationXML(order));
				SetOrderToProcess(order, null);
			}
			else
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "Error processing Paypal payment");

		}

		/// <summary>
		/// Builds and charges an order from indexed request fields. The steps run in order:
		/// billing, recipients and items, validation, server state, payment details, save, charge,
		/// then the reply. Every ArgumentException path runs before SaveOrder. After the save,
		/// trouble is reported through resultXML and alert emails rather than by throwing.
		/// </summary>
		private void ProcessOrder(AccountToken accountToken, ref string resultXML)
		{
			bool bIsPayPal = false;
			bool bProcess = true;
			VellevanOrder order = new VellevanOrder();
			string errors = string.Empty;

			// New accountID required, because of brand switching to another account when logged in user
			order.AccountID = new Guid(accountToken.token.accountID);

			// billingID is required. SetBilling throws when the address can't be read for this
			// account, so nothing else is built.
			SetBilling(accountToken.token.accountID, int.Parse(Request.Params["billingID"]), order);

			// The presence of paypal with any value selects PayPal payment.
			if(Request.Params["paypal"] != null)
			{
				bIsPayPal = true;
			}

			order.DoNotDeliver = false;
			order.DoNotDispatch = false;
			order.EmailAddress = Request.Params["confirmationEmail"];
			order.PaymentResult = "";
			order.VerisignResultCode = 0;
			// The gift card list is parsed into a Hashtable by GetGiftCardsUsed, while
			// GiftCardAmount starts at 0.00 here.
			order.GiftCardsUsed = GetGiftCardsUsed(Request.Params["giftCardsUsed"]);
			order.GiftCardAmount = 0.00;
			order.CouponCode = Request.Params["couponCode"];
			// For example, "save10" becomes "SAVE10". A missing coupon stays null.
			if(order.CouponCode != null)
				order.CouponCode = order.CouponCode.ToUpper();

			int iCount = 0;
			LandaLin.Core.Schemas.UserProject.Project project = null;
			string projectAccountID = string.Empty;
			long projectVersion = 0;
			// A version greater than 0 makes SetProjectData load a shared project version. A
			// missing or empty version leaves 0, and 0 or less loads the user's own project.
			if(Request.Params["version"] != null && Request.Params["version"] != string.Empty)
				projectVersion = long.Parse(Request.Params["version"]);

			// The outer loop walks recipient0, recipient1, and so on, stopping at the first
			// missing index. With recipient0 and recipient2 only, just recipient0 is read.
			while(bProcess)
			{
				if(Request.Params["recipient" + iCount.ToString()] == null)
				{
					bProcess = false;
					continue;
				}

				int iSubCount = 0;
				bool bSubProcess = true;
				// The inner loop walks productID{r}_0, productID{r}_1, and so on for the current
				// recipient, stopping at the first missing item index.
				while(bSubProcess)
				{
					if(Request.Params["productID" + BuildRecipientItemKey(iCount, iSubCount)] == null)
					{
						bSubProcess = false;
						continue;
					}

					// Create our item 
					VellevanOrderItem item = new VellevanOrderItem();
					// The recipient value is a shipping address id. It is looked up again for
					// every item, even when several items share a recipient.
					SetShipping(accountToken.token.accountID, Request.Params["recipient" + iCount.ToString()], item);

					// The project is loaded once, from the single projectID and version of the
					// request, and reused for every item of every recipient.
					if(project == null)
						project = SetProjectData(accountToken, Request.Params["projectID"], projectVersion, ref projectAccountID);
					
					item.ProjectPK = project.id.ToUpper();
					item.ProjectAccountID = projectAccountID;
					item.UserProjectSharedPK = projectVersion;
					item.ProjectTitle = project.name;
					
					//Calculate Page Count
					item.PrintedPageCount = DALUserProject.GetTotalProjectPageCount(project, projectAccountID);

					// The quantity must parse into the UInt16 range 0 to 65535. Other values throw
					// and end as GeneralError.
					item.OrderQuantity = UInt16.Parse(Request.Params["quantity" + BuildRecipientItemKey(iCount, iSubCount)]);
					item.ProductPK = Request.Params["productID" + BuildRecipientItemKey(iCount, iSubCount)];
					item.ProductStylePK = Request.Params["style" + BuildRecipientItemKey(iCount, iSubCount)];
					// The shipping method is read per recipient (shippingMethod{r}), so all items
					// of one recipient share it.
					item.ShippingMethod = Request.Params["shippingMethod" + iCount.ToString()];
					// Only the exact string "1" turns layflat paper on. Any other value, or none,
					// leaves it off.
					item.LayflatPaper = (Request.Params["layflatPaper" + BuildRecipientItemKey(iCount, iSubCount)] == "1") ? true : false;
					item.PageID = Request.Params["pageID" + BuildRecipientItemKey(iCount, iSubCount)];
					item.SetProductSKUAndDescription();
					
					order.AddOrderItem(item);
					
					iSubCount ++;
				}

				iCount ++;
			}

			// Passing this check means at least one item was built, so the project has been loaded
			// by this point.
			if (order.OrderItems.Count < 1)
			{
				Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order checkout: Order <" + errors + "> has no items.", 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Error Validating Order");
			}

			int productType = (project != null) ? project.type : -1;
			int productStyle = (project != null) ? project.style : -1;
			
			// ValidateOrder reports problems through errors. Any non-empty text rejects the order
			// before it is saved or charged.
			order.ValidateOrder(productType, productStyle, ref errors);
			if (errors != string.Empty)
			{
				Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order checkout: validate order returned " + errors, 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Error Validating Order");
			}

			// Read server state
			DALServerState serverState = new DALServerState();
			bool serverProcessPayments = true;
			bool serverProcessPaypalPayments = true;
			string serverPaymentMerchantLogin = string.Empty;
			string serverPaymentMerchantPassword = string.Empty;
			// The four values arrive by ref. The defaults above remain only if GetServerState
			// leaves them untouched.
			serverState.GetServerState(ref serverProcessPayments, ref serverProcessPaypalPayments, ref serverPaymentMerchantLogin, ref serverPaymentMerchantPassword);

			// paymentID must parse even for PayPal orders, although SetPayment then ignores it.
			SetPayment(accountToken.token.accountID, int.Parse(Request.Params["paymentID"]), order, bIsPayPal);
			order.PaymentGateway = serverPaymentMerchantLogin;
			// Save it before actually charging it
			order.SaveOrder(null, false, true, null);

            // A false return does not stop checkout. An alert with reason 2 is written, and the
            // result code is still examined below.
            if (!order.ProcessPayment(bIsPayPal, false, serverPaymentMerchantLogin, false))
			{
				// we couldn't update the payment status
				QueueAlertEmail(order, 2);
			}

			// Worked cases: code 0 goes to the success branch. Code 10 with the paypal flag gives
			// PaypalOrderSubmitted. Code 103 with payment processing on fails with VerisignError
			// carrying the order number, plus an alert. Code 103 with payment processing off
			// passes ShouldOrderFail as false, so the order counts as a success and is queued with
			// status "X".
			if(order.VerisignResultCode != 0 && order.VerisignResultCode != 10 &&
                ShouldOrderFail(serverProcessPayments, order.VerisignResultCode))
			{
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.VerisignError, "<orderNumber>" + order.OrderNumber + "</orderNumber>");
                // -1 or 103=Error reading response from host, 104=Processor timeout
                if (
                    !(order.VerisignResultCode != -1 && 
                        order.VerisignResultCode != 103) || 
                    order.VerisignResultCode == 104
                    )
                    {
                        QueueAlertEmail(order, 1);
                    }
			}
			else
			{
				// A card order that ends with code 10 goes to the inner else and is treated as a
				// success.
				if(bIsPayPal && order.VerisignResultCode == 10)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.PaypalOrderSubmitted, BuildPaypalOrderResult(order));
				}
				else
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, BuildOrderConfirmationXML(order));
					// SetOrderToProcess receives the live token here, so the confirmation email
					// gets a freshly encrypted token link.
					SetOrderToProcess(order, accountToken);
				}
			}
		}

		/// <summary>
		/// Decides whether a result code other than 0 or 10 fails the order. With payment
		/// processing on, every such code fails. With it off, 102, 103 and 104 are let through and
		/// any other code fails: processPayments false with 102 returns false, and with 7 returns
		/// true.
		/// </summary>
		private bool ShouldOrderFail(bool processPayments, int verisignResultCode)
		{
			if(!processPayments)
				switch(verisignResultCode)
				{
					case 102:
					case 103:
					case 104:
						return false;
					default:
						return true;
				}
			else
				return true;
		}

		/// <summary>
		/// The email and the render job each sit in their own try. A failed email does not stop the
		/// render job, and neither failure reaches the caller beyond a log entry.
		/// </summary>
		private void SetOrderToProcess(VellevanOrder porder, AccountToken accountToken)
		{
			// Send Email
			try
			{
				QueueEmail(porder, accountToken);
			}
			catch(Exception err)
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
			}
				
			//Queue order rendering
			string orderStatus = (porder.VerisignResultCode == 0) ? "Q" : "X";

			try
			{
				DALRendererJob rendererJobDAL = new DALRendererJob();
				rendererJobDAL.QueueOrderRendererJob(porder.OrderNumber, orderStatus);
			}
			catch(Exception err)
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
			}
		}

		/// <summary>
		/// Loads the project the order items refer to and returns its owner account id through
		/// projectAccountID. The shared path needs both the project and the share record to load,
		/// and formats the owner Guid as "N", 32 hex digits without hyphens. The own-project path
		/// takes the id from the token. Any non-Success return is logged and thrown as
		/// ArgumentException.
		/// </summary>
		private LandaLin.Core.Schemas.UserProject.Project SetProjectData(AccountToken accountToken, string projectID, long shareVersion, ref string projectAccountID)
		{
			LandaLin.Core.Schemas.UserProject.Project project = null;

			DALUserProject userProjectDAL = new DALUserProject();
			ReturnCodes iReturn = ReturnCodes.GeneralError;
			if(shareVersion > 0)
			{
				project = userProjectDAL.GetUserProjectSharedXML(shareVersion, projectID, ref iReturn);
				
				if(iReturn == ReturnCodes.Success)
				{
					// This second lookup overwrites iReturn, so a failure here rejects the order
					// even though the project itself loaded.
					LandaLin.Core.Objects.UserProjectShared ups = userProjectDAL.GetUserProjectShared(shareVersion, out iReturn);
					if(iReturn == ReturnCodes.Success)
						projectAccountID = ups.UserID.ToString("N");
				}
			}
			else
			{
				project = userProjectDAL.GetUserProjectXML(accountToken, projectID, ref iReturn);
				if(iReturn == ReturnCodes.Success)
					projectAccountID = accountToken.token.accountID;
			}

			if(iReturn != ReturnCodes.Success)
			{
				Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order checkout: load project <" + projectID + "> returned " + iReturn.ToString(), 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Invalid Project");
			}

			return project;
		}

		/// <summary>
		/// Example: "12|5.00,34|10.00," gives {"12": "5.00", "34": "10.00"}. The trailing empty
		/// entry is skipped, and entries such as "7" or "1|2|3" are skipped because they don't
		/// split into exactly two parts. A repeated gift card id makes Hashtable.Add throw
		/// ArgumentException, which fails checkout. Amounts stay strings.
		/// </summary>
		private Hashtable GetGiftCardsUsed(string giftCardsUsed)
		{
			Hashtable htGiftCards = new Hashtable();

			// This argument is a list of gift cards separated by ','. Each one is (giftCardID|amount)
			// This needs to be broken into key-value pair in a HashTable
			if(giftCardsUsed != null)
			{
				string[] kvpGiftCards = giftCardsUsed.Split(','); 
				foreach(string giftCard in kvpGiftCards)
				{
					if(giftCard == string.Empty)
						continue;

					string[] kvp = giftCard.Split('|');
					if(kvp.Length == 2)
					{
						htGiftCards.Add(kvp[0], kvp[1]);
					}
				}				
			}

			return htGiftCards;
		}

		/// <summary>
		/// Builds the HTML confirmation email from the template file named by
		/// OrderConfirmationEmailTemplate, replacing %Name% placeholders in place, then queues it
		/// through UserEmail. Yearbook wording, images, links and BCC lists are used when any
		/// item's SKU passes SKUUtil.IsYearbook.
		/// </summary>
		private void QueueEmail(VellevanOrder porder, AccountToken accountToken)
		{
			StringBuilder sb = new StringBuilder(StringHelper.ReadAllText(Pilot.Access["OrderConfirmationEmailTemplate"]));
			// A single yearbook item is enough to switch the whole email to yearbook wording.
			bool bIsYearbook = porder.OrderItemList.Exists(delegate(VellevanOrderItem i) { return SKUUtil.IsYearbook(i.VellevanSKU); });

			sb.Replace("%CompanyShort%", bIsYearbook ? "Vellevan Yearbooks" : "Vellevan");
			sb.Replace("%HeaderImg%", bIsYearbook ? "yb_email_order_confirm_header_0413.jpg" : "Vellevan_order_confirmation.png");
			sb.Replace("%FirstName%", porder.BillToFirstName);
			sb.Replace("%LastName%", porder.BillToLastName);
			// Date and time come from the server clock at the moment the email is built, not from
			// the stored order.
			sb.Replace("%OrderDate%", DateTime.Now.ToLongDateString());
			sb.Replace("%OrderTime%", DateTime.Now.ToShortTimeString());
			sb.Replace("%OrderNumber%", porder.OrderNumber);
			sb.Replace("%EmailAddress%", porder.EmailAddress);

			// With a token, a copy stamped with the current time is encrypted and escaped with
			// Uri.EscapeDataString. This turns characters such as "+" and "/" into "%2B" and "%2F"
			// so the token survives inside a URL.
			if(accountToken != null)
			{
				DALAccount dalAccount = new DALAccount();
				AccountToken accountTokenEncrypted = new AccountToken();
				accountTokenEncrypted.token = new AccountTokenToken();
				accountTokenEncrypted.token.accountID = accountToken.token.accountID;
				accountTokenEncrypted.token.creationTimestamp = System.DateTime.Now;
				accountTokenEncrypted.token.installationID = accountToken.token.installationID;
				accountTokenEncrypted.token.ipAddress = accountToken.token.ipAddress;
				accountTokenEncrypted.token.password = accountToken.token.password;
				string encryptedToken = dalAccount.GetEncryptedToken(accountTokenEncrypted);
				// Url encode
				string encodeEncryptedToken = System.Uri.EscapeDataString(encryptedToken);
				sb.Replace("%Token%", encodeEncryptedToken);
			}
			else
				sb.Replace("%Token%", string.Empty);

			sb.Replace("%OrderHistoryBaseURL%", Pilot.Access["OrderHistoryBaseURL"]);
			sb.Replace("%CancelBaseURL%", Pilot.Access["CancelBaseURL"]);
			sb.Replace("%GuaranteeURL%", bIsYearbook ? "http://yearbooks.photobooks.example/satisfactionpolicy.php" : "http://www.photobooks.example/satisfaction-guarantee.html");
			sb.Replace("%OfferText%", Pilot.Access[bIsYearbook ? "OfferEmailTextYB" : "OfferEmailText"]);

			// Build items
			StringBuilder sbItems = new StringBuilder();
			// sbSubItems collects the item rows of the current recipient. It is flushed into the
			// recipient's nested table when the recipient changes and once more after the loop.
			StringBuilder sbSubItems = new StringBuilder();
			string sLastRecipient = string.Empty;

			sbItems.Append("<TABLE width=\"100%\" style=\"font-family: Arial; font-size: 2; color: #000000\">");
			// Header Row
			sbItems.Append("<TR bgcolor=\"#d1d5c9\">");
			sbItems.Append("<TD align=\"left\" width=\"30%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Recipient</font></TD>");
			sbItems.Append("<TD align=\"left\" width=\"37%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item</font></TD>");
			sbItems.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Quantity</font></TD>");
			sbItems.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item Price</font></TD>");
			sbItems.Append("<TD align=\"center\" width=\"11%\" valign=\"top\" bgcolor=\"#d1d5c9\"><font face=\"Arial\" size=\"2\" color=\"#000000\">Item Total</font></TD>");
			sbItems.Append("</TR>");

			//Sorted list of items
			VellevanOrderItem[] porderItemList = porder.AggregateOrderItemsByRecipientSKU();

			// Detail rows
			foreach(VellevanOrderItem item in porderItemList)
			{
				// A recipient is identified by name plus both address lines, so the same person at
				// two addresses forms two groups. Only consecutive items join a group, so the
				// grouping depends on the order of the aggregated list.
				string currentRecipient = item.ShipToFirstName + " " + item.ShipToLastName + item.ShipToAddress1 + item.ShipToAddress2;
				if(sLastRecipient != currentRecipient)
				{
					// Before the first recipient there is no open group to close.
					if(sLastRecipient != string.Empty)
					{
						sbItems.Append(sbSubItems.ToString());
						sbItems.Append("</TABLE></TD></TR>");
						sbSubItems = new StringBuilder();
					}

					sLastRecipient = currentRecipient;

					sbItems.Append("<TR>");
						sbItems.Append("<TD align=\"left\" valign=\"top\" style=\"width: 30%\">"); 
							sbItems.Append("<font face=\"Arial\" size=\"2\" color=\"#000000\">" + item.ShipToFirstName + " " + item.ShipToLastName + "</font>"); 
							sbItems.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + item.ShipToAddress1 + " " + item.ShipToAddress2 + "</font></p>");
							sbItems.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 0px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + item.ShipToCity + " " + item.ShipToState + " " + item.ShipToZip + "</font></p>");
							sbItems.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + item.ShipToCountry + "</font></p>");
							sbItems.Append("<p style=\"MARGIN-TOP: 1px; MARGIN-BOTTOM: 3px\"> <font face=\"Arial\" size=\"2\" color=\"#000000\">" + item.ShippingMethod + "</font></p>");
						sbItems.Append("</TD>");
						// Opens the nested item table that is closed when the next recipient
						// starts, or after the loop.
						sbItems.Append("<TD width=\"70%\" valign=\"top\" colspan=\"4\"><TABLE width=\"100%\">");
				}

						sbSubItems.Append("<TR>");
						sbSubItems.Append("<TD align=\"left\" valign=\"top\" style=\"width: 55%;\"><font face=\"Arial\" size=\"2\" color=\"#000000\">" + HttpUtility.HtmlEncode(item.ProjectTitleDisplay) + " (" + item.ProductDescription + ")</font></TD>");
						sbSubItems.Append("<TD align=\"center\" valign=\"top\" style=\"width: 15%;\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">" + item.OrderQuantity.ToString()  + "</FONT></TD>");
						// Prices are rounded to two places and formatted "F2", so 12.5 shows as
						// "$12.50".
						sbSubItems.Append("<TD align=\"right\" valign=\"top\" style=\"width: 15%;\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">$" + Math.Round(item.GetItemPrice(), 2).ToString("F2")  + "</FONT></TD>");
						sbSubItems.Append("<TD align=\"right\" valign=\"top\" style=\"height: 15%\"><FONT face=\"arial\" color=\"#000000\" size=\"2\">$" + Math.Round(item.ItemTotal, 2).ToString("F2")  + "</FONT></TD>");
						sbSubItems.Append("</TR>");

			}

			// Flush last items
			sbItems.Append(sbSubItems.ToString());
			// Closes the last recipient's nested table and row. The next line closes the outer
			// table.
			sbItems.Append("</TABLE></TD></TR>");
			sbItems.Append("</TABLE>");

			sb.Replace("%LineItems%", sbItems.ToString());
			// Totals use the "0.00" format, so 7 becomes "7.00".
			sb.Replace("%OrderSubTotal%", porder.GetSubTotal().ToString("0.00"));
			sb.Replace("%ShippingTotal%", porder.ShippingTotal.ToString("0.00"));
			// The tax figure adds taxes and the international surcharge, matching the
			// "Tax/Intl.charges" label set below.
			sb.Replace("%TaxTotal%", (porder.TaxesTotal + porder.InternationalSurchargeTotal).ToString("0.00"));
			sb.Replace("%DiscountLabel%", "Discounts");
			sb.Replace("%TaxLabel%", "Tax/Intl.charges");
			sb.Replace("%CouponDiscount%", porder.CouponDiscount.ToString("0.00"));
			sb.Replace("%PicabucksAmount%", porder.PicabucksAmount.ToString("0.00"));
			sb.Replace("%GiftCardAmount%", porder.GiftCardAmount.ToString("0.00"));
			sb.Replace("%OrderTotal%", porder.OrderTotal.ToString("0.00"));


			sb.Replace("%Company%", bIsYearbook ? "Vellevan Yearbooks" : "Vellevan Corporation");


			// Get email configuration based on the account brand
			Account account = new Account();
			// The account is loaded by the order's AccountID in "N" format so its brand can choose
			// the sender address.
			account.GetAccountByID(porder.AccountID.ToString("N"));
			
			// This is a two-step lookup. GetPilotKey returns a key name, and Pilot.Access with
			// that key gives the from address.
			string sEmailAccess = account.GetPilotKey("supportEmail", account.brandID);
			
			LandaLin.Core.Objects.UserEmail uemail = new LandaLin.Core.Objects.UserEmail();
			uemail.accountID		= porder.AccountID;
			uemail.bodyText			= sb.ToString();
			uemail.creationTimestamp= System.DateTime.Now;
			uemail.fromAddress		= Pilot.Access[sEmailAccess];
			uemail.htmlBody			= true;
			uemail.subject			= Pilot.Access["OrderConfirmationEmailSubject"];
			uemail.toAddresses		= porder.EmailAddress;

            string sCSP, sPICSP;
            porder.GetDealerInfoByOrderNumber(out sCSP, out sPICSP);

            string brandEmail = Pilot.Access["YearbookBCCEmail"];

            // A BrandID of 1 replaces the yearbook BCC address with CSPConfirmationsEmail. No
            // brand, or any other brand, keeps YearbookBCCEmail.
            if (porder.BrandID.HasValue)
            { 
                if(porder.BrandID.Value == 1){brandEmail = Pilot.Access[ "CSPConfirmationsEmail"];}
            }
                
        

			// Yearbook orders BCC two addresses joined with ";". Other orders BCC the single
			// BCCEmail setting.
			uemail.bccAddresses		= bIsYearbook ? string.Join(";", new string[] {brandEmail, Pilot.Access["SalesDirectorEmail"]}) : Pilot.Access["BCCEmail"];

			uemail.emailType		= "orderconf";

			uemail.QueueEmail(null, null);

		}

		/// <summary>
		/// Writes an accounting alert. Reason 1 covers the no-response result codes, reason 2 a
		/// failed payment status update, and any other number gets generic text. With
		/// SpecifiedPickupDirectory, SmtpClient writes the message as a file into
		/// mailPickupDirectory instead of connecting to the named host.
		/// </summary>
		private void QueueAlertEmail(VellevanOrder porder, int reason)
		{
			StringBuilder sb = new StringBuilder();
			switch (reason)
			{
				case 1:
					sb.Append("PayPal result code 103/104 (error reading response from host or processor timeout) received or exception encountered for order ");
					break;
				case 2:
					sb.Append("Failed updating Payment result / gift cards balance ");
					break;
				default:
					sb.Append("Unknown reason:  " + reason + " or exception encountered for order ");
					break;
			}
			sb.Append(porder.OrderNumber);
			sb.Append(" submitted by user ");
			sb.Append(porder.EmailAddress);
			sb.Append(". The user may or may not have been charged.");

			// Send it
			MailMessage message = new MailMessage(Pilot.Access["BugSubmitEmail"], 
				Pilot.Access["AccountingEmail"], "Notification: Possible Duplicate Charge", sb.ToString());
			SmtpClient smtpClient = new SmtpClient(Pilot.Access["SMTPMachineName"]);
			smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
			smtpClient.PickupDirectoryLocation = Pilot.Access["mailPickupDirectory"];
			smtpClient.Send(message);		
		}

		
		/// <summary>
		/// The PayPal URL is wrapped in CDATA so characters such as "&amp;" in its query string
		/// need no XML escaping.
		/// </summary>
		private string BuildPaypalOrderResult(VellevanOrder porder)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<Order>");
			sb.Append("<orderNumber>" + porder.OrderNumber + "</orderNumber>");
			sb.Append("<paypalURL><![CDATA[" + porder.PayPalURL + "]]></paypalURL>");
			sb.Append("</Order>");
			return sb.ToString();
		}
		/// <summary>
		/// Order XML for the client. Card fields are filled only when CCMaskedNumber is longer than
		/// 10 characters: "xxxx-xxxx-xxxx-5678" (19) qualifies, while "N/A" (3) and "Paypal" (6)
		/// give empty elements.
		/// </summary>
		private string BuildOrderConfirmationXML(VellevanOrder porder)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<Order>");
			sb.Append("<orderNumber>" + porder.OrderNumber + "</orderNumber>");
			if(porder.CCMaskedNumber.Length > 10)
			{
				sb.Append("<ccNumber>" + porder.CCMaskedNumber + "</ccNumber>");
				sb.Append("<ccYear>" + porder.CCExpYear.ToString() + "</ccYear>");
				sb.Append("<ccMonth>" + porder.CCExpMonth.ToString() + "</ccMonth>");
			}
			else
			{
				sb.Append("<ccNumber></ccNumber>");
				sb.Append("<ccYear></ccYear>");
				sb.Append("<ccMonth></ccMonth>");
			}

			sb.Append("<billFName>" + porder.BillToFirstName + "</billFName>");
			sb.Append("<billLName>" + porder.BillToLastName + "</billLName>");
			sb.Append("<billAddr1>" + porder.BillToAddress1 + "</billAddr1>");
			sb.Append("<billAddr2>" + porder.BillToAddress2 + "</billAddr2>");
			sb.Append("<billCity>" + porder.BillToCity + "</billCity>");
			sb.Append("<billState>" + porder.BillToState + "</billState>");
			sb.Append("<billZip>" + porder.BillToZip + "</billZip>");
			sb.Append("<billCountry>" + porder.BillToCountry + "</billCountry>");
			sb.Append("<Recipients>");

			// Uses the same consecutive recipient grouping as the email. The closing tags after
			// the loop end the group opened for the last item.
			VellevanOrderItem[] porderItemList = porder.AggregateOrderItemsByRecipientSKU();

			string sLastRecipient = string.Empty;

			foreach(VellevanOrderItem item in porderItemList)
			{
				string currentRecipient = item.ShipToFirstName + " " + item.ShipToLastName + item.ShipToAddress1 + item.ShipToAddress2;
				if(sLastRecipient != currentRecipient)
				{
					if(sLastRecipient != string.Empty)
					{
						sb.Append("</Items></Recipient>");
					}
					sLastRecipient = currentRecipient;

					sb.Append("<Recipient><id>" + item.ShipToFirstName + " " + item.ShipToLastName + "</id><address1>" + item.ShipToAddress1 + "</address1>");
					sb.Append("<address2>" + item.ShipToAddress2 + "</address2>");
					sb.Append("<city>" + item.ShipToCity + "</city>");
					sb.Append("<state>" + item.ShipToState + "</state>");
					sb.Append("<zip>" + item.ShipToZip + "</zip>");
					sb.Append("<country>" + item.ShipToCountry + "</country>");
					sb.Append("<Items>");
				}

				sb.Append("<Item><itemQuantity>" + item.OrderQuantity.ToString() + "</itemQuantity>");
				sb.Append("<itemSKU>" + item.VellevanSKU + "</itemSKU>");
				// Amounts use ToString with no format, so 12.5 prints "12.5" and 12 prints "12",
				// with the decimal separator of the current culture, unlike the email's fixed two
				// decimals.
				sb.Append("<itemBasePrice>" + Math.Round(item.BasePrice, 2).ToString() + "</itemBasePrice>");
				sb.Append("<itemShipping>" + Math.Round(item.ItemShipping, 2).ToString() + "</itemShipping>");
				// The item tax includes the international surcharge, mirroring orderTax below.
				sb.Append("<itemTax>" + Math.Round(item.ItemTax + item.ItemInternationalSurcharge, 2).ToString() + "</itemTax>");
				sb.Append("<itemTotal>" + Math.Round(item.ItemTotal, 2).ToString() + "</itemTotal>");
				sb.Append("<itemDescription>" + XMLEncode.EncodeNonAllowedXMLChars(item.ProductDescription) + "</itemDescription>");
				sb.Append("<itemTitle>" + XMLEncode.EncodeNonAllowedXMLChars(item.ProjectTitle) + "</itemTitle>");
				sb.Append("</Item>");
			}

			// End Last recipient
			sb.Append("</Items></Recipient>");

			sb.Append("</Recipients>");
			sb.Append("<orderSubTotal>" + Math.Round(porder.GetSubTotal(), 2).ToString() + "</orderSubTotal>");
			sb.Append("<orderTotal>" + Math.Round(porder.OrderTotal, 2).ToString() + "</orderTotal>");
			sb.Append("<orderShipping>" + Math.Round(porder.ShippingTotal, 2).ToString() + "</orderShipping>");
			sb.Append("<orderTax>" + Math.Round((porder.TaxesTotal + porder.InternationalSurchargeTotal), 2).ToString() + "</orderTax>");
			sb.Append("<orderDiscount>" + Math.Round(porder.CouponDiscount, 2).ToString() + "</orderDiscount>");
			sb.Append("<orderGiftCard>" + Math.Round(porder.GiftCardAmount, 2).ToString() + "</orderGiftCard>");
			sb.Append("<orderPicabucks>" + Math.Round(porder.PicabucksAmount, 2).ToString() + "</orderPicabucks>");
			sb.Append("<orderUsedIDD>" + porder.UsedIDD.ToString() + "</orderUsedIDD>");
			sb.Append("<orderUsedEDD>" + porder.UsedEDD.ToString() + "</orderUsedEDD>");
			sb.Append("</Order>");
			return sb.ToString();
		}

		/// <summary>
		/// Copies a saved billing address onto the order. An id that can't be read for this account
		/// as a Billing address is logged under this method's name and thrown as ArgumentException.
		/// </summary>
		private void SetBilling(string accountID, int id, VellevanOrder porder)
		{
			AccountAddress address = new AccountAddress();

			if(!address.GetAddressByID(accountID, id, AccountAddress.AddressType.Billing))
			{
				Logger.SystemEventLog.WriteMessage(new StackFrame().GetMethod().Name, "Couldn't read billing id <" + id.ToString() + "> for account <" + accountID + ">", 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Invalid billingID");
			}

			porder.BillToAddress1 = address.Address;
			porder.BillToAddress2 = address.Address2;
			porder.BillToCity = address.City;
			porder.BillToState = address.State;
			porder.BillToZip = address.ZipCode;
			porder.BillToCountry = address.CountryISOCode;
			porder.BillToFirstName = address.FirstName;
			porder.BillToLastName = address.LastName;
			porder.BillToPhone = address.Phone;
		}

		/// <summary>
		/// For card payments, loads the saved card and decrypts its number onto the order. A card
		/// that can't be read does not throw; it sets "N/A" and zero expiry, which the charge step
		/// then receives. PayPal orders get "Paypal" markers, and the id is not used.
		/// </summary>
		private void SetPayment(string accountID, int id, VellevanOrder porder, bool paypalPayment)
		{
			if(!paypalPayment)
			{
				AccountPayment payment = new AccountPayment();

				if(!payment.GetAccountPayment(accountID, id))
				{
					Logger.SystemEventLog.WriteMessage(new StackFrame().GetMethod().Name, "Couldn't read payment id <" + id.ToString() + "> for account <" + accountID + ">", 
						EventLogEntryType.Warning, 4097);

					porder.CCExpMonth = 0;
					porder.CCExpYear = 0;
					porder.CCNumber = "N/A";
					porder.CCMaskedNumber = "N/A";
				}
				else
				{
					porder.CCExpMonth = (int)payment.ExpiresMonth;
					porder.CCExpYear = (int)payment.ExpiresYear;
					porder.CCNumber = VellevanEncryptionModule.processField("LandaLin.Payment", "CreditCard", payment.CreditCardNumber,
						VellevanEncryptionModule.Operations.decrypt);

					porder.CCMaskedNumber = payment.CreditCardLabel;
				}
			}
			else
			{
				porder.CCExpMonth = 0;
				porder.CCExpYear = 0;
				porder.CCNumber = "Paypal";
				porder.CCMaskedNumber = "Paypal";

			}
		}

		/// <summary>
		/// Copies a saved shipping address onto an item. A non-numeric label throws FormatException
		/// from int.Parse before any lookup, while an unknown label throws ArgumentException after
		/// logging.
		/// </summary>
		private void SetShipping(string accountID, string label, VellevanOrderItem pitem)
		{
			AccountAddress address = new AccountAddress();
			if(!address.GetAddressByID(accountID, int.Parse(label), AccountAddress.AddressType.Shipping))
			{
				Logger.SystemEventLog.WriteMessage(new StackFrame().GetMethod().Name, "Couldn't read shipping label <" + label + "> for account <" + accountID + ">", 
					EventLogEntryType.Warning, 4097);
				throw new ArgumentException("Invalid shippingID");
			}

			pitem.ShipToAddress1 = address.Address;
			pitem.ShipToAddress2 = address.Address2;
			pitem.ShipToCity = address.City;
			pitem.ShipToState = address.State;
			pitem.ShipToZip = address.ZipCode;
			pitem.ShipToCountry = address.CountryISOCode;
			pitem.ShipToFirstName = address.FirstName;
			pitem.ShipToLastName = address.LastName;
			pitem.ShipToPhone = address.Phone;
		}


		/// <summary>
		/// Validates zip code and phone for the country and rejects with an ErrorDescription when
		/// either fails. It then cleans the text fields, sets the account from the token and saves.
		/// It returns true only after a successful save, with a reply carrying the labelID and an
		/// isPOBox flag of "1" or "0".
		/// </summary>
		private bool AddUpdateAccountAddress(AccountToken accountTokenUnEncrypted, AccountAddress address, bool bCreate, int editingMode, ref string resultXML)
		{
			try
			{
				// Validate Zip Code
				string sError = string.Empty;
				string sErrorTotal = string.Empty;

				sError = AddressValidators.ZipCodeValidator(address.CountryISOCode, address.ZipCode);
				// A validator returns null when the value passes. Both messages are appended to
				// sErrorTotal with no separator between them.
				if(sError != null)
				{
					sErrorTotal += sError;
				}

				// Validate Phone and Fax Numbers
				sError = AddressValidators.PhoneFaxValidator(address.CountryISOCode, address.Phone);
				if(sError != null)
				{
					sErrorTotal += sError;
				}

				if(sErrorTotal != string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "<ErrorDescription>" + sErrorTotal + "</ErrorDescription>");
					return false;
				}

				// The account id comes from the token, never from request parameters.
				address.accountID = accountTokenUnEncrypted.token.accountID;
				address.Title = AddressValidators.RemoveBad(address.Title);
				address.FirstName = AddressValidators.RemoveBad(address.FirstName);
				address.LastName = AddressValidators.RemoveBad(address.LastName);
				address.Address = AddressValidators.RemoveBad(address.Address);
				address.Address2 = AddressValidators.RemoveBad(address.Address2);
				address.City = AddressValidators.RemoveBad(address.City);
				address.State = AddressValidators.RemoveBad(address.State);
				// The zip code is cleaned with the phone cleaner, not the text cleaner used for
				// the other fields.
				address.ZipCode = AddressValidators.RemoveBadPhone(address.ZipCode);
				address.Phone = AddressValidators.RemoveBadPhone(address.Phone);

				if(!address.SaveAccountAddress(bCreate, editingMode))
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "<ErrorDescription>Error Adding Record</ErrorDescription>");
					return false;
				}

				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, "<labelID>" 
					+ address.ID.ToString() + "</labelID><isPOBox>" + (address.IsPOBox ? "1" : "0") + "</isPOBox>");

				return true;
			}
			catch (System.Exception err)
			{
				// ThreadAbortException is not logged. Every exception is rethrown with its stack,
				// so case 4's catch logs it again and answers GeneralError.
				if(err.GetType() != typeof(System.Threading.ThreadAbortException))
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
				}
				throw;
			}
		}

		/// <summary>
		/// Saves a payment option and answers Success with the option's ID as it stands after
		/// SavePaymentMethod. Exceptions are logged, except ThreadAbortException, and rethrown to
		/// the calling case.
		/// </summary>
		private void AddUpdatePaymentOption(AccountToken accountTokenUnEncrypted, AccountPayment paymentOption, bool bCreate, ref string resultXML)
		{
			try
			{
				string sError = string.Empty;
				string sErrorTotal = string.Empty;
				
				if(sErrorTotal != string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "<ErrorDescription>" + sErrorTotal + "</ErrorDescription>");
					return;
				}
								
				// A false result from SavePaymentMethod gives the same "Error Adding Record"
				// description for both creates and updates.
				if (!(paymentOption.SavePaymentMethod(bCreate)))
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, "<ErrorDescription>Error Adding Record</ErrorDescription>");
					return;
				}
				
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, "<id>" + paymentOption.ID.ToString() + "</id>");
				return;
			}
			catch (System.Exception err)
			{
				// This matches AddUpdateAccountAddress: the exception is logged here unless it is
				// a ThreadAbortException, then rethrown for the case's own catch.
				if(err.GetType() != typeof(System.Threading.ThreadAbortException))
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", (new StackFrame().GetMethod().Name), err);
				}
				throw;
			}
		}

	}
}
