public partial class KeyGeneration
{
    /// <summary>
    /// scrambledKeys control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox scrambledKeys;

    /// <summary>
    /// ModuleNameValue control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox ModuleNameValue;

    /// <summary>
    /// ModuleSetValue control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox ModuleSetValue;

    /// <summary>
    /// Form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

    /// <summary>
    /// Label1 control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Label1;

    /// <summary>
    /// ModuleName control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label ModuleName;

    /// <summary>
    /// ModuleSet control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label ModuleSet;

    /// <summary>
    /// Submit control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlInputSubmit Submit;
}
