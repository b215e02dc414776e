public partial class ViewToken
{
    /// <summary>
    /// scrambledKeys control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox scrambledKeys;

    /// <summary>
    /// Form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

    /// <summary>
    /// Label1 control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Label1;

    /// <summary>
    /// Submit control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlInputSubmit Submit;

    /// <summary>
    /// clearKeys control.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox clearKeys;
}
