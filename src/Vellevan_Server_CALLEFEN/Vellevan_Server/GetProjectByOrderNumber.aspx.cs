/*
 * Looks up a render job by order number and order line and writes it as XML. When orderNumber is
 * present, DALRendererJob.GetJobXMLByOrderNumber supplies the RendererJob, which is serialized and
 * trimmed to its outer markup. Without it, the response is a ServiceResult holding
 * GENERAL_UNKNOWN_FAIL and a message.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using LandaLin.Core.DataAccessServices;
using System.IO;
using System.Xml;
using LandaLin.Core.Schemas.RendererJob;
using System.Xml.Serialization;

namespace Server
{
	/// <summary>
	/// Summary description for GetProjectByOrderNumber.
	/// </summary>
	public partial class GetProjectByOrderNumber : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			String orderNumber = Request["orderNumber"];
			// orderLine defaults to 0; a non-numeric value makes Int32.Parse throw before any
			// response is built.
			int orderLine = (null != Request["orderLine"]) ? Int32.Parse(Request["orderLine"]) : 0;
			String result = "<ServiceResult><Result>" + ((int)LandaLin.Core.ReturnCodes.GENERAL_UNKNOWN_FAIL).ToString() + "</Result></ServiceResult>";
			if(orderNumber != null)
			{
				DALRendererJob projectRender = new DALRendererJob();
				RendererJob rendererJob = projectRender.GetJobXMLByOrderNumber(orderNumber, orderLine, true);
				XmlSerializer ser = new XmlSerializer(typeof(RendererJob));
				MemoryStream stream = new MemoryStream();
				
				XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
				writer.Namespaces = true;
				ser.Serialize(writer, rendererJob);
				
				writer.Close();
				stream.Close();
				// GetBuffer can return trailing zero bytes and the UTF-8 writer adds a byte-order
				// mark, hence the cut from the first '<' to the last '>'.
				String xmlResult = System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
				
				int nStartPos = xmlResult.IndexOf('<');
				xmlResult = xmlResult.Substring(nStartPos);
				xmlResult = xmlResult.Substring(0, xmlResult.LastIndexOf('>')+1);
				result = xmlResult;
			}
			else
			{
				result = "<ServiceResult><Result>" + ((int)LandaLin.Core.ReturnCodes.GENERAL_UNKNOWN_FAIL).ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
			}
			
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(result);
			Response.End();
		}
	}
}
