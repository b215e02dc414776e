/*
 * On a request that is not a postback, generates new GUIDs and writes them as XML wrapped by
 * ReturnCodesHelper.BuildResultXML with SUCCESS.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.Linq;
using LandaLin.Core;
using System.Text;
namespace Server.Tools
{
    public partial class CreateGuid : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                StringBuilder sb = new StringBuilder("<Guids>");
                // Without a count parameter one GUID is made; a count of 0 or less yields an empty
                // <Guids></Guids>, and a non-numeric count makes int.Parse throw.
                int count = Request["count"] != null ? int.Parse(Request["count"]) : 1;
                for (int i = 1; i <= count; i++)
                {
                    sb.AppendFormat("<guid>{0}</guid>", Guid.NewGuid());
                }
                sb.Append("</Guids>");
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, sb.ToString()));
                Response.End();
            }
        }
    }
}
