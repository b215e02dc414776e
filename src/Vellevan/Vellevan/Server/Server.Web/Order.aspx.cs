/*
 * Builds the order page's client data by writing JavaScript variable declarations into Literal
 * controls. When the shopping cart is enabled in the pilot settings, the request is redirected
 * straight to the cart URL. Otherwise a request with orderNumber skips straight to the monitoring
 * calls, and any other request needs a token or is sent to login. IsValidPostFormat must run
 * first, since it sets _projectID, _version and the decrypted token that LoadProject,
 * LoadFirstPage and FillRecipients read. _version decides whether the project and its thumbnail
 * image come from the user's own data or from a shared version.
 */
namespace Server.Web
{
	using System;
	using System.Diagnostics;
	using System.Web;
	using System.Web.SessionState;
    using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LandaLin.Core;
	using LandaLin.Core.Utility;
	using LandaLin.Core.DataAccessServices;
	using LandaLin.Core.Logger;
	using LandaLin.Core.Objects;
	using System.Runtime.InteropServices;
	using LandaLin.Core.Schemas.UserProject;

	/// <summary>
	/// Summary description for Order.
	/// </summary>
	public class Order : System.Web.UI.Page {
        /// <summary>
        /// Each literal receives one complete JavaScript statement, for example "var projectPages =
        /// 12;", so the page script can read these values as globals.
        /// </summary>
        protected System.Web.UI.WebControls.Literal thumbnailURL;
        protected System.Web.UI.WebControls.Literal projectStyle;
        protected System.Web.UI.WebControls.Literal picabucksBalance;
        protected System.Web.UI.WebControls.Literal orderOptions;
        protected System.Web.UI.WebControls.Literal projectPages;
        protected System.Web.UI.WebControls.Literal defaultCover;
        protected System.Web.UI.WebControls.Literal recipients;

		// Instance vars
		private Guid _projectID = Guid.Empty;
		private Guid _installationID = Guid.Empty;
		/// <summary>
		/// -1 means no version was given; IsValidPostFormat replaces it only when "version" is
		/// non-empty, and any value of 0 or more switches both loaders to the shared-version calls.
		/// </summary>
		private long _version = -1;

		// Used for session management
		private AccountToken accountTokenUnEncrypted = null;
		private string resultXML = string.Empty;

		private bool isPaypal = false;
		
		// Needed for performance monitoring
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);

		protected void Page_Load(object sender, System.EventArgs e) {
			if (LandaLin.Core.Utility.Pilot.Access["ShoppingCartEnabled"] == "1") {
				try {
					// The token is URL-encoded but the other parameters are passed on as received;
					// Response.Redirect ends the request by throwing ThreadAbortException, which
					// is rethrown so the rest of Page_Load does not run.
					Response.Redirect(Pilot.Access["ShoppingCartURL"] +
						"?client=" + Request.Params["client"] + "&token=" + HttpUtility.UrlEncode(Request.Params["token"]) + "&installationID=" + Request.Params["installationID"] +
						"&siteID=" + Request.Params["siteID"] + "&projectID=" + Request.Params["projectID"] + "&sc=" + Request.Params["sc"] + "&version=" + Request.Params["version"]);
				}
				catch (System.Threading.ThreadAbortException t) {
					// ignore the ThreadAbortException since it's called from Response.Redirect and there's no need to log it.
					throw;
				}
			}

			// Call to start performance tracking
			long startTicks=0;
			long endTicks=0;

			try {
				//Performance Monitoring
				QueryPerformanceCounter(ref startTicks);
				MonitoringClass monitoringClass = new MonitoringClass();
				monitoringClass.OrderPageCall();

				// A request carrying orderNumber skips validation and all loading, so none of the
				// literals are filled and only the monitoring calls run.
				if(Request.Params["orderNumber"] != null) {
					isPaypal = true;
				}
				else { 
					if(Request.Params["token"] == null) {
						// The return path is this page's path plus web=1 and the original query
						// string, encoded as a single parameter so the login page can send the
						// user back here.
						Response.Redirect(Pilot.Access["LoginURL"] + "?LoginType=Order&installationID=" + Request.Params["installationID"] + "&path=" + HttpUtility.UrlEncode(Request.Path + "?web=1&" + ((Request.QueryString != null) ? Request.QueryString.ToString() : "")));
						HttpContext.Current.ApplicationInstance.CompleteRequest();	//Prevent the charging process from continuing.
					}

					// Validate the parameters
					if(!IsValidPostFormat()) {
						Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: invalid post format", EventLogEntryType.Warning);
						// Server.Transfer ends this request with ThreadAbortException, so the
						// loading below never runs with unvalidated fields.
						Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
					}

					// Load the project info
					Project project = LoadProject();
					if(project == null) {
						Server.Transfer("ErrorPage.aspx?msg=Couldn't find project.");
					}

					DALAccount acc = new DALAccount();

					double accountPicabucksBalance = acc.GetAccountPicabucksBalance(accountTokenUnEncrypted.token.accountID);
                    // With balance 12.5 this writes "var picabucksBalance = 12.50;", a number
                    // rather than a quoted string.
                    picabucksBalance.Text = "var picabucksBalance = " + accountPicabucksBalance.ToString("0.00") + ";";

					// JavaScriptStringEncode escapes quotes and backslashes so each value stays
					// inside its double-quoted JavaScript string; a missing thumbnail gives an
					// empty string.
					thumbnailURL.Text = "var thumbnailURL = \"" + HttpUtility.JavaScriptStringEncode(GetThumbnailURL(project)) + "\";";
					defaultCover.Text = "var defaultCover = \"" + HttpUtility.JavaScriptStringEncode(Convert.ToString(project.cover)) + "\";";
					projectStyle.Text = "var projectStyle = \"" + HttpUtility.JavaScriptStringEncode(Convert.ToString(project.style)) + "\";";

					FillDefaultProductOptions(project);
                    FillRecipients();
				}
				monitoringClass.OrderPageSuccessCall();
				QueryPerformanceCounter(ref endTicks);
				monitoringClass.OrderPageResponseTime(endTicks - startTicks);
			}
			catch (System.Threading.ThreadAbortException) {
				// Rethrown so that the aborts raised by Server.Transfer and Response.Redirect are
				// not caught as ordinary errors below.
				throw;
			}
			catch(Exception ex) {
				// Other exceptions are logged and swallowed, so the page still renders with
				// whichever literals were filled before the failure.
				try {
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new StackFrame().GetMethod().Name, ex);
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Unexpected);
				}
				catch {
				}
			}
		}

		/// <summary>
		/// Returns the upload prefix joined with the page's FilePath, or an empty string when
		/// LoadFirstPage yields null, so a missing image never stops the order page.
		/// </summary>
		private string GetThumbnailURL(Project project) {
			UserImage page = LoadFirstPage(project);
			if(page == null)
				return string.Empty;
			return Core.Helpers.ServerDataCache.Instance.AppValues["uploadImagePrefix"] + page.FilePath;

		}

        private void FillRecipients()
        {
            AccountAddress address = new AccountAddress();
            recipients.Text = "var recipientsXML = \"" + HttpUtility.JavaScriptStringEncode(address.GetAllShippingAddressesXML(accountTokenUnEncrypted.token.accountID)) + "\";";
        }

		private void FillDefaultProductOptions(Project project) {
			DALOrder dalOrder = new DALOrder();
			string orderOptions = string.Empty;
			string s3MDSURL = string.Empty;
			// bool.Parse throws on any value other than true or false (case ignored), and that
			// exception reaches Page_Load's catch; when useS3 is false the S3 URL stays empty.
			if(bool.Parse(Pilot.Access["useS3"])) {
				s3MDSURL = Pilot.Access["S3MDSURL"];
		    }

			dalOrder.GetOrderOptions(project.type, project.style, s3MDSURL, ref orderOptions, DALUserProject.GetSpineTextFlag(project));

			// The throw is caught in Page_Load, so orderOptions, projectPages and recipients stay
			// unset while the thumbnail, cover and style literals are already filled.
			if(orderOptions == string.Empty) throw new Exception("Order options for project <" + project.id + "> are empty");
			this.orderOptions.Text = "var orderOptionsXML = \"" + HttpUtility.JavaScriptStringEncode(orderOptions) + "\";";
			projectPages.Text = "var projectPages = " + DALUserProject.GetProjectPageCount(project).ToString() + ";";
		}

		private UserImage LoadFirstPage(Project project) {
			try {
				string pageID = DALUserProject.GetProjectThumbnailPageID(project);
				// An empty page ID means no thumbnail page could be chosen; the warning records
				// the project's page count.
				if(pageID == string.Empty) {
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: Can't load first page for project <" + _projectID.ToString("N") + "> since it has only " + project.pages.page.Length + " pages.", EventLogEntryType.Warning);
					return null;
				}

				DALUserImage dalImage = new DALUserImage();

				ReturnCodes returnCode = ReturnCodes.UnknownError;

				UserImage image = null;

				if(_version < 0)
					image = dalImage.GetImage(accountTokenUnEncrypted, new Guid(pageID), ref returnCode);
				else
					image = dalImage.GetUserProjectSharedImage(_version, new Guid(pageID), ref returnCode);

				// Any return code other than Ok gives null, even if the call returned an image.
				if(returnCode != ReturnCodes.Ok) {
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: load project <" + _projectID.ToString("N") + "> returned " + returnCode.ToString(), EventLogEntryType.Warning);
					return null;
				}
				return image;
			}
			catch(Exception e) {
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, e);
				return null;
			}
		}

		///<summary>
		///Loads the project pointed by _projectID
		///</summary>
		private Project LoadProject() {
			try {
				DALUserProject dalProject = new DALUserProject();

				ReturnCodes returnCode = ReturnCodes.UnknownError;

				Project project = null;

				// A version of 0 or more loads the shared project by version without the user's
				// token; otherwise the project is read through the user's own token.
				if(_version < 0)
					project = dalProject.GetUserProjectXML(accountTokenUnEncrypted, _projectID.ToString("N"), ref returnCode);
				else
					project = dalProject.GetUserProjectSharedXML(_version, _projectID.ToString("N"), ref returnCode);

				if(returnCode != ReturnCodes.Ok) {
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: load project <" + _projectID.ToString("N") + "> returned " + returnCode.ToString(), EventLogEntryType.Warning);
					return null;
				}
				return project;
			}
			catch(Exception e) {
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, e);
				return null;
			}
		}
		
		//Validates the passed in parameters
		private bool IsValidPostFormat() {
			try {
				// The Guid constructor throws on missing or malformed text, and the catch below
				// turns that into false.
				_projectID = new Guid(Request.Params["projectID"]);
				_installationID = new Guid(Request.Params["installationID"]);

				accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);

				if(accountTokenUnEncrypted == null) {
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidSecurityToken);
					return false;
				}

				// A token without an installation ID skips this check; otherwise it must equal the
				// request's Guid in "N" form, 32 hex digits without hyphens.
				if(accountTokenUnEncrypted.token.installationID != null) {
					if(accountTokenUnEncrypted.token.installationID != _installationID.ToString("N")) {
						resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidSecurityToken);
						return false;
					}
				}

				// A version that is not a valid Int64 throws and makes validation fail, even
				// though the ID fields and token are already set.
				if(Request.Params["version"] != null && Request.Params["version"] != string.Empty)
					_version = Int64.Parse(Request.Params["version"]);

				return true;
			}
			catch(Exception e) {
				try {
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, e);
				}
				catch {
				}
				// Any failure, such as a missing parameter or a bad number, returns false; an
				// error while logging is ignored so the caller still gets the result.
				return false;
			}
		}
	}
}
