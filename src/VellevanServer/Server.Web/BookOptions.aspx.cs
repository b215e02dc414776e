/*
 * Declares the server controls for a page's form, thumbnail image and style drop-down; Page_Load
 * is empty, so this code sets no values on these controls.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.XPath;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Logger;

namespace Server.Web
{
	/// <summary>
	/// Summary description for BookOptions.
	/// </summary>
	public class BookOptions : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.HtmlControls.HtmlImage imageThumbnail;
		protected System.Web.UI.HtmlControls.HtmlSelect ddlStyle;
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	
	}
}
