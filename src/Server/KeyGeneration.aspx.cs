/*
 * Form page that generates an encryption key for a module name and set typed by the user.
 * Submitting calls VellevanEncryptionModule.keyInitialization and shows the resulting add element
 * to paste into Pilot.xml.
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
/// .aspx for new Pilot.xml encryption key generation
/// </summary>
public partial class KeyGeneration : System.Web.UI.Page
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

        // InitializeComponent runs before base.OnInit, so the page ID is set before base
        // initialization.
        base.OnInit(e);
    }
    
    /// <summary>
    /// Designer support method
    /// </summary>
    private void InitializeComponent()
    {

        this.ID = "KeyInitializationForm";
    }

    protected void generateKeys()
    {
        // Starts empty and is filled through the ref argument; the filled value becomes the value
        // attribute.
        string randomKeys="";
        VellevanEncryptionModule.keyInitialization(ModuleNameValue.Text, ModuleSetValue.Text, ref randomKeys);
        // The key name joins the two inputs with an underscore. For example, name "Mail" and set
        // "Prod" give key="Mail_Prod".
        this.scrambledKeys.Text = "Add the following key to the Pilot.xml: "
                                + "<add key=\""
                                + ModuleNameValue.Text
                                + "_"
                                + ModuleSetValue.Text
                                + "\" value=\""
                                + randomKeys
                                + "\" />";
    }

    protected void ModuleNameValue_TextChanged(object sender, EventArgs e)
    {
    }
    
    protected void Submit_ServerClick(object sender, EventArgs e)
    {
        generateKeys();
    }
}
