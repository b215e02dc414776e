namespace Server.Services
{
    public partial class MDSAddTypeLayout
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
