/*
 * Looks up a user image from the "email" and "imageID" request values and writes an XML
 * ServiceResult. The result is 0 with the image path on success, -1000 when the lookup fails, or
 * the GENERAL_UNKNOWN_FAIL code with a message when either input is absent.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;

namespace Server
{
	/// <summary>
	/// Summary description for GetUserImageByEmailAndID.
	/// </summary>
	public partial class GetUserImageByEmailAndID : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			Response.ContentType = "text/xml";
			// This default is overwritten by every branch below.
			string result = "<ServiceResult><Result>" + ((int)LandaLin.Core.ReturnCodes.GENERAL_UNKNOWN_FAIL).ToString() + "</Result></ServiceResult>";

			string emailAddress = Request["email"];
			string clientID = Request["imageID"];
			// Both values are required, but empty strings still pass this check.
			if(emailAddress != null && clientID != null)
			{
				UserImage userImage = new UserImage();
				if(userImage.GetUserImageByEmailAddressAndClientID(emailAddress, clientID))
				{
					string path = userImage.FilePath;
					result = "<ServiceResult><Result>0</Result><Path>" + path + "</Path></ServiceResult>";
				}
				else
				{
					result = "<ServiceResult><Result>-1000</Result></ServiceResult>";
				}
			}
			else
			{
				result = "<ServiceResult><Result>" + ((int)LandaLin.Core.ReturnCodes.GENERAL_UNKNOWN_FAIL).ToString() + "</Result><Message>Missing required inputs</Message></ServiceResult>";
			}


			// Clear discards any output buffered so far, so the response holds only this XML.
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(result);
			// End stops the rest of the page's processing after the XML is sent.
			Response.End();
		}
	}
}
