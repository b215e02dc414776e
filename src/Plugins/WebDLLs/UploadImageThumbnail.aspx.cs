/*
 * Takes a posted thumbnail image for a client ID, with an optional project, and stores it via
 * DALMDSServerResource.AddImageThumbnail. It replies with XML holding the ID and thumbnail URL,
 * then sends a thumbnail changeset to ProjectCache. Page_Load only registers ProcessUploadAsync,
 * which runs later in the page lifecycle. That method validates the post, resolves the owner
 * (through the project when a project ID is given), saves and hashes the file, and stores it. In
 * its finally block it deletes the saved files and writes resultXML as text/xml.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;
using LandaLin.Core.Logger;
using LandaLin.Core.Objects;
using System.Collections.Generic;
using System.Xml.Linq;


namespace LandaLin.Core
{
	/// <summary>
	/// Important note. The file given must exist.
	/// </summary>
	public partial class UploadImageThumbnail : Page
	{
		/// <summary>
		/// Keeps the clientID string exactly as posted, so the changeset can use it. _clientID
		/// holds the reformatted Guid.
		/// </summary>
		private string _postedClientID;
		/// <summary>
		/// Stays -1 when projectID is missing or unparsable. Only a value above zero triggers the
		/// project owner lookup.
		/// </summary>
		private long _projectID = -1;
		/// <summary>
		/// Holds the posted Guid in the default "D" format (hyphenated). That exact form appears in
		/// the reply id and in the save path.
		/// </summary>
		private string _clientID = String.Empty;
		/// <summary>
		/// Nothing reads a file type from the post, so every upload is saved and stored as JPEG.
		/// </summary>
		private FileTypes _fileType = FileTypes.JPEG;
		private string _fileHash = string.Empty;
		private byte[] _fileHashMD5 = null;

		AccountToken accountTokenUnEncrypted = null;
		string resultXML = string.Empty;
		ReturnCodes _returnCode = ReturnCodes.Error_General;

		ArrayList filesToDelete = new ArrayList();

		private int _fileSize = 0;
		private string _ownerID = String.Empty;

		protected void Page_Load(object sender, EventArgs e)
		{
			// Only queues the async work. The upload itself runs later in the page lifecycle,
			// inside ProcessUploadAsync.
			RegisterAsyncTask(new PageAsyncTask(ProcessUploadAsync));
		}
		
		private async Task ProcessUploadAsync()
		{   
            try
            {                
                //Update header
                Response.ContentType = "text/xml";

                //Check the post have all the fields we need.
                if (!IsValidPostFormat())
                {
                    // This replaces whatever specific code IsValidPostFormat put in resultXML with
                    // Error_General.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_General);
                    return;
                }

                //************************************************
                // check user + project relations
                //************************************************
                DALUserProject dalUserProject = new DALUserProject();

                // The field starts empty, and nothing assigns it before this point, so the owner
                // becomes the token's account ID here.
                _ownerID = this._ownerID == String.Empty ? null : _ownerID;
                if (_ownerID == null)
                {
                    _ownerID = this.accountTokenUnEncrypted.token.accountID;
                }

                //************************************************
                // check user + project relations
                //************************************************
                if (_projectID > 0)
                {
                    string tempOwnerID = string.Empty;

                    // For a project upload, GetUserProjectOwner can replace _ownerID through its
                    // ref argument. This happens before the file is saved, because the save path
                    // includes the owner. A false result ends the request with Error_General.
                    if (!dalUserProject.GetUserProjectOwner(_projectID, this.accountTokenUnEncrypted.token.accountID, ref _ownerID, ref tempOwnerID))
                    {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_General);
                        return;
                    }
                }

				//Get uploaded filename on the server and the size
				string uploadFilename = string.Empty;

				//Start the process
				ReturnCodes returnCode = GetFileNameFromPost(ref uploadFilename);

				//Check for errors
				if (returnCode != ReturnCodes.No_Error)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
					return;
				}
				//Add things to database
				string newImageURL = String.Empty;

				var dal = new DALMDSServerResource();

				XElement image = null;

				// The project ID is passed as text, so "-1" is sent when no project was posted.
				string thumbnailURL = dal.AddImageThumbnail(_ownerID, _clientID, _projectID.ToString(), uploadFilename, _fileHashMD5, _fileType, out returnCode);

				if (returnCode == ReturnCodes.No_Error)
				{
					image = new XElement("Image",
						new XAttribute("id", _clientID),
						new XAttribute("url", thumbnailURL));

					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.No_Error, image.ToString());

					// The send is awaited before finally writes the reply, so the response waits
					// for it. If the send throws, the catch overwrites the success XML with
					// Error_General.
					await this.SendChangesets(thumbnailURL);
					return;
					
				}
				else
				{
					resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
				}

			}
            catch (Exception ex)
            {
                try
                {
                    Logger.Logger.SystemEventLog.WriteException(
                        "Vellevan Server, Version 0.1.0",
                        ex,
                        (int)EventId.EvdalinServerGeneralError,
                        0);
                    // Any exception becomes Error_General, unless _returnCode holds the
                    // retry-later code.
                    resultXML = ReturnCodesHelper.BuildResultXML(_returnCode == ReturnCodes.System_CantReachDatabase_RetryLater ? _returnCode : ReturnCodes.Error_General);
                }
                catch { }
            }
			finally
			{
                //Remove all the files 
                foreach (string filename in filesToDelete)
                {
                    try
                    {
                        if (System.IO.File.Exists(filename)) System.IO.File.Delete(filename);
                    }
                    catch (Exception)
                    {
                    }
                }

                //Set header and fire response.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                // Ends the response so that the page adds nothing after the XML.
                Response.End();
             }
		}

		/// <summary>
		/// Wraps a single page-thumbnail changeset, built from the posted client ID and the new
		/// URL, and sends it for _projectID. This happens even when _projectID is -1. The returned
		/// string is discarded by the caller.
		/// </summary>
		async Task<string> SendChangesets(string imageURL)
		{
			var changesets = new List<object>();

			var cs = ProjectCache.GetChangesetUpdatePageThumb(this._postedClientID, imageURL);
			changesets.Add(cs);

			return await ProjectCache.SendChangesets(this._projectID, changesets.ToArray(), "");
		}

		/// <summary>
		/// Mirrors the upload-saving logic of MDSUploadServerResource. It needs _clientID and
		/// _ownerID to be set, because GetUploadFilename builds the path from them.
		/// </summary>
		private ReturnCodes GetFileNameFromPost(ref string uploadFilename)
		{
			//Get the file that is being posted to the server
			HttpPostedFile file = Request.Files["fileChunk"];

			//Check for null values
			if (file == null)
			{
				// A post without a "fileChunk" file part gets Error_Invalid_MaximumImageSize.
				return ReturnCodes.Error_Invalid_MaximumImageSize;
			}

			//Get upload file name
			uploadFilename = GetUploadFilename(UserImage.UserImageTypes.RegularImage);

			//Save the correct file
			file.SaveAs(uploadFilename);
            //add in array of files to delete
            filesToDelete.Add(uploadFilename);


			//Save the file size
			_fileSize = file.ContentLength;

			//Calculate the hash of the file to make sure it was transferd properly.
			var hashHelper = new HashHelper();
			_fileHashMD5 = hashHelper.GetMD5HashFromFile(uploadFilename);
			// The hash is upper-cased to match the upper-cased client hash taken during
			// validation.
			string calculatedFileHash = hashHelper.ConvertMD5ToString(_fileHashMD5).ToUpper();

			// If the client sent no hash, nothing is verified and the calculated hash is adopted.
			if (String.IsNullOrEmpty(_fileHash))
			{
				_fileHash = calculatedFileHash;
			}
			else if (_fileHash != calculatedFileHash)
			{
				var err = "UploadImageThumbnail: Hash file mismatch. Calculated: <" + calculatedFileHash + "> Received: <" + _fileHash + ">";
				Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", err, EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError, 0);
				// The mismatched file is already queued in filesToDelete, so the finally block
				// removes it.
				return ReturnCodes.Error_Invalid_MD5Hash;
			}

			return ReturnCodes.No_Error;
		}

		private bool IsValidPostFormat()
		{
			try
			{
				//Check for client id
				_postedClientID = String.Empty;
				_postedClientID = Request.Params["clientID"];
				if ((_postedClientID == null) || _postedClientID == String.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_ClientID);
					return false;
				}

				//Get the client ID
				_clientID = (new Guid(Request.Params["clientID"])).ToString();

				//Fix up the hash so its always upper.
				_fileHash = Request.Params["fileHash"];
				if (_fileHash != null)
					_fileHash = _fileHash.ToUpper();

				//Get the account
				accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"] ?? Request["tokenData"]);
				if (accountTokenUnEncrypted == null)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_AccessTokenInvalid);
					return false;
				}

				//Validate the file format
				if (FilesHelper.GetFileExtension(_fileType) == string.Empty)
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_FileForamt);
					return false;
				}

				// The project ID is optional. A missing value (long.Parse of null) or a non-number
				// such as "abc" throws, the exception is swallowed, and _projectID stays -1.
				try
				{
					//get information about project's thumbnail
					_projectID = long.Parse(Request.Params["projectID"]);
				}
				catch (System.Exception) { }

				return true;
			}
			catch (Exception ex)
			{
				try
				{
					Logger.Logger.SystemEventLog.WriteException(
						"Vellevan Server, Version 0.1.0",
						ex,
						(int)EventId.EvdalinServerGeneralError,
						0);
				}
				catch { }
				return false;
			}
		}

		/// <summary>
		/// Builds the save path from the configured cache directory, the image prefix plus the
		/// client ID, the file type, the installation Guid and _ownerID. It creates the directory
		/// if it is missing and returns the full file name.
		/// </summary>
		private string GetUploadFilename(UserImage.UserImageTypes thisImageType)
		{
			string cacheDirectory = Pilot.Access["globalCacheDirectory"];
			string fullFileName = String.Empty;
			string fullPath = String.Empty;
			FilesHelper.GetFilePath(cacheDirectory, UserImage.GetImagePrefix(thisImageType) + _clientID, this._fileType, new Guid(Pilot.Access["vellevanInstallationID"]), this._ownerID, out fullPath, out fullFileName);
			//Check directory
			if (!System.IO.Directory.Exists(fullPath))
				System.IO.Directory.CreateDirectory(fullPath);
			return fullFileName;
		} 

		protected override void OnInit(EventArgs e)
		{
			// The components are initialized before the base OnInit runs.
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
		}
    }
}
