using System;
using LandaLin.Core.DataAccessServices;
using System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web.UI.WebControls;
using LandaLin.Core.Utility;
using LandaLin.Core.Objects;
using LandaLin.Core;
using LandaLin.Core.Logger;
using System.Runtime.InteropServices;

namespace Server.Web {
	/// <summary>
	///		Summary description for Address.
	/// </summary>
	public class Address : System.Web.UI.Page {
		protected System.Web.UI.WebControls.Label lblPreferredShipping;
		protected System.Web.UI.WebControls.DropDownList ddlShipMethod;
		protected System.Web.UI.WebControls.Image Image5;
		protected System.Web.UI.WebControls.Image Image4;
		protected System.Web.UI.WebControls.Image Image3;
		private int _mode = 0;
		private int _labelID;
		private int _first = 0;
		private System.Guid _installationID;
		private AccountToken accountTokenUnEncrypted = null;

		protected System.Web.UI.HtmlControls.HtmlForm AddressForm;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblSubHeading;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblSubHeadingMessage;
		protected System.Web.UI.WebControls.TextBox txtLabel;
		protected System.Web.UI.HtmlControls.HtmlInputHidden labelID;
		protected System.Web.UI.HtmlControls.HtmlImage btnDelete;
		protected System.Web.UI.HtmlControls.HtmlSelect Ecom_ShipTo_Postal_Name_Prefix;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Name_First;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Name_Last;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Street_Line1;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_Street_Line2;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_City;
		protected System.Web.UI.WebControls.DropDownList ddlCountry;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Ecom_ShipTo_Postal_StateProvDiv;
		protected System.Web.UI.WebControls.DropDownList Ecom_ShipTo_Postal_StateProv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Ecom_ShipTo_Postal_StateProvTextDiv;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_StateProvText;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Postal_PostalCode;
		protected System.Web.UI.WebControls.TextBox Ecom_ShipTo_Telecom_Phone_Number;
		protected System.Web.UI.WebControls.CheckBox chkboxDefaultAddress;
		protected System.Web.UI.WebControls.CheckBox checkBillingShipping;
		protected System.Web.UI.HtmlControls.HtmlGenericControl paymentInfoDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lblCCHeading;
		protected System.Web.UI.HtmlControls.HtmlInputText cardNumber;
		protected System.Web.UI.HtmlControls.HtmlInputText cardSecurityCode;
		protected System.Web.UI.HtmlControls.HtmlSelect expiresMonth;
		protected System.Web.UI.HtmlControls.HtmlSelect expiresYear;
		protected System.Web.UI.HtmlControls.HtmlGenericControl btnOKDiv;
		protected System.Web.UI.HtmlControls.HtmlImage btnOK;
		protected System.Web.UI.HtmlControls.HtmlGenericControl btnBackDiv;
		protected System.Web.UI.HtmlControls.HtmlImage btnBack;
		protected System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimerDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl cardDisclaimer;

		// Needed for performance monitoring
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);
		
		/// <summary>
		/// Runs IsValidPostFormat first because setFields reads _labelID, _mode, _first and the
		/// decrypted token that it sets. Server.Transfer ends the request, so setFields never runs
		/// after a failed check.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e) {
			// Call to start performance tracking
			long startTicks = 0;
			long endTicks = 0;

			try{
				//Performance Monitoring
				QueryPerformanceCounter(ref startTicks);
				MonitoringClass monitoringClass = new MonitoringClass();
				monitoringClass.AddressPageCall();

				//Validate security
				if(!IsValidPostFormat()){
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", EventLogEntryType.Warning);
					Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
				}

				// This handler is attached only after validation, so errors raised before this
				// line never reach Address_Error.
				this.Error += new EventHandler(this.Address_Error);
				this.ErrorPage = (string)Core.Helpers.ServerDataCache.Instance.AppValues["ErrorPageURL"];

				// Load address (a postback keeps the lists and the typed values)
				if(!IsPostBack)
					setFields();

				//re-set focus on first name after postback
				Ecom_ShipTo_Postal_Name_First.Focus();

				//Performance Monitoring
				monitoringClass.AddressPageSuccessCall();
				QueryPerformanceCounter(ref endTicks);
				monitoringClass.AddressPageResponseTime(endTicks - startTicks);
			}
			catch(Exception ex){
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new StackFrame().GetMethod().Name, ex);
				throw;
			}
		}

		///<summary>
		///This routine is fired when any unhandled exceptions occur on this page
		///</summary>
		private void Address_Error(object sender, System.EventArgs e)
		{
			//get the last error that occurred
			Exception lastError = Server.GetLastError();

			//clear the error from Context so the Error property
			//is not cleared when this method finishes
			Context.ClearError();

			//handle the exception
			String exceptionString = lastError.Message;     

			// Server.Transfer ends the request by throwing ThreadAbortException, which is rethrown
			// so the transfer completes. Any other failure while logging or transferring is
			// dropped.
			try
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, lastError);
				// The message is URL-encoded so it stays a single query value.
				Server.Transfer("ErrorPage.aspx?msg=" + Server.UrlEncode(exceptionString));
			}
			catch (System.Threading.ThreadAbortException t)
			{
				// ignore the ThreadAbortException since it's called from Server.Transfer and there's no need to log it.
				throw;
			}
			catch (Exception ex)
			{
				// ignore any other exceptions we run into, since there's not much we can do
			}
		}

		//This routine sets all the fields on the form based on the products specified
		private void setFields() {
			try {
				//Fill the information for the address	
				AccountAddress address = new AccountAddress();
				bool isAddNewAddress = true;

				//Load the specific address
				if(_labelID > 0) {
					// A positive _labelID means edit. A missing or unparsable id gives -1, which
					// means add. _mode 0 is shipping and any other value is billing.
					address.GetAddressByID(accountTokenUnEncrypted.token.accountID, _labelID,
						_mode == 0 ? AccountAddress.AddressType.Shipping : AccountAddress.AddressType.Billing);
					lblSubHeading.InnerHtml = _mode == 0 ? "Edit Shipping Address" : "Edit Billing Address";
					paymentInfoDiv.Visible = false;
					paymentInfoDiv.InnerHtml = "";
					btnDelete.Visible = true;
					cardDisclaimer.Visible = false;
					isAddNewAddress = false;
				} else {
					if(_mode == 0) {
						lblSubHeading.InnerHtml = "Add Shipping Address";
						paymentInfoDiv.Visible = false;
						paymentInfoDiv.InnerHtml = "";
						cardDisclaimer.Visible = false;
					} else {
						lblSubHeading.InnerHtml = "Add Billing Address";

						//Fill dates for credit card expiration year
						for (int i=DateTime.Today.Year; i<DateTime.Today.Year+10; i++) {
							ListItem year = new ListItem(i.ToString(), i.ToString());
							expiresYear.Items.Add(year);
						}

						//Set the calendar month to todays' month
						expiresMonth.SelectedIndex = DateTime.Today.Month - 1;

						//Hide the CC panel if in shopping cart
						if(_first != 1) {
							paymentInfoDiv.Visible = false;
							cardDisclaimer.Visible = false;
							paymentInfoDiv.InnerHtml = "";
						}
					}

					//Hide the delete button for new addresses
					btnDelete.Visible = false;

					//Check the Also make this my billing address checkbox
					checkBillingShipping.Checked = true;

					if (_first == 1) {
						//Set some default text for first time address book users
						btnOK.Src = "images/continue.jpg";
						btnBackDiv.Visible = false;
						//Display a message if the user is on the My Account screen
						if (_mode == 0) {
							lblSubHeading.InnerHtml = "Welcome! Get started by entering a shipping address.";
							lblSubHeadingMessage.InnerHtml = "<br />Once you've entered a shipping address below, you will proceed to the order page where you can customize your order.";
						}
					}
				}

				//Set the defaults for credit card stuff
				labelID.Value = _labelID.ToString();
				if(_mode == 0)
					checkBillingShipping.Text = "Also make this my billing address";
				else {
					//Hide shipping checkbox in case of billing address book
					checkBillingShipping.Text = "Also make this my shipping address";
					checkBillingShipping.Visible = false;
				}



				//Fill in the countries DDL
				DALCountry country = new DALCountry();
				ArrayList countries = country.GetAvailableCountries();
				String iso = null;
				String value = null;
				int index = 0;
				// Each entry is "ISO:Name". An entry without ':' throws here, and any text after a
				// second ':' is dropped. If no ISO code matches the address, index stays 0 and the
				// first country is selected.
				foreach(object c in countries) {
					String[] s = Regex.Split((string) c, @":");
					iso = s[0];
					if(address.CountryISOCode == iso)
						index = ddlCountry.Items.Count;
					value = s[1];
					ddlCountry.Items.Add(new ListItem(value, iso));
				}
			
				//Set the country to the first list value
				ddlCountry.SelectedIndex = index;

				//Fill label
				txtLabel.Text = address.FirstName+" "+address.LastName;

				if(!isAddNewAddress) {
					txtLabel.ReadOnly = true;	//Prevent changing Label

					//Set the member name variables that will be prepopulated as fields
					Ecom_ShipTo_Postal_Name_Prefix.SelectedIndex = 0;

					// There is no break, so the last matching prefix wins. If no prefix matches,
					// index 0 is kept.
					for(int i = 0; i < Ecom_ShipTo_Postal_Name_Prefix.Items.Count; i++) {
						if(Ecom_ShipTo_Postal_Name_Prefix.Items[i].Value == address.Title)
							Ecom_ShipTo_Postal_Name_Prefix.SelectedIndex = i;
					}
						
					Ecom_ShipTo_Postal_Name_First.Text = address.FirstName;
					Ecom_ShipTo_Postal_Name_Last.Text = address.LastName;
					Ecom_ShipTo_Postal_Street_Line1.Text = address.Address;
					Ecom_ShipTo_Postal_Street_Line2.Text = address.Address2;
					Ecom_ShipTo_Postal_City.Text = address.City;
					Ecom_ShipTo_Postal_PostalCode.Text = address.ZipCode;
					Ecom_ShipTo_Telecom_Phone_Number.Text = address.Phone;
					this.chkboxDefaultAddress.Checked = _mode == 0 ? address.IsDefaultShipping : address.IsDefaultBilling;

					// Checked only when the address is both billing and shipping.
					this.checkBillingShipping.Checked = (address.Billing && address.Shipping);
				} else {
					// This overrides the earlier Checked = true, so a new address that is not a
					// first-time entry starts unchecked.
					this.checkBillingShipping.Checked = _first == 1 ? true : false;
				 }


				//Set the list of states based on the selected country
				Ecom_ShipTo_Postal_StateProv.Items.Clear();

				ArrayList states = country.GetAvailableStates(ddlCountry.SelectedItem.Value, false);
				// A leading "*" means the country's state is free text. Otherwise a blank first
				// item keeps any real state from being preselected. The list must not be empty,
				// because Items[0] is read below.
				if (states.Count > 0 && states[0].ToString() != "*") {
                    //Give the first option a blank value
                    Ecom_ShipTo_Postal_StateProv.Items.Add("");
                }
				for(int i=0; i<states.Count; i++) {
					Ecom_ShipTo_Postal_StateProv.Items.Add(states[i].ToString());
				}

				// The first item decides which of the two state inputs is hidden.
				if(AddressValidators.StatesNotValidated(Ecom_ShipTo_Postal_StateProv.Items[0].Value)) {
					Ecom_ShipTo_Postal_StateProvText.Text = address.State;
					Ecom_ShipTo_Postal_StateProvDiv.Attributes["style"] = "display:none";
				} else {
					Ecom_ShipTo_Postal_StateProvTextDiv.Attributes["style"] = "display:none";
					// For a state not in the list, the setter throws ArgumentOutOfRangeException,
					// which the catch below logs and rethrows.
					Ecom_ShipTo_Postal_StateProv.SelectedValue = address.State;
				}

			}
			catch(Exception ex) {
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex);
				throw;
			}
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

		//Validates the post format
		private bool IsValidPostFormat()
		{
			// Sets _labelID, _installationID, _mode, _first and the token. Any parse failure,
			// including a missing installationID or mode, returns false.
			try {
				// handle performance test tool - doesn't pass userlabelid
				try {
					// A missing or non-numeric id becomes -1, which setFields treats as adding a
					// new address.
					_labelID = Int32.Parse(Request["id"]);
				}
				catch (Exception e)	{
					_labelID = -1;
				}

				_installationID = new Guid(Request.Params["installationID"]);
				_mode = int.Parse(Request.Params["mode"]);
				// A missing or empty isFirst counts as not first; any other value must parse as an
				// int.
				if(!string.IsNullOrEmpty(Request.Params["isFirst"]))
					_first = int.Parse(Request.Params["isFirst"]);
				else
					_first = 0;

				accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);

				if (accountTokenUnEncrypted == null) {
					return false;
				}

				// The token must belong to the installation named in the request. The comparison
				// uses the "N" format, which is 32 hex digits with no hyphens.
				if(accountTokenUnEncrypted.token.installationID != _installationID.ToString("N")) {
					return false;
				}


				return true;
			}
			catch (Exception e)
			{
				try {
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, e);
				}
				catch {
				}
				return false;
			}
		}

		protected void Ecom_ShipTo_Postal_StateProv_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}
	}
}
