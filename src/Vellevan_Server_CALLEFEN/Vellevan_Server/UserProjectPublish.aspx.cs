/*
 * Publishes a user project version and answers with a result XML. Page_Load counts the call and
 * lets IsValidPostFormat read and check the request into the page's fields. It then resolves the
 * owning account and calls DALUserProject.PublishUserProject. On success it records the success
 * and the elapsed counter ticks. The finally block writes resultXML on every path, including early
 * returns and exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


using LandaLin.Core.DataAccessServices;
using LandaLin.Core;
using LandaLin.Core.Logger;


namespace Server
{
	/// <summary>
	/// Summary description for UserProjectPublish.
	/// </summary>
	public partial class UserProjectPublish : System.Web.UI.Page
	{
		/// <summary>
		/// Set by IsValidPostFormat to the client GUID in "N" form.
		/// </summary>
		private string		clientID;
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		private string		_installationID		= string.Empty;
		/// <summary>
		/// Filled by TokenHelper.CheckToken; Page_Load reads its accountID.
		/// </summary>
		private AccountToken accountTokenUnEncrypted = null;
		/// <summary>
		/// Stays -1 unless the request gives projectID, in which case Page_Load looks up the
		/// project's owner.
		/// </summary>
		private long		projectID			= -1;
		private string		versionID			= string.Empty;
		/// <summary>
		/// Can hold the token check's own failure XML after IsValidPostFormat; Page_Load fills in
		/// GENERAL_UNKNOWN_FAIL only while it is still empty.
		/// </summary>
		private string		resultXML			= string.Empty;


		#region Overrides

		/// <summary>
		/// Reads the high-resolution performance counter; stop minus start is passed on as raw
		/// counter ticks, not milliseconds.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);
		protected void Page_Load(object sender, EventArgs e)
		{

			
			long HighPerfTime_Start = 0;
			long HighPerfTime_Stop  = 0;

			// Put user code to initialize the page here
			Response.ContentType = "text/xml";
			
			try
			{
				// Start Timer
				QueryPerformanceCounter(ref HighPerfTime_Start);

				
				MonitoringClass monitoringObject = new MonitoringClass();
				monitoringObject.ProjectPublishCall();

				if(!IsValidPostFormat())
				{
					try
					{
						Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, 0);
						// Errors while logging are swallowed, so the finally block still writes
						// whatever resultXML holds.
						if (resultXML == string.Empty)
							resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_UNKNOWN_FAIL);
					}
					catch (System.Exception ex)
					{
						
					}
					return;
				}
				
				ReturnCodes returnCode = ReturnCodes.GENERAL_UNKNOWN_FAIL;
				DALUserProject project = new DALUserProject();
						
				string accountID = accountTokenUnEncrypted.token.accountID; 
				// For an existing project, the publish runs under the owner returned by
				// GetUserProjectOwner; a null owner ends the request with GENERAL_UNKNOWN_FAIL.
				if(projectID > 0) {
					accountID = project.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);
				}
				if(accountID == null) { resultXML = ReturnCodesHelper.BuildResultXML(returnCode); return; }
				// PublishUserProject reports through returnCode by reference; any code other than
				// SUCCESS is sent back to the client unchanged.
				project.PublishUserProject(accountID, clientID, _installationID, versionID, ref returnCode, true, true, false);
				if(returnCode != ReturnCodes.SUCCESS)
				{
					resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(returnCode);
					return;
				}
		
				monitoringObject.ProjectPublishSuccessCall();
				QueryPerformanceCounter(ref HighPerfTime_Stop);
				monitoringObject.ProjectPublishResponseTime((HighPerfTime_Stop-HighPerfTime_Start));
			
				resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
			}
			catch(Exception ex)
			{
				try
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError, 0);
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_UNKNOWN_FAIL);
				}
				catch
				{
				}
			}
			finally
			{
				Response.Clear();
				Response.ContentType = "text/xml";
				Response.Write(resultXML);
				Response.End();
			}
		}
		#endregion

		
		#region PrivateFunctions
		/// <summary>
		/// Reads installationID, token, clientID, an optional projectID and versionID, in that
		/// order, and returns false at the first one that is missing. GUID text that does not
		/// parse, or a non-numeric projectID, throws; the exception is logged and the method
		/// returns false. GUIDs are stored in "N" form, i.e. 32 hex digits without hyphens.
		/// </summary>
		private bool IsValidPostFormat()
		{
			try
			{
				// Pickup the values from the HTTP request
				string temp = string.Empty;

				temp = Request.Params["installationID"];
				if(temp==null || temp==string.Empty)
					return false;
				
				_installationID = new Guid(Request.Params["installationID"]).ToString("N");

				if(LandaLin.Core.TokenHelper.CheckToken(Request.Params["token"], new Guid(_installationID), ref accountTokenUnEncrypted, ref resultXML, false)	!= ReturnCodes.SUCCESS)
				{
					return false;
				}
				resultXML = string.Empty; // the token check's result stands only when it refuses

				temp = Request.Params["clientID"];
				if(temp==null || temp==string.Empty)
					return false;
				
				clientID = new Guid(Request.Params["clientID"]).ToString("N");

				temp = Request.Params["projectID"];
				if(temp!=null && temp!=string.Empty)
				{
					projectID = long.Parse(Request.Params["projectID"]);
				}

				temp = Request.Params["versionID"];
				if(temp==null || temp==string.Empty)
					return false;
				
				versionID = new Guid(Request.Params["versionID"]).ToString("N");

				return true;
			}
			catch(Exception ex)
			{
				try
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError, 0);
				}
				catch
				{
				}

				return false;
			}
		}
		#endregion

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
