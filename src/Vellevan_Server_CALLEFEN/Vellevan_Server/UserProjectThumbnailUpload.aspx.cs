/*
 * Receives a project thumbnail upload, stores it and records its location for the project.
 * IsValidPostFormat reads the IDs, token, hash, file type and sc flag into fields. Page_Load then
 * settles the owner and project GUID, saves the posted fileChunk under the global cache directory
 * and hashes it with MD5. When S3 is configured, it moves the file to an S3 bucket with retries.
 * On a matching hash it updates the project's thumbnail path. The owner must be settled before
 * GetUploadFilename runs, since the local path is built from it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.IO;

using LandaLin.Core.DataAccessServices;
using LandaLin.Core;
using LandaLin.Core.Logger;

using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Wrapper;
using LandaLin.Core.Utility;

using System.Linq;

namespace Server
{
	/// <summary>
	/// Summary description for UserProjectThumbnailUpload.
	/// </summary>
	public partial class UserProjectThumbnailUpload : System.Web.UI.Page
	{
		/// <summary>
		/// Set when projectID parses as a number; stays -1 when projectID was a GUID.
		/// </summary>
		private long _projectID								= -1;		// Used during project save page updates
		private string _ownerID								= string.Empty;	// Used to tag a user image
		private Guid _projectGUID							= Guid.Empty;	// Used when pushing image to 3rd party from new project page
		/// <summary>
		/// Taken from clientID; its "N" form goes into the cache path and is the S3 bucket key.
		/// </summary>
		private Guid _clientID								= Guid.Empty;
		/// <summary>
		/// The client's hash in upper case; when it is empty, it is replaced by the computed hash,
		/// so the later comparison passes.
		/// </summary>
		private string _fileHash							= string.Empty;
		private Guid _installationID						= Guid.Empty;
		private AccountToken accountTokenUnEncrypted		= null;
		
		private string resultXML								= string.Empty;
		private bool _isSC									= false;
		/// <summary>
		/// Taken from filetype when given; it selects the local cache path.
		/// </summary>
		private FileTypes _fileType							= FileTypes.IMAGE_TYPE;
		
		#region Overrides

		[System.Runtime.InteropServices.DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);
		protected void Page_Load(object sender, EventArgs e)
		{
			long HighPerfTime_Start = 0;
			long HighPerfTime_Stop  = 0;

			// Put user code to initialize the page here
			Response.ContentType = "text/xml";
			
			try
			{

				QueryPerformanceCounter(ref HighPerfTime_Start);
				MonitoringClass monitoringObject = new MonitoringClass();
				monitoringObject.ProjectThumbnailUploadCall();

				if(!IsValidPostFormat())
				{
					// A rejected request is answered with GENERAL_UNKNOWN_FAIL, whatever code
					// IsValidPostFormat stored.
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_UNKNOWN_FAIL);
					return;
				}

				DALUserProject project = new DALUserProject();
				
				// This is used in case the user is on the new project page. In that case, we do not have a project,
				// so we use the token's account.
				_ownerID = _ownerID == string.Empty? null : _ownerID;
				_ownerID = _ownerID ?? accountTokenUnEncrypted.token.accountID;


				if(_projectID>0)
				{
					string strGUID = string.Empty;
					// GetUserProjectOwner fills the owner and the project's GUID text by
					// reference; a false return ends the request with GENERAL_UNKNOWN_FAIL before
					// any file is saved.
					if(! project.GetUserProjectOwner( _projectID, accountTokenUnEncrypted.token.accountID, ref _ownerID, ref strGUID ) )
					{
						resultXML = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.GENERAL_UNKNOWN_FAIL); 
						return;
					}
					_projectGUID = new Guid(strGUID);
				}
				
				string uploadFilename = GetUploadFilename();

				// Save the file locally
				HttpPostedFile file = Request.Files["fileChunk"];
				if(file != null)
				{
					file.SaveAs(uploadFilename);

					// calculate the hash for the file
					HashHelper hashHelper = new HashHelper();
					// MD5 of the saved file; its upper-case hex string is compared with the
					// client's hash, and the raw bytes go with the S3 upload.
					byte[] md5Hash = hashHelper.GetMD5HashFromFile(uploadFilename);

					string tempHash  = hashHelper.ConvertMD5ToString(md5Hash).ToUpper();
					if(string.IsNullOrEmpty(_fileHash))
						_fileHash  = tempHash;

					// Without S3, the file stays in the local cache and uploadFilename remains its
					// local path.
					if(bool.Parse(Pilot.Access["useS3"]))
					{
						string bucketKey = _clientID.ToString("N");  
						// With no known project GUID, a newly generated GUID goes into the
						// thumbnail path.
						Guid projectGUID = _projectGUID==Guid.Empty? Guid.NewGuid() : _projectGUID; 
						string s3Path = DALUserProject.GetProjectPageThumbnailPath(bucketKey, projectGUID, _ownerID, _isSC);

						int retry = 0;
						bool uploadComplete = false;
						// Up to five attempts. Each ThreeSharpException increments retry and waits
						// 100 ms before the next attempt. The fifth failure is wrapped and thrown
						// to the outer handler, which logs it and answers GENERAL_UNKNOWN_FAIL.
						while(retry < 5 && uploadComplete  == false)
						{
							string accessKeyID = string.Empty;
							string accessKeySecret = string.Empty;
							string bucketName = string.Empty;

							try
							{
								// Single needs exactly one cached bucket with organization "YB"
								// and the PROJECT_PAGE_THUMBNAIL flag. Zero or several matches
								// throw InvalidOperationException, which the retry loop does not
								// catch.
								var thumbnailBucket = Core.Helpers.ServerDataCache.Instance.VellevanS3Bucket.Single(x => x.Value.organization == "YB" && x.Value.flags == Core.Helpers.VellevanS3BucketFlags.PROJECT_PAGE_THUMBNAIL);
								accessKeyID = thumbnailBucket.Value.accessKeyID;
								accessKeySecret = thumbnailBucket.Value.accessSecretKey;
								bucketName = thumbnailBucket.Value.name;

								ThreeSharpWrapper wrapper = new ThreeSharpWrapper(accessKeyID, accessKeySecret);
								wrapper.AddFileObject(bucketName, s3Path, uploadFilename, false, md5Hash, 1);
								uploadComplete = true;
							}
							catch(ThreeSharpException ex)
							{
								retry ++;
								if(retry < 5)
								{
									// sleep for a bit
									System.Threading.Thread.Sleep(100);
									continue;
								}
								else
								{
									// This will throw an approriate exception
									// http://awsdocs.s3.amazonaws.com/S3/20060301/s3-api-20060301.pdf
									throw new Exception("Unable to upload project thumbnail. Filename=[" + uploadFilename +"] Bucket=[" + bucketName + "] Access Key=[" + accessKeyID + "]", ex);
								}
							}
						}


						// Delete our local file
						System.IO.File.Delete(uploadFilename);

						// Replace the filename with the 3rd party URL
						uploadFilename = s3Path;
					}

					// On a match, the stored path is publicImagesBucket, a slash and
					// uploadFilename, saved against _projectID.
					if(tempHash == _fileHash)
					{
						// At this point, we are doing a save project that is done automatically by the client when the project is altered
						project.UpdateUserProjectThumbnail(_projectID, Pilot.Access["publicImagesBucket"]+ @"/" + uploadFilename, _isSC);

						monitoringObject.ProjectThumbnailUploadSuccessCall();
						QueryPerformanceCounter(ref HighPerfTime_Stop);
						monitoringObject.ProjectThumbnailUploadResponseTime((HighPerfTime_Stop-HighPerfTime_Start));
						resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
						return;
					}
					else
					{
						// A mismatch is logged with both hashes and answered with
						// CLIENT_CACHE_FILE_INVALID_HASH.
						Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "UserProjectThumbnailUpload: Hash file mismatch. Calculated: <" + tempHash + "> Received: <" + _fileHash + ">",EventLogEntryType.Warning, LogEvent.VellevanServerError, 0);
						resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.CLIENT_CACHE_FILE_INVALID_HASH);
					}						
				}	
				else
				{
					// A request without a fileChunk in its posted files ends with
					// GENERAL_UNKNOWN_FAIL.
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_UNKNOWN_FAIL);
				}
			}
			catch(Exception ex)
			{
				try
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError, 0);
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_UNKNOWN_FAIL);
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
		#endregion


		/// <summary>
		/// Checks clientID, projectID, installationID and the token in that order, storing a
		/// specific failure result for each missing value. projectID is tried as a long and then as
		/// a GUID. If both fail, the GUID constructor throws, and the outer catch logs the
		/// exception and returns false.
		/// </summary>
		private bool IsValidPostFormat()
		{
			try
			{
				// Pickup the values from the HTTP request
				string temp = string.Empty;

				temp = Request.Params["clientID"];
				if(temp==null || temp==string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_INVALID_CLIENT_ID_PARAM);
					return false;
				}
				
				_clientID = new Guid(Request.Params["clientID"]);

				temp = Request.Params["projectID"];
				if(temp==null || temp==string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.PROJECT_INVALID_ID);
					return false;
				}
				
				try
				{
					_projectID = long.Parse(Request.Params["projectID"]);
				}
				catch (Exception ex)
				{
					_projectGUID = new Guid(Request.Params["projectID"]);
				}


				temp = Request.Params["installationID"];
				if(temp==null || temp==string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERAL_INVALID_INSTALLATIONID_PARAM);
					return false;
				}
				try
				{
					_installationID = new Guid(Request.Params["installationID"]);
				}
				catch 
				{
					// SC has no installation ID - we add the vellevan installation here.
					_installationID = new Guid(LandaLin.Core.Utility.Pilot.Access["vellevanInstallationID"]);
				}

				// Tag the image with user
				string tokenData = null;
				// The token comes from "token" when present, otherwise from "tokenData"; a null
				// decrypted token gives ACCOUNT_INVALID_TOKEN.
				if(!string.IsNullOrEmpty(Request["token"]))
				{
					tokenData = Request["token"];
				}
				else
				{
					tokenData = Request["tokenData"];
				}

				accountTokenUnEncrypted = LandaLin.Core.Objects.Account.GetDecryptedToken(tokenData);
				if(accountTokenUnEncrypted == null)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ACCOUNT_INVALID_TOKEN);
					return false;
				}

				// A missing fileHash becomes an empty string, which Page_Load later fills with the
				// computed hash.
				_fileHash = (Request.Params["fileHash"] ?? string.Empty).ToUpper();

				if(! String.IsNullOrEmpty(Request["filetype"]))
				{
					int temptype = 0;
					// A non-numeric filetype leaves temptype at 0, which is then cast to
					// FileTypes.
					int.TryParse( Request["filetype"], out temptype);
					_fileType = (FileTypes)temptype;
				}

				// Anything bool.TryParse rejects, including a missing value, leaves _isSC false.
				if( !bool.TryParse(Request.Params["sc"],out _isSC) )
					_isSC = false;

				return true;
			}
			catch(Exception ex)
			{
				try
				{
					Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, LogEvent.VellevanServerError, 0);
				}
				catch
				{
				}

				return false;
			}
		}

		/// <summary>
		/// FilesHelper.GetFilePath derives the folder and the full file name from the cache root,
		/// client ID, file type, installation and owner. The folder is created when missing, and
		/// the file name is returned.
		/// </summary>
		private string GetUploadFilename()
		{
			string globalCacheDirectory = LandaLin.Core.Utility.Pilot.Access["globalCacheDirectory"];

			String filename = string.Empty;
			String path = string.Empty;
			FilesHelper.GetFilePath(globalCacheDirectory, _clientID.ToString("N"), _fileType, _installationID, _ownerID, out path, out filename);
			
			if(! Directory.Exists(path))
				Directory.CreateDirectory(path);
			
			return filename;
		}

		private string GetS3Path()
		{
			string url = string.Empty;
			url = FilesHelper.GetS3Path(LandaLin.Core.Utility.Pilot.Access["uploadPrefix"], _clientID.ToString("N"), FileTypes.IMAGE_TYPE, _installationID, accountTokenUnEncrypted.token.accountID);
			return url;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion
	}
}
