/*
 * Returns the themes with a given status for a client type and subtype, as the XML produced by
 * DALThemes.GetThemesByStatus, with no ServiceResult wrapper.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;

namespace Server.Services.Themes
{
    public partial class GetThemesByStatus : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
            
                int clientTypeId = 0;
                int subTypeId = 0;

                string status = Request["status"];
                
                #region Parameter Validation

                
                // The single & evaluates both TryParse calls, so both ids are always parsed. The
                // request fails only when neither one parses, and an id that fails stays 0. For
                // example, clientTypeId=4 with no subTypeId passes with subTypeId 0.
                if (int.TryParse(Request["clientTypeId"], out clientTypeId) == false & int.TryParse(Request["subTypeId"], out subTypeId) == false)
                    throw new ArgumentException("A required argument is missing.", "subTypeId");

                // These exceptions are not inside any try block, so they propagate out of
                // Page_Load instead of being turned into XML.
                if (string.IsNullOrEmpty(status))
                    throw new ArgumentException("A required argument is missing.", "status");

                #endregion


                LandaLin.Core.DataAccessServices.DALThemes themeService = new LandaLin.Core.DataAccessServices.DALThemes();
                XElement themes = themeService.GetThemesByStatus(subTypeId, status, clientTypeId);


                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(themes.ToString());
                Response.End();

            }
        }
    }
}
