namespace Server.Tools
{
    public partial class CreateGuid
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
