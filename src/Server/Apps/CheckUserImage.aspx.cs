/*
 * Answers a request asking whether a client's stored user image already meets a requested quality
 * and, if a file hash is posted, matches that hash. Page_Load first has IsValidPostFormat parse
 * the posted parameters into the page's fields. QueryDatabase then loads the stored image and
 * turns the comparison into a return code. The finally block writes whatever is in resultXML as
 * the XML response. Monitoring counters record each call, each success and the elapsed
 * performance-counter ticks.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Logger;
using LandaLin.Core.Objects;

public class CheckUserImage : System.Web.UI.Page
{
	private Guid _clientID = Guid.Empty;
	private int _quality = 0;
	private Guid _installationID = Guid.Empty;
	private string _fileHash = string.Empty;
	private AccountToken accountTokenUnEncrypted = null;
	private string resultXML = string.Empty;

	[DllImport("Kernel32.dll")]
	public static extern void QueryPerformanceCounter(ref long ticks);

	protected void Page_Load(object sender, EventArgs e)
	{
		long startTime = 0;
		long endTime = 0;

		Response.ContentType = "text/xml";

		try
		{
			// Start monitoring
			QueryPerformanceCounter(ref startTime);

			MonitoringClass monitoringClass = new MonitoringClass();
			monitoringClass.ImageUploadCheckCall();

			// validate post
			if (!IsValidPostFormat())
			{
				try
				{
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "CheckUserImage: invalid post format", EventLogEntryType.Warning, LogEvent.VellevanServerErrorPostFormat, 0);
				}
				catch
				{
				}
				// Returning still runs the finally block, which sends the result XML that
				// IsValidPostFormat left in resultXML.
				return;
			}

			ReturnCodes returnCode = (ReturnCodes)(ErrorCodes.SP_RETURNVALUE_NOT_INITIALIZED);
			// QueryDatabase throws when the lookup fails. The success counter and timing are then
			// skipped, and the catch sends the not-initialized code instead.
			QueryDatabase(ref returnCode);

			// Successful call
			monitoringClass.ImageUploadCheckSuccessCall();

			// End monitoring
			QueryPerformanceCounter(ref endTime);

			// This value is a difference of raw performance-counter ticks, not milliseconds.
			monitoringClass.ImageUploadCheckResponseTime(endTime - startTime);

			resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
		}
		catch (Exception exp)
		{
			try
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exp, LogEvent.VellevanServerError, 0);
				resultXML = ReturnCodesHelper.BuildResultXML((ReturnCodes)(ErrorCodes.SP_RETURNVALUE_NOT_INITIALIZED));
			}
			catch
			{
			}
		}
		finally
		{
			// stream xml
			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Write(resultXML);
			Response.End();
		}
	}

	private void QueryDatabase(ref ReturnCodes returnCode)
	{
		DALUserImage userImageAccessor = new DALUserImage();

		returnCode = (ReturnCodes)(ErrorCodes.SP_RETURNVALUE_NOT_INITIALIZED);

		LandaLin.Core.Objects.UserImage userImage = userImageAccessor.GetImage(accountTokenUnEncrypted, _clientID, ref returnCode);

		if (returnCode != ReturnCodes.Success)
			throw new Exception("Error while updating UserImage. Error code: " + returnCode.ToString());

		// The image counts as not uploaded if its stored quality is below the requested one (for
		// example, stored 2 and requested 3). It also counts as not uploaded if a hash was posted
		// and differs. Only the posted hash is uppercased; the stored hash is compared as it is.
		if (userImage.Quality < _quality || (_fileHash != string.Empty && _fileHash != userImage.FileHash))
			returnCode = ReturnCodes.UserImageNotUploaded;
		else
			returnCode = ReturnCodes.Success;
	}

	private bool IsValidPostFormat()
	{
		try
		{
			_clientID = new Guid(Request.Params["clientID"]);
			// int.Parse throws on a missing or non-numeric value, and the catch turns that into
			// the missing-or-invalid-parameters result.
			_quality = int.Parse(Request.Params["quality"].ToString().ToUpper());
			_installationID = new Guid(Request.Params["installationID"]);

			if (Request.Params["fileHash"] != null)
				_fileHash = Request.Params["fileHash"].ToString().ToUpper();
			else
				_fileHash = string.Empty;

			// A null token is reported as an authentication failure below.
			accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);

			if (accountTokenUnEncrypted == null)
			{
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
				return false;
			}

			// The "N" format gives 32 lowercase hex digits without hyphens, so the token's
			// installation ID must be stored in exactly that form.
			if (accountTokenUnEncrypted.token.installationID != _installationID.ToString("N"))
			{
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountNotAuthenticated);
				return false;
			}
			
			return true;
		}
		catch (Exception exp)
		{
			try
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exp, LogEvent.VellevanServerError, 0);
				resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_MissingOrInvalidParameters);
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
