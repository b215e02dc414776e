/*
 * Form page that decrypts the text entered in scrambledKeys and shows the result in clearKeys. On
 * submit it calls VellevanEncryptionModule.processField with fixed "LandaLin.Account" and "Login"
 * arguments and the kDecrypt operation.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using LandaLin.Core;

/// <summary>
/// .aspx for decrypting a login token
/// </summary>
public partial class ViewToken : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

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

    protected void unencryptToken()
    {
        // Any exception from the call is not caught here.
        this.clearKeys.Text = VellevanEncryptionModule.processField("LandaLin.Account", "Login", this.scrambledKeys.Text, VellevanEncryptionModule.Operations.kDecrypt);
    }

    protected void ModuleNameValue_TextChanged(object sender, EventArgs e)
    {
    }
    
    /// <summary>
    /// The submit button is the only trigger for decryption on this page.
    /// </summary>
    protected void Submit_ServerClick(object sender, EventArgs e)
    {
        unencryptToken();
    }
}
