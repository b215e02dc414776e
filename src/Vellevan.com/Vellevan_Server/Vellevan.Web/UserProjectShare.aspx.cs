/*
 * Shares a user project, or requests a proof of it, from a posted XML file. IsValidPostFormat
 * verifies the token against the configured installation ID with anonymous sending allowed, then
 * reads clientID, proofType, pagesToRender and serverProjectID. For plain shares it also verifies
 * a reCAPTCHA response through the configured verify URL. Page_Load then reads shareProjectXML,
 * rejects an empty body with BadXml, and sends the content either to RequestUserProjectProof or to
 * ShareUserProject. A successful reply carries the shared record's key.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Net;
using System.Text;
using System.Security.Cryptography;

using LandaLin.Core.Logger;
using LandaLin.Core;
using LandaLin.Core.Schemas.UserProject;
using LandaLin.Core.DataAccessServices;
using System.Net.Mail;
using LandaLin.Core.Schemas;
using Newtonsoft.Json;
using LandaLin.Core.Helpers;
using LandaLin.Core.Utility;

public class UserProjectShare : System.Web.UI.Page
{
    private AccountToken accountTokenUnEncrypted = null;
    /// <summary>
    /// -1 means a plain share; 0 or above names a ProofType and selects the proof path.
    /// </summary>
    private int proofType = -1;
    private string clientID;
    private string fbUID = string.Empty;
    private string resultXML = string.Empty;
    /// <summary>
    /// Empty unless pagesToRender is given; passed only to the proof request.
    /// </summary>
    private string pagesToRender = string.Empty;
    /// <summary>
    /// The -1 default is replaced by 0 when serverProjectID is missing or non-numeric, because
    /// TryParse writes 0 on failure.
    /// </summary>
    private long projectID = -1;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);
    protected void Page_Load(object sender, EventArgs e)
    {
        long start = 0;
        long stop = 0;
        Response.ContentType = "text/xml";
        try
        {
            QueryPerformanceCounter(ref start);
            MonitoringClass monitor = new MonitoringClass();
            monitor.ProjectShareCall();
            if (!IsValidPostFormat())
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "UserProjectShare.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning);
                    // Keeps a refusal that CheckToken already wrote; otherwise HandbackToCSApp is
                    // used.
                    if (resultXML == string.Empty)
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.HandbackToCSApp);
                }
                catch
                {
                }
                return;
            }
            HttpPostedFile xmlFile = Request.Files["shareProjectXML"];
            byte[] b = new byte[xmlFile.ContentLength];
            xmlFile.InputStream.Read(b, 0, b.Length);

            UTF8Encoding utf8 = new UTF8Encoding();
            string xmlContent = utf8.GetString(b);

            // An empty upload, or bytes that decode to nothing, is answered with BadXml.
            if (xmlContent == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadXml);
                return;
            }

            ReturnCodes rc = ReturnCodes.HandbackToCSApp;
            DALUserProject d = new DALUserProject();
            
            // Only ShareUserProject fills this, so a successful proof request answers with 0 as
            // the key.
            long userProjectSharedID = 0;

            if (proofType >= 0)
                d.RequestUserProjectProof(projectID, accountTokenUnEncrypted.token.accountID, clientID, xmlContent, this.pagesToRender, (ProofType)this.proofType, ref rc);
            else
                d.ShareUserProject(accountTokenUnEncrypted.token.accountID, clientID, xmlContent, ref rc, ref userProjectSharedID);

            // Either path reports failure through rc, and the success counters are skipped.
            if (rc != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(rc);
                return;
            }
            monitor.ProjectShareSuccessCall();
            
            QueryPerformanceCounter(ref stop);
            monitor.ProjectShareResponseTime(stop - start);

            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, "<UserProjectSharedPK>" + userProjectSharedID + "</UserProjectSharedPK>");
        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
            }
            catch
            {
            }
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    private bool IsValidPostFormat()
    {
        try
        {
            //For anonymous sending
            if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(Pilot.Access["vellevanInstallationID"]), ref accountTokenUnEncrypted, ref resultXML, true) != ReturnCodes.Success)
                return false;
            resultXML = string.Empty; // the token check's result stands only when it refuses

            string strVal = Request.Params["clientID"];
            if (strVal == null || strVal == string.Empty)
                return false;
            // Normalises clientID to 32 hex digits without hyphens, so braced or hyphenated forms
            // match. A non-GUID value throws and returns false.
            clientID = new Guid(strVal).ToString("N");

            fbUID = Request.Params["fbUID"];

            // The reset is needed because a failed TryParse leaves 0, which would otherwise select
            // a proof.
            if (!int.TryParse(Request.Params["proofType"], out proofType))
                proofType = -1;

            pagesToRender = Request.Params["pagesToRender"] != null ? Request.Params["pagesToRender"] : string.Empty;

            Int64.TryParse(Request.Params["serverProjectID"], out projectID);


            // The captcha is checked only for plain shares, not for proof requests.
            if (proofType < 0)
            {
                using (WebClient wc = new WebClient())
                {
                    // The client's response token is URL-encoded and sent with the configured
                    // secret as the query.
                    var checkUrl = string.Format("{0}?secret={1}&response={2}", Pilot.Access["recaptchaVerifyURL"], Pilot.Access["recaptchaSecretKey"], HttpUtility.UrlEncode(Request.Params["response"]));
                    var json = wc.DownloadString(checkUrl);
                    // A false Success rejects the request. A network or JSON failure throws and is
                    // caught below as false.
                    var captchaResult = JsonConvert.DeserializeObject<CaptchaResponse>(json);
                    if (!captchaResult.Success)
                        return false;
                }                
            }
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
            catch
            {
            }
            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
