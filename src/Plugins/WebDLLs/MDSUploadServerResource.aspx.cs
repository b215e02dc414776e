/*
 * Accepts a posted asset file (background, thumbnail or sticker) plus form fields, and adds it to
 * the database once per product type. Page_Load first calls IsValidPostFormat, which reads the
 * post into the private fields. It then sets the owner from the decrypted token and calls
 * GetFileNameFromPost, which saves the file under a path built from those fields and checks its
 * MD5 against the client's hash. A switch on the asset type picks the DAL insert calls. resultXML
 * carries the reply, and filesToDelete collects the saved files. The finally block removes those
 * files and writes the reply, so every exit path, including an early return, sends exactly one XML
 * body.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Logger;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Xml.Linq;
using LandaLin.Core.Schemas.Backgrounds;


namespace LandaLin.Core
{
    /// <summary>
    /// Important note. The file given must exist.
    /// </summary>
    /// 
    public partial class MDSUploadServerResource : System.Web.UI.Page
    {
        /// <summary>
        /// Holds the posted clientID parsed as a Guid and formatted "N" (32 hex digits, no
        /// hyphens). It is used in the saved file name and in every DAL call.
        /// </summary>
        private string _clientID = string.Empty;
        /// <summary>
        /// This default is replaced by the posted fileType during validation.
        /// </summary>
        private FileTypes _fileType = FileTypes.JPEG; // default it to jpeg (this is override by the post values)
        /// <summary>
        /// Holds the client's hash, upper-cased. When the client sends none, it takes the hash
        /// calculated from the saved file.
        /// </summary>
        private string _fileHash = string.Empty;
        /// <summary>
        /// Holds the raw MD5 bytes of the saved file, which are passed to the DAL add calls.
        /// </summary>
        private byte[] _fileHashMD5 = null;
        private string _name = string.Empty;
        /// <summary>
        /// Lists the product types parsed from a comma-separated list. For stickers it always holds
        /// the single value -1.
        /// </summary>
        private List<int> _productTypes = new List<int>();
        /// <summary>
        /// Stays -1 until validation parses it. It is matched against the AssetTypes constants in
        /// the Page_Load switch.
        /// </summary>
        private int _assetType = -1;
        private string _categories = String.Empty;
        private string _tags = String.Empty;

        /// <summary>
        /// Stays null until validation decrypts the posted token. Its accountID becomes the owner
        /// of the upload.
        /// </summary>
        AccountToken accountTokenUnEncrypted = null;
        /// <summary>
        /// Holds the reply body that the finally block writes. If nothing assigns it, an empty
        /// string is sent.
        /// </summary>
        string resultXML = string.Empty;
        /// <summary>
        /// Only the catch block reads this. It reports System_CantReachDatabase_RetryLater when it
        /// holds that value, and Error_General otherwise.
        /// </summary>
        ReturnCodes _returnCode = ReturnCodes.Error_General;

        /// <summary>
        /// Collects the paths of the saved upload files. The list is also handed to each DAL add
        /// call, and every entry is deleted in the finally block.
        /// </summary>
        ArrayList filesToDelete = new ArrayList();

        private string _designerName = string.Empty;
        private string _editorName = string.Empty;
        private int _fileSize = 0;
        /// <summary>
        /// Must be set before GetUploadFilename runs, because the owner ID is part of the saved
        /// file path.
        /// </summary>
        private string _ownerID = string.Empty;


        protected void Page_Load(object sender, EventArgs e)
        {
            // The content type is set again after Response.Clear in finally, because Clear
            // discards headers.
            Response.ContentType = "text/xml";
            try
            {
                //Check the post have all the fields we need.
                if (!IsValidPostFormat())
                {
                    // A failure to log is swallowed so that it cannot replace the error reply.
                    try { Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "MDSUploadServerResource: invalid post format", EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError, 0); }
                    catch { }

                    // IsValidPostFormat sets a specific code for a missing field. After an
                    // exception inside it, resultXML is still empty, and this fallback supplies
                    // Error_General.
                    if (string.IsNullOrEmpty(resultXML)) resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_General);
                    // The return still runs the finally block, which writes the reply.
                    return;
                }

                //************************************************
                // check user + project relations
                //************************************************
                DALUserProject dalUserProject = new DALUserProject();
                
                // This comes after validation (the token is only known then) and before the file
                // is saved (the path needs the owner).
                _ownerID = accountTokenUnEncrypted.token.accountID;                
                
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
                var apiDAL = new DALMDSServerResource();

                XElement result = null;

                // Case labels must be compile-time constants, so the AssetTypes members compared
                // here are constant ints.
                switch (_assetType)
                {
                    case AssetTypes.Background:
                        // Makes one insert per product type. For example, productType "3,5" makes
                        // two calls. The loop stops at the first failure, and returnCode then
                        // holds that failing code.
                        foreach (int pType in this._productTypes)
                        {
                            apiDAL.AddMDSBackground(pType, this._assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out returnCode, filesToDelete, _categories, _tags, _designerName, _editorName);
                            if (returnCode != ReturnCodes.No_Error) break;
                        }
                        if(returnCode == ReturnCodes.No_Error)
                        {
                            DALBackgroundNav dalBkgNav = new DALBackgroundNav();
                            BackgroundsNavigation bkgNav = new BackgroundsNavigation();
                            // Reads the client's background navigation back after the inserts and
                            // replies with the first background of the first group. If either list
                            // is empty, the indexing throws and the outer catch replies with
                            // Error_General.
                            bkgNav.backgrounds = dalBkgNav.GetBackgroundNavByID(this._clientID, -1);
                            b_background bkg = new b_background();
                            bkg = bkgNav.backgrounds[0].background[0];

                            // The reply payload carries the new background's id, name and its
                            // three image URLs.
                            result = new XElement("Background",
                                    new XAttribute("id", bkg.id),
                                    new XAttribute("name", bkg.name),
                                    new XAttribute("thumbnail", bkg.thumbnail),
                                    new XAttribute("lowres", bkg.lowres),
                                    new XAttribute("highres", bkg.highres));

                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.No_Error, result.ToString());
                        }
                        else
                        {
                            resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
                        }
                        break;

                    // For thumbnails, the record is read back by client ID after all inserts
                    // succeed, and that record becomes the payload.
                    case AssetTypes.Thumbnail:
                        foreach (int pType in this._productTypes)
                        {
                            apiDAL.AddMDSThumbnail(pType, this._assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out returnCode, filesToDelete);
                            if (returnCode != ReturnCodes.No_Error) break;
                        }
                        if(returnCode == ReturnCodes.No_Error)
                        {
                            result = apiDAL.GetMDSThumbnail(_clientID);
                        }
                        
                        // The result is null either because an insert failed or because the
                        // read-back found nothing.
                        if (result != null)
                        {                            
                            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.No_Error, result.ToString());
                        }
                        else
                        {
                            // When the inserts succeeded but the read-back returned null, the
                            // reply is Error_Invalid_BackgroundNot_Found instead of success.
                            if(returnCode == ReturnCodes.No_Error) returnCode = ReturnCodes.Error_Invalid_BackgroundNot_Found;
                            resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
                        }
                        break;

                    // For stickers, _productTypes is always [-1], so exactly one insert runs, and
                    // the reply carries only the return code.
                    case AssetTypes.StickerType:
                        foreach (int pType in this._productTypes)
                        {
                            apiDAL.AddMDSSticker(pType, this._assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out returnCode, filesToDelete, _categories, _tags);
                            if (returnCode != ReturnCodes.No_Error) break;
                        }
                        resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
                        
                        break;

                    // Any other asset type number gets Error_Invalid_AssetTypeNotDefined, and no
                    // insert is made. The saved file is still removed in finally.
                    default:
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_AssetTypeNotDefined);
                        break;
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
                    // Any exception after validation turns into Error_General, unless _returnCode
                    // holds the retry-later code.
                    resultXML = ReturnCodesHelper.BuildResultXML(_returnCode == ReturnCodes.System_CantReachDatabase_RetryLater ? _returnCode : ReturnCodes.Error_General);
                }
                catch { }
            }
            finally
            {

                // Runs on success, failure and early return alike. A failed delete is ignored so
                // that the reply is still written.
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
                // Response.End stops page processing so that nothing is appended after the XML.
                Response.End();
            }
        }



        /// <summary>
        /// Needs IsValidPostFormat to have run and _ownerID to be set, since both feed the save
        /// path. Sets uploadFilename through the ref and returns No_Error, a missing-file code, or
        /// Error_Invalid_MD5Hash.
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
            // The hash is taken from the file as saved on disk, so it reflects what was actually
            // written.
            _fileHashMD5 = hashHelper.GetMD5HashFromFile(uploadFilename);
            // The hash is upper-cased to match the client hash, which validation also upper-cases.
            // Because of this, "ab12..." and "AB12..." compare equal.
            string calculatedFileHash = hashHelper.ConvertMD5ToString(_fileHashMD5).ToUpper();

            // If the client sent no hash, nothing is verified and the calculated hash is adopted.
            if (String.IsNullOrEmpty(_fileHash))
            {
                _fileHash = calculatedFileHash;
            }
            else if (_fileHash != calculatedFileHash)
            {
                var err = "MDSUploadServerResource: Hash file mismatch. Calculated: <" + calculatedFileHash + "> Received: <" + _fileHash + ">";
                Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", err, EventLogEntryType.Warning, (int)EventId.EvdalinServerGeneralError, 0);
                // The mismatched file is already in filesToDelete, so the finally block in
                // Page_Load removes it.
                return ReturnCodes.Error_Invalid_MD5Hash;
            }

            return ReturnCodes.No_Error;
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first one that is missing, setting
        /// its code in resultXML. Parse failures, such as a malformed Guid or a non-integer
        /// fileType, throw into the catch and return false with resultXML left empty.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                //Check for client id
                string param = string.Empty;
                param = Request.Params["clientID"];
                if ((param == null) || param == String.Empty)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_ClientID);
                    return false;
                }
                //get the client id
                _clientID = (new Guid(Request.Params["clientID"])).ToString("N");

                //Check for name
                param = Request.Params["name"];
                if ((param == null) || param == string.Empty)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_BackgroundName);
                    return false;
                }
                _name = Request.Params["name"];
                               
                //Check for fileType
                param = Request.Params["fileType"];
                if ((param == null) || param == string.Empty)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_FileForamt);
                    return false;
                }
                // Any integer casts to the enum. A value with no file extension is rejected by the
                // GetFileExtension check further down.
                _fileType = (FileTypes)int.Parse(Request.Params["fileType"]);

                //Check for assetType
                param = Request.Params["assetType"];
                if ((param == null) || param == string.Empty)
                {
                    //Check for background type image this is set inside the page application not to server
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_AssetTypeNotDefined);
                    return false;
                }
                _assetType = int.Parse(Request.Params["assetType"]);

                //Check for productType                
                param = Request.Params["productType"];
                // Stickers ignore any posted productType and use the single value -1.
                if (_assetType == AssetTypes.StickerType)
                {
                    param = "-1";
                }
                else if ((param == null) || param == string.Empty)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Error_Invalid_AssetTypeNotDefined);
                    return false;
                }

                // Each comma-separated part is parsed with int.Parse. "3, 5" gives 3 and 5, since
                // surrounding spaces are allowed. "3,,5" throws on the empty part, so validation
                // fails.
                string[] productTypes = param.Split(new char[] { ',' });
                foreach (string productType in productTypes)
                {
                    _productTypes.Add(int.Parse(productType));
                }

                //Check for file hash
                _fileHash = Request.Params["fileHash"];
                // The hash is optional. When it is absent, it stays null, and GetFileNameFromPost
                // then adopts the calculated hash.
                if (_fileHash != null)
                    _fileHash = _fileHash.ToUpper();

                //Get the account
                accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);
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

                // These four fields are optional. They may be null, and they are passed unchanged
                // to the background and sticker inserts.
                this._designerName = Request.Params["designerName"];
                this._editorName = Request.Params["editorName"];
                _categories = Request.Params["categories"];
                _tags = Request.Params["tags"];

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
        /// Builds the save path from the configured cache directory, the image-type prefix plus the
        /// client ID, the file type, the installation Guid and the owner. It creates the directory
        /// if it is missing and returns the full file name.
        /// </summary>
        private string GetUploadFilename(UserImage.UserImageTypes thisImageType)
        {
            //Get the correct directory to save to locally
            string cacheDirectory = Pilot.Access["globalCacheDirectory"];

            //Get the correct filename from DAL
            string fullFileName = string.Empty;
            string fullPath = string.Empty;
            FilesHelper.GetFilePath(
                cacheDirectory,
                UserImage.GetImagePrefix(thisImageType) + _clientID,
                _fileType,
                new Guid(Pilot.Access["vellevanInstallationID"]),
                _ownerID,
                out fullPath, out fullFileName);

            //Check directory
            if (!System.IO.Directory.Exists(fullPath))
                System.IO.Directory.CreateDirectory(fullPath);
            
            return fullFileName;
        } 

        /// <summary>
        /// The components are initialized before the base OnInit runs.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }
    }
}
