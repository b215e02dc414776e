/*
 * Returns the theme navigation XML from DALThemeNav for a language and an id. The response is
 * gzip-compressed when the client's Accept-Encoding allows it.
 */
using System;
using System.IO.Compression;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using LandaLin.Core.Objects;
using Account = LandaLin.Core.Objects.Account;

namespace Server.Services.Themes
{
    public partial class GetThemeNav : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                string id = Request["id"];
                string lang = Request["lang"];
                bool hasNoCollections = false;
                string includeNonPublished = Request["all"];
                // all is true only when the "all" field is exactly "1". Any other value, or no
                // value, leaves non-published themes out.
                bool allThemes = (!string.IsNullOrEmpty(includeNonPublished) && includeNonPublished == "1") ? true : false;

                string result = null;


                // A missing language defaults to "en".
                if (string.IsNullOrEmpty(lang)) lang = "en";

                LandaLin.Core.DataAccessServices.DALThemeNav themeNavService = new LandaLin.Core.DataAccessServices.DALThemeNav();
                result = themeNavService.GetAvailableMDSThemesNavXML(lang, id, hasNoCollections, allThemes);


                Response.Clear();
                Response.ContentType = "text/xml";

                if (Core.Helpers.CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
                {
                    // The gzip filter wraps the output stream, and the Content-Encoding header
                    // tells the client to expect compressed bytes. Both are set before
                    // Response.Write so that the whole body is compressed.
                    Response.Filter = new GZipStream(Response.Filter, CompressionMode.Compress);
                    Response.AppendHeader("Content-Encoding", "gzip");
                }

                Response.Write(result);
                Response.End();
            }
        }
    }
}
