/*
 * Handles an export request for one project. It checks the account token and reads the project key
 * and an optional comma-separated recipient list, then passes the project, the token's account ID
 * and the filtered addresses to DALUserProject.ExportPSPA. Page_Load calls IsValidPostFormat
 * first, and that method fills the token, project key and address fields that the rest of
 * Page_Load reads. Every path, failures included, ends in the finally block, which sends resultXML
 * as the text/xml response.
 */
using System;
using System.Diagnostics;
using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.Helpers;
using LandaLin.Core.Schemas;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;

public partial class ExportPSPA : System.Web.UI.Page
{
    /// <summary>
    /// Filled by TokenHelper.CheckToken inside IsValidPostFormat; Page_Load reads its account ID
    /// only after validation has succeeded.
    /// </summary>
    private AccountToken accountTokenUnEncrypted = null;
    private string resultXML = string.Empty;
    private long projectPK = -1;
    /// <summary>
    /// Stays null when the recipients parameter is absent or blank, and Page_Load then sends an
    /// empty address string.
    /// </summary>
    private string[] emails;

    /// <summary>
    /// Win32 high-resolution counter; its readings are counter ticks, not milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks);

    protected void Page_Load(object sender, EventArgs e)
    {
        Int64 timeBegin = 0;
        Int64 timeEnd = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref timeBegin);

            if (!this.IsValidPostFormat())
            {
                try
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "ExportProjectAds.Page_Load: invalid post format: <" + this.Request.RawUrl + ">", EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError);
                    // Replaces whatever result CheckToken may have written into resultXML, so
                    // every validation failure reports the same bad-post code.
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_CP_BAD_POST);
                }
                catch { }

                // Returning inside the try still runs the finally block, which sends resultXML.
                return;
            }
            string strMails = string.Empty;
            if (emails != null)
            {
                foreach (string mail in emails)
                {
                    // Entries without an '@' are dropped silently.
                    if (mail.Contains("@"))
                    {
                        // Each kept entry is preceded by a comma, so a non-empty result starts
                        // with one: the entries "p@q", "bob" and "r@s" give ",p@q,r@s".
                        strMails = strMails + "," + mail;
                    }
                }
            }
       
            ReturnCodes status = ReturnCodes.E_GENERIC_FAILURE;
            DALUserProject dalUserProject = new DALUserProject();
            dalUserProject.ExportPSPA(projectPK, accountTokenUnEncrypted.token.accountID, strMails, out status);

            // Any non-OK status from the export becomes the response's result code unchanged.
            if(status != ReturnCodes.OK)
            {
                this.resultXML = ReturnCodesHelper.BuildResultXML(status);
                return;
            }

            QueryPerformanceCounter(ref timeEnd);
            this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK);
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)EventId.EvdalinServerGeneralError);
                this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
            }
            catch { }
        }
        finally
        {
            // Clear discards anything already buffered, so the body carries only the result XML.
            this.Response.Clear();
            this.Response.ContentType = "text/xml";
            this.Response.Write(resultXML);
            this.Response.End();
        }
    }

    private bool IsValidPostFormat()
    {
        try
        {      
            // check account token
            ReturnCodes ret = TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(Pilot.Access["vellevanInstallationID"]), 
                ref accountTokenUnEncrypted, ref this.resultXML, true);
            // The token is read from the token parameter, or from tokenData when token is absent;
            // on failure CheckToken's text in resultXML is later replaced by Page_Load.
            if (ret != ReturnCodes.Success)
                return false;

            // TryParse writes 0 into projectPK when the parameter is missing or not a number, so
            // the initial -1 never survives this line.
            long.TryParse(Request.Params["projectPK"], out projectPK);

            string sMails = Request.Params["recipients"];
            if (!string.IsNullOrWhiteSpace(sMails))
            {
                // RemoveEmptyEntries drops the empty pieces left by doubled or trailing commas;
                // entries are not trimmed, so surrounding spaces stay on them.
                emails = sMails.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)EventId.EvdalinServerGeneralError);
            }
            catch { }

            // Any exception here is logged and the request is treated as a bad post. This includes
            // new Guid rejecting the configured installation ID.
            return false;
        }
    }
}
