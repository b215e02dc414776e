/*
 * Shows thumbnails of a project's pages and its non-server images, with one larger image above
 * them. IsValidPostFormat first resolves the installation ID, client ID and token from the request
 * or from session and checks the token. It fills the account token and client ID fields, which
 * Page_Load uses to load the project and each image through the data access classes. Each
 * thumbnail posts back to this page with its image URL in the Img value, which Page_Load shows as
 * the main image on postback; on the first load the first thumbnail is shown.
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
using System.Drawing;
using System.Xml.Serialization;
using LandaLin.Core.Utility;

using System.IO;
using System.Data.SqlClient;

/// <summary>
/// .aspx Page Viewer that displays all the images associated with a project
/// </summary>
public partial class ViewImages : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // A failed check only logs the raw URL as a warning, ignoring logging errors, and renders
        // the page without thumbnails.
        if (!IsValidPostFormat())
        {
            try
            {
                Logger.SystemEventLog.WriteMessage(Settings.ServerProductVersion, "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning);
            }
            catch { }
        }
        else 
        {
            // Stripped from each stored file path below to turn it into a path under Images/.
            string cacheDir = Pilot.Access["globalCacheDirectory"];

            DALUserProject dalProject = new DALUserProject();
            ReturnCodes returnCodes = ReturnCodes.kGenericError;
            // Uses the account token and client ID set by IsValidPostFormat; any result other than
            // kSuccess leaves the page without thumbnails.
            Project theProject = dalProject.GetUserProjectXML(accountTokenUnEncrypted, _clientID, ref returnCodes);
            if (returnCodes != ReturnCodes.kSuccess)
                return;

            // Room for one thumbnail per page plus one per project image; j counts the slots
            // actually filled, and skipped server images leave trailing slots empty.
            int numImages = DALUserProject.GetProjectImagesCount(theProject.images, false) + theProject.pages.page.Length;
            ImageButton[] thumbs = new ImageButton[numImages];

            int j = 0;
            for (int i = 0; i < theProject.pages.page.Length; i++)
            {
                thumbs[j] = new ImageButton();
                DALUserImage dalImage = new DALUserImage();
                ReturnCodes retCodes = ReturnCodes.kGenericError;
                // Each page's id is parsed as a Guid and its image is looked up for this account.
                UserImage theImage = dalImage.GetImage(accountTokenUnEncrypted, new Guid(theProject.pages.page[i].id), ref retCodes);

                if (retCodes == ReturnCodes.kSuccess)
                {
                    // Example: cacheDir /data/cache/ and FilePath /data/cache/u1/p.jpg give
                    // Images/u1/p.jpg; an image with no path shows the notfound placeholder.
                    if (theImage.FilePath != null)
                        thumbs[j].ImageUrl = "Images/" + theImage.FilePath.Replace(cacheDir, "");
                    else
                        thumbs[j].ImageUrl = "Images/notfound.gif";

                    thumbs[j].Width = 160;
                    thumbs[j].Height = 100;
                    thumbs[j].BorderStyle = BorderStyle.Inset;
                    thumbs[j].BorderWidth = new Unit(2, UnitType.Pixel);
                    thumbs[j].AlternateText = Path.GetFileName(theImage.FilePath);
                    // Clicking a thumbnail posts back to this page with its URL as Img, which the
                    // postback branch below shows as the main image.
                    thumbs[j].PostBackUrl = "ViewImages.aspx?Img=" + thumbs[j].ImageUrl;
                    this.pnlThumbs.Controls.Add(thumbs[j]);
                }
                else
                {
                    // A failed lookup still adds a placeholder thumbnail, so each page keeps its
                    // place in the list.
                    thumbs[j].ImageUrl = "Images/notfound.gif";
                    thumbs[j].Width = 160;
                    thumbs[j].Height = 100;
                    thumbs[j].BorderStyle = BorderStyle.Inset;
                    thumbs[j].BorderWidth = new Unit(2, UnitType.Pixel);
                    thumbs[j].AlternateText = "Image not uploaded";
                    thumbs[j].PostBackUrl = "ViewImages.aspx?Img=" + thumbs[j].ImageUrl;                    
                    this.pnlThumbs.Controls.Add(thumbs[j]);
                }

                // The break after each thumbnail stacks them vertically in pnlThumbs.
                Label lab = new Label();
                lab.Text = "<br/>";
                this.pnlThumbs.Controls.Add(lab);

                j++;
            }


            // Builds thumbnails the same way for the project's images, continuing j after the
            // pages.
            for (int i = 0; i < DALUserProject.GetProjectImagesCount(theProject.images, false); i++)
            {
                if (theProject.images.image[i].isServerResource == true)
                {
                    // skip server's image since the page's point to the images
                    continue;
                }

                thumbs[j] = new ImageButton();
                DALUserImage dalImage = new DALUserImage();
                ReturnCodes retCodes = ReturnCodes.kGenericError;
                UserImage theImage = dalImage.GetImage(accountTokenUnEncrypted, new Guid(theProject.images.image[i].id), ref retCodes);

                if (retCodes == ReturnCodes.kSuccess)
                {
                    if (theImage.FilePath != null)
                        thumbs[j].ImageUrl = "Images/" + theImage.FilePath.Replace(cacheDir, "");
                    else
                        thumbs[j].ImageUrl = "Images/notfound.gif";

                    thumbs[j].Width = 160;
                    thumbs[j].Height = 100;
                    thumbs[j].BorderStyle = BorderStyle.Inset;
                    thumbs[j].BorderWidth = new Unit(2, UnitType.Pixel);
                    thumbs[j].AlternateText = Path.GetFileName(theImage.FilePath);
                    thumbs[j].PostBackUrl = "ViewImages.aspx?Img=" + thumbs[j].ImageUrl;
                    this.pnlThumbs.Controls.Add(thumbs[j]);
                }
                else
                {
                    thumbs[j].ImageUrl = "Images/notfound.gif";
                    thumbs[j].Width = 160;
                    thumbs[j].Height = 100;
                    thumbs[j].BorderStyle = BorderStyle.Inset;
                    thumbs[j].BorderWidth = new Unit(2, UnitType.Pixel);
                    thumbs[j].AlternateText = "Image not uploaded";
                    thumbs[j].PostBackUrl = "ViewImages.aspx?Img=" + theImage.ID.ToString();                    
                    this.pnlThumbs.Controls.Add(thumbs[j]);
                }

                Label lab = new Label();
                lab.Text = "<br/>";
                this.pnlThumbs.Controls.Add(lab);

                j++;
            }


            // On the first load the main image is the first thumbnail, which sits at index 0
            // whenever j is not zero; a postback shows the Img value sent by the clicked
            // thumbnail.
            if (!this.Page.IsPostBack)
            {
                if (j != 0)
                {
                    this.imgMain.ImageUrl = thumbs[0].ImageUrl;
                }
            }
            else
            {
                this.imgMain.ImageUrl = this.Request["Img"];
            }
        }
    }

    /// <summary>
    /// Sets the page ID through InitializeComponent before the base initialization.
    /// </summary>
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
    /// Validates that the correct request posting format was used
    /// </summary>
    /// <returns>bool: <c>true</c> valid, <c>false</c> invalid</returns>
    private bool IsValidPostFormat()
    {
        // Any exception, such as a malformed installationID or none in either request or session,
        // is logged and makes the format invalid.
        try
        {
            // Request values take precedence and are saved to session, so later postbacks without
            // them reuse the saved installation ID, client ID and token.
            if (Request["installationID"] != null)
            {                
                _installationID = new Guid(Request["installationID"]);
                Session["installationID"] = _installationID;
            }
            else
                _installationID = (Guid)Session["installationID"];
            
            _clientID        = Request.Params["clientID"];

            if (_clientID == null)
                _clientID = (string)Session["clientID"];
            else
                Session["clientID"] = _clientID;

            string token = Request["token"];
            if (token == null)
                token = (string)Session["token"];
            else
                Session["token"] = token;

            string sKey;
            // Only kSuccess counts as valid; on success CheckToken has filled
            // accountTokenUnEncrypted for Page_Load.
            if (TokenHelper.CheckToken(token, _installationID, ref accountTokenUnEncrypted, out sKey) != (int)ReturnCodes.kSuccess)
                return false;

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

    /// <summary>
    /// Takes the project ID from the first cell of the clicked grid row and redirects to
    /// EditItem.aspx with it.
    /// </summary>
    public void userProjects_Command(Object sender, DataGridCommandEventArgs e)
    {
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
    /// Set by IsValidPostFormat and read by Page_Load; they hold values for one request only, since
    /// ASP.NET creates a page instance per request.
    /// </summary>
    private AccountToken accountTokenUnEncrypted = null;
    private string _clientID = String.Empty;    
    private Guid _installationID = Guid.Empty;
}
