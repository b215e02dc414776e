public partial class ViewProjects
{
    /// <summary>
    /// Form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

    /// <summary>
    /// Label1 control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Label Label1;

    /// <summary>
    /// userProjects control.
    /// </summary>
    protected global::System.Web.UI.WebControls.DataGrid userProjects;
}
