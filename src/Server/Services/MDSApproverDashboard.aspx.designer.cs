namespace Server.Services
{
    public partial class MDSApproverDashboard
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
