/*
 * Lists a user's projects in a data grid. On load, IsValidPostFormat parses the installationID
 * parameter as a Guid and checks the token parameter with TokenHelper.CheckToken, which fills
 * accountTokenUnEncrypted. On success it stores both values in session, and the project list for
 * that account is bound to the grid; otherwise a warning is logged and the grid stays unbound. A
 * grid command redirects to EditItem.aspx using the first cell's text as the id.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.Objects;
using System.Xml.Serialization;
using LandaLin.Core.Utility;

/// <summary>
/// viewer page for list of User's projects
/// </summary>
public partial class ViewProjects : System.Web.UI.Page

{
    protected void Page_Load(object sender, EventArgs e)
    {
        // This must run first, because it fills the account token used for the project query
        // below.
        if (!IsValidPostFormat())
        {
            try
            {
                // A logging failure is swallowed so the page still renders.
                Logger.SystemEventLog.WriteMessage(Settings.ServerProductVersion, "FileUpload.Page_Load: invalid post format", System.Diagnostics.EventLogEntryType.Warning);
            }
            catch { }
        }
        else 
        {
            DALUserProject dalProject = new DALUserProject();
            // The initial value is overwritten through the out parameter, and the result is not
            // inspected here.
            ReturnCodes returnCodes = ReturnCodes.kGenericError;
            userProjects.DataSource = dalProject.GetUserProjects(accountTokenUnEncrypted, out returnCodes);
            userProjects.DataBind();
        }
    }

    override protected void OnInit(EventArgs e)
    {
        //
        // Required for designer support
        //
        InitializeComponent();

        base.OnInit(e);
    }
    
    /// <summary>
    /// Designer support method
    /// </summary>
    private void InitializeComponent()
    {

        this.ID = "KeyInitializationForm";
    }

    /// <summary>
    /// Validate that the page was posted correctly
    /// </summary>
    /// <returns>bool: <c>true</c>, if posted correctly; otherwise it is <c>false</c>.</returns>
    private bool IsValidPostFormat()
    {
        try
        {
            // The Guid constructor throws on a missing or malformed value, and the catch below
            // turns that into false.
            _installationID = new Guid(Request.Params["installationID"]);
            
            string sKey;
            // CheckToken returns an int, and any value other than kSuccess rejects the request
            // before session is touched.
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, out sKey) != (int)ReturnCodes.kSuccess)
                return false;

            // Session is written only after the token check has passed.
            Session["installationID"] = _installationID;
            Session["token"] = Request.Params["token"];

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException(Settings.ServerProductVersion, ex);
            }
            catch { }
            return false;
        }
    }

    public void userProjects_Command(Object sender, DataGridCommandEventArgs e)
    {
        // The first column of the grid must hold the project ID for the redirect to work.
        TableCell cell = e.Item.Cells[0];
        string ProjectID = cell.Text;

        Response.Redirect("EditItem.aspx?id=" + ProjectID);
    }

    /// <summary>
    /// nop
    /// </summary>
    /// <param name="sender">as always</param>
    /// <param name="e">as always</param>
    protected void userProjects_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Stays null until IsValidPostFormat succeeds.
    /// </summary>
    private AccountToken accountTokenUnEncrypted = null;
    private Guid _installationID = Guid.Empty;
}
