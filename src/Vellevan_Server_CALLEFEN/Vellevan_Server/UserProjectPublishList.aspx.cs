/*
 * Returns the caller's published projects for a project version, wrapped in a result XML.
 * Page_Load counts the call and validates the request with IsValidPostFormat. It then asks
 * DALUserProject.UserProjectPublishList for the list under the token's account. On success it
 * records the success and the elapsed ticks and wraps the list with its return code. The finally
 * block writes resultXML on every path.
 */
using System;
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
	/// Summary description for UserProjectPublishList.
	/// </summary>
	public partial class UserProjectPublishList : System.Web.UI.Page
	{

		private Guid		_installationID			= System.Guid.Empty;
		private AccountToken accountTokenUnEncrypted = null;
	
		private string		resultXML			= string.Empty;
		/// <summary>
		/// Replaced in IsValidPostFormat: 3 when projectVersion is absent or empty, otherwise the
		/// parsed value.
		/// </summary>
		private int			projectVersion		= -1;

		#region Overrides

		/// <summary>
		/// Performance counter reading; the difference of two readings is reported in raw ticks.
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
				QueryPerformanceCounter(ref HighPerfTime_Start);

				
				MonitoringClass monitoringObject = new MonitoringClass();
				monitoringObject.ProjectPublishListCall();


				if(!IsValidPostFormat())
				{
					try
					{
						// Keeps any failure XML the token check left behind; only an empty result
						// gets GENERAL_UNKNOWN_FAIL. Unlike the other pages, this branch logs no
						// warning.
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
				// The account comes from the decrypted token that CheckToken filled; returnCode is
				// set by reference.
				string xmlResult = project.UserProjectPublishList( accountTokenUnEncrypted.token.accountID, projectVersion,  ref returnCode);
				if(returnCode != ReturnCodes.SUCCESS)
				{
					resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(returnCode);
					return;
				}

				monitoringObject.ProjectPublishListSuccessCall();
				QueryPerformanceCounter(ref HighPerfTime_Stop);
				monitoringObject.ProjectPublishListResponseTime((HighPerfTime_Stop-HighPerfTime_Start));
			
				// On success, the list XML is embedded in the result alongside the SUCCESS code.
				resultXML = ReturnCodesHelper.BuildResultXML(returnCode, xmlResult);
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

		/// <summary>
		/// Reads installationID, checks the token against it, then reads projectVersion. A missing
		/// installationID gives false. GUID or integer text that does not parse throws; the
		/// exception is logged and the method returns false.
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
				
				_installationID = new Guid(Request.Params["installationID"]);

				// validate the tokenID in the Personalizaion DB
				if(_installationID != System.Guid.Empty && LandaLin.Core.TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML, false)	!= ReturnCodes.SUCCESS)
				{
					return false;
				}
				resultXML = string.Empty; // the token check's result stands only when it refuses

				temp = Request.Params["projectVersion"];
				if(temp==null || temp==string.Empty)
				{
					projectVersion = 3;
				}
				else
				{
					projectVersion = int.Parse(temp);
				}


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
	}
}
