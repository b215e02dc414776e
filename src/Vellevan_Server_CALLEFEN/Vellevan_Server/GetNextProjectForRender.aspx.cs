/*
 * Returns the next render job for a renderer as XML. The request gives server (the caller's
 * address when absent), an optional pk and a projectXMLVersion. DALRendererJob.GetNextJobXML picks
 * the job, and image paths are made relative when S3 is off. The RendererJob is then serialized
 * and written as text/xml. A lookup failure is logged and leaves the job null, which is still
 * serialized.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Text;
using LandaLin.Core.DataAccessServices;
using System.IO;
using System.Xml;
using LandaLin.Core.Schemas.RendererJob;
using System.Xml.Serialization;
using LandaLin.Core.Utility;

namespace Server
{
	/// <summary>
	/// Summary description for GetNextProjectForRender
	/// </summary>
	public partial class GetNextProjectForRender : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			String server = Request["server"];
			if (null == server)
				server = Request.UserHostAddress;

			// pk defaults to -1 when absent; a non-numeric value makes Int64.Parse throw before
			// any lookup.
			Int64 pk = (null != Request["pk"])? Int64.Parse(Request["pk"]) : -1;
			String projectXMLVersionString = Request["projectXMLVersion"];
			int projectXMLVersion = 0;
			if (null != projectXMLVersionString)
			{
				try
				{
					projectXMLVersion = Int32.Parse(projectXMLVersionString);
				}
				catch (FormatException  ex)
				{
					// If projectXMLVersion is not set we will return back projects of version 0
					projectXMLVersion = 0;
				}
			}
			
			DALRendererJob projectRender = new DALRendererJob();
			RendererJob rendererJob;
			try
			{
				rendererJob = projectRender.GetNextJobXML(server, projectXMLVersion, pk);
			}
			catch (Exception ex)
			{
				// Logged with the current method's name, taken from a new StackFrame; the response
				// is still written afterwards.
				LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, ex);
				rendererJob = null;
			}

			if (rendererJob != null)
			{
				if(rendererJob.order != null)
				{
					// useS3 is parsed as a bool on each request. When it is false, each non-server
					// image path loses every occurrence of globalCacheDirectory and its
					// backslashes become slashes, e.g. base C:\cache and C:\cache\ab\1.jpg give
					// /ab/1.jpg.
					if(!bool.Parse(Pilot.Access["useS3"]))
					{
						string cacheBase = System.Configuration.ConfigurationManager.AppSettings["globalCacheDirectory"];
						for (int i = 0; i < rendererJob.order.images.Length; i++)
						{
							if(!rendererJob.order.images[i].isServerResource)
							{
								rendererJob.order.images[i].path = rendererJob.order.images[i].path.Replace(cacheBase, "").Replace('\\', '/');
							}
						}
					}
				}
			}
			
			XmlSerializer ser = new XmlSerializer(typeof(RendererJob));
			MemoryStream stream = new MemoryStream();
			
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
			writer.Namespaces = true;
			ser.Serialize(writer, rendererJob);
			
			writer.Close();
			stream.Close();
			// GetBuffer returns the whole backing array, including unused zero bytes past the
			// written length, and the UTF-8 writer puts a byte-order mark first. The two Substring
			// calls keep only the text from the first '<' to the last '>'.
			String xmlResult = System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
			
			int nStartPos = xmlResult.IndexOf('<');
			xmlResult = xmlResult.Substring(nStartPos);
			xmlResult = xmlResult.Substring(0, xmlResult.LastIndexOf('>')+1);
			
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(xmlResult);
			Response.End();
		}
	}
}
