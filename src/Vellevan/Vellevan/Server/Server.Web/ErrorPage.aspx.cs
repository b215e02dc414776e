using System;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


using LandaLin.Core;
using LandaLin.Core.Logger;
using System.Runtime.InteropServices;

namespace Server.Web
{
	/// <summary>
	/// Summary description for ErrorPage.
	/// </summary>
	public class ErrorPage : System.Web.UI.Page {
		private string _errorMessage = "";
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.WebControls.Panel Panel_Body;
		protected System.Web.UI.WebControls.Panel Panel_ProblemMessage;
		protected System.Web.UI.WebControls.Panel Panel_ErrorMessage;

		// Needed for performance monitoring
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);

		//
		// Invokes on page loaded.
		//
		protected void Page_Load(object sender, System.EventArgs e) {
			//Performance Monitoring
			MonitoringClass monitoringClass = new MonitoringClass();
			monitoringClass.ErrorPageCall();

			//Register the subroutine that will display the error message.
			Panel_ErrorMessage.SetRenderMethodDelegate(new RenderMethod(this.RenderErrorMessage));

			string inMsg = Request["msg"];

			if (inMsg != null){
				_errorMessage = inMsg.Trim();

			  try
			  {
			    // log the message        
				  if(_errorMessage != "")
				    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", _errorMessage, EventLogEntryType.Warning);
        }
        catch (Exception ex)
        {
				  // ignore any exceptions occurring while writing to the server error console
        }
			}

			//
			// Do not show error details on the Error page.
			//
			Panel_ErrorMessage.Visible = false;
		}

		//
		// Displays error message.
		//
		/// <summary>
		/// A RenderMethod for rendering the ErrorMessage.
		/// </summary>
		/// <param name="textWriter">
		/// An HtmlTextWriter that represents the output stream to rended HTML content on the client.
		/// </param>
		/// <param name="theControl">
		/// A Control that the HtmlTextWriter writes content to.
		/// </param>
		private void RenderErrorMessage(HtmlTextWriter textWriter, Control theControl) {
			//Write the error message to the text writer.
			if(_errorMessage.Length > 0) {	//Only show the error message when there is one.
				String output = HttpUtility.HtmlEncode(_errorMessage).Replace("\r\n","<br>");
				textWriter.Write(output);
			}
		}
	}
}
