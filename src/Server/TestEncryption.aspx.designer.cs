public partial class TestEncryption
{
    /// <summary>
    /// Info control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Info;

    /// <summary>
    /// Form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

    /// <summary>
    /// Label1 control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Label1;

    /// <summary>
    /// Text2Process control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox Text2Process;

    /// <summary>
    /// ClearText control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label ClearText;

    /// <summary>
    /// ModuleNameValue control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox ModuleNameValue;

    /// <summary>
    /// ModuleName control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label ModuleName;

    /// <summary>
    /// ModuleSet control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label ModuleSet;

    /// <summary>
    /// ModuleSetValue control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox ModuleSetValue;

    /// <summary>
    /// Submit control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlInputSubmit Submit;

    /// <summary>
    /// scrambledText control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox scrambledText;

    /// <summary>
    /// Label2 control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Label2;

    /// <summary>
    /// Encrypt control.
    /// </summary>
    protected global::System.Web.UI.WebControls.CheckBox Encrypt;
}
