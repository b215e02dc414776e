public partial class ViewImages
{
    /// <summary>
    /// form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// pnlThumbs control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Panel pnlThumbs;

    /// <summary>
    /// imgMain control.
    /// </summary>
    protected global::System.Web.UI.WebControls.Image imgMain;
}
