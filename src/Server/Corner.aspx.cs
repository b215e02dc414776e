using System;
using System.Web;
using System.Web.UI;

using Core.Helpers;

/// <summary>
/// Handles the retrieval of corner information.
/// </summary>
public class Corner : System.Web.UI.Page
{
    /// <summary>
    /// Main entry point for the application.
    /// </summary>
    /// <param name="sender">Not used but must be present.</param>
    /// <param name="e">Click event arguments.</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        if (!this.IsPostBack)
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(ServerDataCache.Instance.CornersXML);
            Response.End();
        }
    }
}
