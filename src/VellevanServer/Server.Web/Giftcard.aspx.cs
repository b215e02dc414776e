/*
 * Handles a gift card page request. Page_Load counts the call, then validates the installationID
 * and token request parameters through IsValidPostFormat, and transfers to the error page if they
 * fail. IsValidPostFormat stores the parsed Guid and the decrypted token in fields.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;
using LandaLin.Core;
using LandaLin.Core.Logger;
using System.Runtime.InteropServices;
using LandaLin.Core.Utility;

namespace Server.Web
{
	/// <summary>
	/// Summary description for Giftcard.
	/// </summary>
	public class Giftcard : System.Web.UI.Page
	{
		private Guid _installationID;
		private AccountToken accountTokenUnEncrypted = null;

		protected System.Web.UI.HtmlControls.HtmlForm form1;

		// Needed for performance monitoring
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Call to start performance tracking
			long startTicks=0;
			long endTicks=0;

			try{
				//Performance Monitoring
				QueryPerformanceCounter(ref startTicks);
				MonitoringClass monitoringClass = new MonitoringClass();
				monitoringClass.GiftCardPageCall();

				// Validate the parameters
				if(!IsValidPostFormat())
				{
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", EventLogEntryType.Warning);
					// Server.Transfer ends this page's execution, so the success count and
					// response time below are recorded only for valid requests.
					Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
				}

				//Performance Monitoring
				monitoringClass.GiftCardPageSuccessCall();
				QueryPerformanceCounter(ref endTicks);
				// The logged value is a raw performance-counter tick difference, not converted to
				// milliseconds.
				monitoringClass.GiftCardPageResponseTime(endTicks - startTicks);
			}
			catch(Exception ex){
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new StackFrame().GetMethod().Name, ex);
			}

		}

		//Validates the passed in parameters
		private bool IsValidPostFormat()
		{
			try {
				// A missing or malformed installationID makes the Guid constructor throw, and the
				// catch below turns that into false.
				_installationID = new Guid(Request.Params["installationID"]);

				accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);

				if (accountTokenUnEncrypted == null) {
					return false;
				}

				// The token must carry the ID as 32 lowercase hex digits without hyphens, so
				// 1b4e28ba-2fa1-11d2-883f-0016d3cca427 compares as
				// 1b4e28ba2fa111d2883f0016d3cca427.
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

	}
}
