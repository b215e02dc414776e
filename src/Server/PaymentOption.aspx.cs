/*
 * Renders the payment-card form for an account. Page_Load validates the request through
 * IsValidPostFormat, which stores the label, first-time flag, installation ID and decrypted token
 * in fields. setFields then uses those fields to fill the expiry lists and, for an existing label,
 * the stored card details. Invalid input transfers to the error page, and Page_Load logs any
 * exception, including ones that setFields logs and rethrows.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using LandaLin.Core.Utility;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core;
using LandaLin.Core.Objects;
using LandaLin.Core.Helpers;
namespace Server.Web
{
    public partial class PaymentOption : System.Web.UI.Page
    {
		private AccountToken accountTokenUnEncrypted = null;
		private int _label;
        private int _first;
        private System.Guid _installationID;

        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        protected void Page_Load(object sender, EventArgs e)
        {
			long count1 = 0;
			long count2 = 0;
			try
			{
				QueryPerformanceCounter(ref count1);
				LandaLin.Core.MonitoringClass monitor = new LandaLin.Core.MonitoringClass();
				monitor.AccountPaymentOptionCall();
				if(!this.IsValidPostFormat())
				{
					LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", System.Diagnostics.EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, 0);
					this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
				}
				this.ErrorPage = (string)Core.Helpers.ServerDataCache.Instance.AppValues["ErrorPageURL"];
				this.setFields();
				monitor.AccountPaymentOptionSuccessCall();
				QueryPerformanceCounter(ref count2);
				monitor.AccountPaymentOptionResponseTime(count2-count1);
			}
			catch(Exception ex)
			{
				LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex, LogEvent.VellevanServerError, 0);
			}
        }

        private void setFields()
        {
			try
			{
				LandaLin.Core.Objects.AccountPayment ap = new LandaLin.Core.Objects.AccountPayment();
				// Offers the current year and the nine years after it.
				for (int i = DateTime.Today.Year; i < DateTime.Today.Year + 10; i++)
				{
					ListItem li = new ListItem(i.ToString(),i.ToString());
					this.expiresYear.Items.Add(li);
				}
				// Month is 1-based and the index 0-based, so March selects index 2.
				this.expiresMonth.SelectedIndex = DateTime.Today.Month - 1;

				// -1 means no label was given, so the form stays blank apart from the date
				// defaults.
				if(this._label != -1)
				{
					if(ap.GetAccountPayment(this.accountTokenUnEncrypted.token.accountID, _label))
					{
						this.cardNumber.Value = ap.CreditCardLabel;
						try
						{
							// A stored month outside the list's range falls back to the first
							// entry.
							this.expiresMonth.SelectedIndex = ap.ExpiresMonth - 1;
						}
						catch(ArgumentOutOfRangeException)
						{
							this.expiresMonth.SelectedIndex = 0;
						}
						// The stored year is selected only if it is among the ten offered years;
						// an older expiry falls back to the first entry, the current year.
						ListItem li = this.expiresYear.Items.FindByText(ap.ExpiresYear.ToString());
						if(li != null)
							this.expiresYear.SelectedIndex = this.expiresYear.Items.IndexOf(li);
						else
							this.expiresYear.SelectedIndex = 0;
					}
				}
				// isFirst=1 shows the continue image and hides the back button; any other value
				// hides the card disclaimer instead.
				if (this._first == 1)
				{
					btnOK.Src = "images/continue.jpg";
					btnBackDiv.Visible = false;
				}
				else
					cardDisclaimerDiv.Visible = false;
			}
			catch(Exception ex)
			{
				LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex, LogEvent.VellevanServerError, 0);
				throw;
			}
        }
		
		/// <summary>
		/// A missing label gives -1 and a missing or empty isFirst gives 0. A non-numeric value, or
		/// a missing or malformed installation ID, throws and makes the method return false.
		/// </summary>
		private bool IsValidPostFormat()
		{
			try
			{
				if (Request["label"] != null)
					_label = int.Parse(Request["label"]);
				else
					_label = -1;
				if (!string.IsNullOrEmpty(Request.Params["isFirst"]))
					this._first = int.Parse(Request.Params["isFirst"]);
				else
					this._first = 0;
				this._installationID = new System.Guid(Request.Params["installationID"]);
                this.accountTokenUnEncrypted = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
                if (this.accountTokenUnEncrypted == null)
                {
                    return false;
                }
                else if (this.accountTokenUnEncrypted.token.installationID != this._installationID.ToString("N"))
                {
                    return false;
                }
				return true;
			}
            catch(Exception ex)
            {
				try
				{
					LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex, LogEvent.VellevanServerError, 0);
				}
				catch(Exception) {}
				return false;
			}
		}
    }
}
