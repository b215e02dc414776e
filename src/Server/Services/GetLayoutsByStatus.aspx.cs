/*
 * Returns, as one XML document, every stored layout with the requested client type and status.
 * Each layout's own XML is extended with its type, status and client type, plus the ratio when a
 * matching product subtype exists. A missing or non-integer clientTypeId, or an empty status,
 * throws ArgumentException before any query runs.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.DBContext;
using LandaLin.Core;

namespace Server.Services.Layouts
{
    public partial class GetLayoutsByStatus : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                int clientTypeId = 0;
                string statusStr = Request["status"];

                if (!int.TryParse(Request["clientTypeId"], out clientTypeId))
                {
                    throw new ArgumentException("A required argument is missing.", "clientTypeId");
                }

                if (string.IsNullOrEmpty(statusStr))
                {
                    throw new ArgumentException("A required argument is missing.", "status");
                }

                // Only the first character is compared, so status=Active matches layouts whose
                // status is 'A'.
                char status = statusStr[0];

                LandaLinDataContext dc = LandaLinDataContext.GetInstance();

                XElement layouts = new XElement("Layouts");

                foreach (var layout in dc.MDSLayouts.Where(m => m.clientTypeId == clientTypeId && m.status == status))
                {
                    // The first subtype whose productTypePK equals the layout's type, for the same
                    // client type, supplies the ratio; with no match, the ratio attribute is left
                    // off.
                    ProductSubType productSubType = dc.ProductSubTypes.FirstOrDefault(m => m.productTypePK == layout.type && m.clientTypeID == layout.clientTypeId);
                    XElement layoutElement = layout.layoutXml;
                    
                    layoutElement.Add(new XAttribute("type", layout.type));
                    layoutElement.Add(new XAttribute("status", layout.status));
                    layoutElement.Add(new XAttribute("clientTypeId", layout.clientTypeId));
                    if (productSubType != null)
                    {
                        layoutElement.Add(new XAttribute("ratio", productSubType.ratio));
                    }

                    layouts.Add(layoutElement);
                }

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(layouts.ToString());
                // Response.End stops the page after the XML is written, so no page markup follows
                // it.
                Response.End();
            }
        }
    }
}
