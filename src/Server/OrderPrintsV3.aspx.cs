/*
 * Prepares the print-ordering page by writing account, project and order-option data into Literal
 * controls as JavaScript variable declarations for the page's client script. Page_Load first
 * redirects to a configured shopping-cart URL when that feature is on. A request carrying
 * orderNumber skips all loading; otherwise a request without a token is sent to login, parameters
 * are checked by IsValidPostFormat, the project is loaded and the literals are filled.
 * IsValidPostFormat must run first, because it sets the project ID, installation ID, version and
 * decrypted token that LoadProject, FillDefaultProductOptions and FillRecipients read. A
 * monitoring object records the call, its success and the elapsed counter ticks around the whole
 * sequence.
 */
using System;
using System.Linq;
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
using LandaLin.Core.Schemas.UserProject;
namespace Server.Web
{
    public partial class OrderPrints : System.Web.UI.Page
    {
        private System.Guid _projectID = System.Guid.Empty;
		private System.Guid _installationID = System.Guid.Empty;
		/// <summary>
		/// -1 means no version was supplied, so LoadProject reads the caller's own project rather
		/// than a shared version.
		/// </summary>
		private long _version = -1;
		/// <summary>
		/// Set by IsValidPostFormat; its accountID drives the balance, recipient and page lookups.
		/// </summary>
		private AccountToken accountTokenUnEncrypted = null;
		private string resultXML = string.Empty;
        private bool isPaypal = false;
		
		[System.Runtime.InteropServices.DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);
		
		protected void Page_Load(object sender, EventArgs e)
        {
			long count1 = 0;
			long count2 = 0;
			// Response.Redirect ends the request by throwing ThreadAbortException. The catch
			// rethrows it, so none of the rest of Page_Load runs while the cart is enabled.
			if(Pilot.Access["ShoppingCartEnabled"] == "1")
			{
				try
				{
					Response.Redirect(Pilot.Access["ShoppingCartPrintsURL"]+"?client="+Request.Params["client"] + "&token=" + HttpUtility.UrlEncode(Request.Params["token"]) +"&installationID="+Request.Params["installationID"]+"&siteID="+Request.Params["siteID"]+"&projectID="+Request.Params["projectID"]+"&sc="+Request.Params["sc"]);
				}
				catch(System.Threading.ThreadAbortException) { throw; }
			}
			try
			{
				// The difference reported at the end is in raw performance-counter ticks, not
				// converted to a time unit.
				QueryPerformanceCounter(ref count1);
				LandaLin.Core.MonitoringClass monitor = new LandaLin.Core.MonitoringClass();
				monitor.OrderPrintsPageCall();
				// A request with orderNumber only records the monitoring calls; it does no token
				// check, project load or literal filling.
				if(Request.Params["orderNumber"] != null)
				{
					this.isPaypal = true;
				}
				else
				{
					if(Request.Params["token"] == null)
					{
						Response.Redirect(LandaLin.Core.Utility.Pilot.Access["LoginURL"] + "?LoginType=Order&installationID="+Request.Params["installationID"]+"&path="+HttpUtility.UrlEncode(Request.Path + "?web=1&" + Request.QueryString.ToString()));
						HttpContext.Current.ApplicationInstance.CompleteRequest();
					}
					if(!this.IsValidPostFormat())
					{
						LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: invalid post format", System.Diagnostics.EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, 0);
						// Server.Transfer also ends the request with ThreadAbortException, which
						// the outer catch rethrows, so execution stops here on invalid input or a
						// missing project.
						this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
					}
					Project project = this.LoadProject();
					if(project == null)
					{
						this.Server.Transfer("ErrorPage.aspx?msg=Couldn't find project.");
					}
					LandaLin.Core.DataAccessServices.DALAccount dalAccount = new DALAccount();
					double balance = dalAccount.GetAccountPicabucksBalance(this.accountTokenUnEncrypted.token.accountID);
					// Emitted with two decimals, so a balance of 12.5 is written as 12.50.
					this.picabucksBalance.Text = "var picabucksBalance = " + balance.ToString("0.00") + ";";
					this.defaultCover.Text = "var defaultCover = \"" + HttpUtility.JavaScriptStringEncode(project.cover) + "\";";
					this.projectStyle.Text = "var projectStyle = \"" + project.style + "\";";
					this.FillDefaultProductOptions(project);
					this.FillRecipients();
				}
				monitor.OrderPrintsPageSuccessCall();
				QueryPerformanceCounter(ref count2);
				monitor.OrderPrintsPageResponseTime(count2-count1);
			}
			catch(System.Threading.ThreadAbortException) { throw; }
			catch(Exception ex)
			{
				// Any other failure is logged and recorded as an unsuccessful result; the inner
				// try keeps a failure in logging from escaping the page.
				try
				{
					LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex, LogEvent.VellevanServerError, 0);
					resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.UNSUCCESSFUL);
				}
				catch(Exception) {}
			}
		}
		
		/// <summary>
		/// Emits all of the account's shipping addresses as one XML string inside a JavaScript
		/// string literal.
		/// </summary>
		private void FillRecipients()
		{
			AccountAddress objAccountAddress = new AccountAddress();
			this.recipients.Text = "var recipientsXML = \"" + HttpUtility.JavaScriptStringEncode(objAccountAddress.GetAllShippingAddressesXML(this.accountTokenUnEncrypted.token.accountID)) + "\";";
		}

		/// <summary>
		/// Builds the order-options, page-count, page-list and thumbnail literals. Any exception
		/// here, including a malformed useS3 setting rejected by bool.Parse, propagates to the
		/// general catch in Page_Load.
		/// </summary>
		private void FillDefaultProductOptions(Project project)
		{
            DALOrder dalOrder = new DALOrder();

            string projectOptionsXML = string.Empty;

            string mdsBucket = string.Empty;
            // When S3 is enabled, the options are read with the configured metadata URL; otherwise
            // an empty bucket string is passed.
            if (bool.Parse(Pilot.Access["useS3"]))
            {
                mdsBucket = Pilot.Access["S3MDSURL"];
            }
            dalOrder.GetOrderOptions(project.type, project.style, mdsBucket, ref projectOptionsXML, 0);
            
            // An empty options document aborts the page with an exception naming the project ID,
            // which Page_Load logs.
            if (projectOptionsXML == string.Empty) throw new Exception(string.Concat("Order options for project <", project.id, "> are empty"));

			this.orderOptions.Text = "var orderOptionsXML = \"" + HttpUtility.JavaScriptStringEncode(projectOptionsXML) + "\";";

			this.projectPages.Text = "var projectPages = " + LandaLin.Core.DataAccessServices.DALUserProject.GetProjectPageCount(project).ToString() + ";";
			
			string thumbnailURL = string.Empty;
			// GetProjectPages also returns the thumbnail URL through the ref argument, so this
			// call must come before the thumbnail literal is written. JavaScriptStringEncode
			// escapes quotes, so the XML stays inside the single-quoted literal.
			this.projectPagesXML.Text = "var projectPagesXML = '" + HttpUtility.JavaScriptStringEncode(LandaLin.Core.DataAccessServices.DALUserProject.GetProjectPages(project,this.accountTokenUnEncrypted.token.accountID,ref thumbnailURL)) + "';";
			this.thumbnailURL.Text = "var thumbnailURL = \"" + HttpUtility.JavaScriptStringEncode(thumbnailURL) + "\";";
		}

		/// <summary>
		/// Returns the project, or null when the load result is not SUCCESS or an exception is
		/// thrown. Either case is logged, so the caller only needs a null check.
		/// </summary>
		private LandaLin.Core.Schemas.UserProject.Project LoadProject()
		{
			try
			{
				LandaLin.Core.DataAccessServices.DALUserProject dal = new LandaLin.Core.DataAccessServices.DALUserProject();
				ReturnCodes ret = ReturnCodes.UNSUCCESSFUL;
                LandaLin.Core.Schemas.UserProject.Project project = null;
                // With no version, the project is read for the token's account; with a version, it
                // is read as a shared copy by version and ID. The Guid "N" format is 32 hex digits
                // with no hyphens.
                if (_version < 0)
                    project = dal.GetUserProjectXML(this.accountTokenUnEncrypted, this._projectID.ToString("N"), ref ret);
                else
                    project = dal.GetUserProjectSharedXML(this._version, this._projectID.ToString("N"), ref ret);

                if (ret != ReturnCodes.SUCCESS)
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: load project <" +
                        this._projectID.ToString("N") + "> returned " + ret.ToString(), System.Diagnostics.EventLogEntryType.Warning, LogEvent.VellevanServerError, 0);
                    return null;
                }
                return project;
			}
			catch (Exception ex)
			{
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "OrderPrints.Page_Load: " + ex.Message, ex, LogEvent.VellevanServerError, 0);
                return null;
			}
		}

		/// <summary>
		/// Parses the request into fields. Returns false for a missing or malformed GUID (the Guid
		/// constructor throws and the catch below handles it), a token that cannot be decrypted, or
		/// a token tied to a different installation.
		/// </summary>
		private bool IsValidPostFormat()
		{
			try
            {
                _projectID = new System.Guid(Request.Params["projectID"]);
                _installationID = new System.Guid(Request.Params["installationID"]);
				this.accountTokenUnEncrypted = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
                if (this.accountTokenUnEncrypted == null)
                {
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNAUTHORIZED);
                    return false;
                }
				else if(this.accountTokenUnEncrypted.token.installationID != null && this.accountTokenUnEncrypted.token.installationID != this._installationID.ToString("N"))
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNAUTHORIZED);
					return false;
				}
				// A missing or empty version leaves _version at -1; a non-numeric one throws and
				// fails validation.
				if (Request.Params["version"] != null && Request.Params["version"] != String.Empty)
					_version = long.Parse(Request.Params["version"]);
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
