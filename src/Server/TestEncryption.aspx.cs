/*
 * Backs a test form that runs VellevanEncryptionModule.processField on the entered text with the
 * entered module name and set. It encrypts or decrypts according to the Encrypt check box and
 * shows the result in scrambledText when Submit is clicked.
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

/// <summary>
/// Raw test encryption .aspx file
/// </summary>
public partial class TestEncryption : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Sets the form ID through InitializeComponent before the base initialization runs.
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

        this.ID = "TestEncryptionForm";
    }

    protected void processForm()
    {
        // The check box picks kEncrypt when checked and kDecrypt otherwise; the result replaces
        // the text box content.
        this.scrambledText.Text = VellevanEncryptionModule.processField(ModuleNameValue.Text, 
                                                                    ModuleSetValue.Text, 
                                                                    Text2Process.Text,
                                                                    (Encrypt.Checked) ? VellevanEncryptionModule.Operations.kEncrypt : VellevanEncryptionModule.Operations.kDecrypt);
    }

    protected void ModuleNameValue_TextChanged(object sender, EventArgs e)
    {
    }

    protected void Submit_ServerClick(object sender, EventArgs e)
    {
        processForm();
    }
    protected void scrambledText_TextChanged(object sender, EventArgs e)
    {

    }
}
