/*
 * Rebuilds image records for a client image ID that already exists in S3 storage, then notifies a
 * project of the added image through changesets, answering with JSON. Page_Load registers PageTask
 * as an async page task. PageTask validates the parameters through IsValidPostFormat, which fills
 * _clientID, _projectPK, _sectionID and accountTokenUnEncrypted, and then awaits Fix. Fix
 * downloads and registers the main image, falling back to the Raw file type, then fetches and
 * registers three more files from the Print bucket. It adds an account-to-image link if one is
 * absent and sends two changesets. resultJson is shared state: any JSON already set there takes
 * precedence over the generic result code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;
using LandaLin.Core.Helpers;
using LandaLin.Core.DataAccessServices;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

public class FixMissingImage : System.Web.UI.Page
{
    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    #region variables

    private Guid _clientID = Guid.Empty;
    private LandaLin.Core.FileTypes _imageType = 0;
    private AccountToken accountTokenUnEncrypted = null;
    /// <summary>
    /// JSON body written in PageTask's finally. IsValidPostFormat sets it on a token failure and
    /// the changeset reply in Fix sets it; the result code is used only when it is still empty.
    /// </summary>
    private string resultJson = string.Empty;
    private long _projectPK = 0;
    private string _sectionID = "";

    #endregion

    protected void Page_Load(object sender, EventArgs e)
    {
        RegisterAsyncTask(new PageAsyncTask(PageTask));
    }

    private async System.Threading.Tasks.Task PageTask()
    {
        Response.ContentType = "application/json";

        try
        {
            // The generic error JSON replaces any AccountTokenCheckFailed JSON set during
            // validation. The early write is discarded because the finally block clears the
            // response and writes resultJson again.
            if (!IsValidPostFormat())
            {
                try
                {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "CheckUserImage: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
                }
                catch { }
                resultJson = LandaLin.Core.ReturnCodesHelper.BuildResultJSON(LandaLin.Core.ReturnCodes.GenericSystemError);
                Response.Write(resultJson);
                return;
            }

            LandaLin.Core.ReturnCodes retCode = await Fix();

            // Fix leaves resultJson empty unless the changeset send ran, so the return code is
            // serialized only in that case.
            if (string.IsNullOrEmpty(resultJson))
                resultJson = LandaLin.Core.ReturnCodesHelper.BuildResultJSON(retCode);
        }
        catch (Exception ex)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
                resultJson = LandaLin.Core.ReturnCodesHelper.BuildResultJSON(LandaLin.Core.ReturnCodes.GenericSystemError);
            }
            catch { }
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(resultJson);
            Response.End();
        }
    }

    private async System.Threading.Tasks.Task<LandaLin.Core.ReturnCodes> Fix()
    {
        // Depends on IsValidPostFormat having set _clientID and accountTokenUnEncrypted. The image
        // type and the first file type tried both start at enum value 0.
        Guid clientID = this._clientID;
        string accountID = accountTokenUnEncrypted.token.accountID;

        UserImage.UserImageTypes imageType = 0;
        LandaLin.Core.FileTypes imageFileType = 0;

        // Returned as is when neither download succeeds.
        LandaLin.Core.ReturnCodes retCode = LandaLin.Core.ReturnCodes.BadUserImageID;

        // The bucket record supplies the name, key prefix, credentials and id used for paths,
        // downloads and registration.
        var s3Bucket = DALUserImage.GetS3Bucket((int)imageType);
        var imagePath = LandaLin.Core.FilesHelper.GetS3Path(s3Bucket.prefix, LandaLin.Core.Objects.UserImage.GetImagePrefix(imageType) + clientID.ToString("N"), imageFileType, clientID, accountID);
        var s3Ref = new S3Helper(s3Bucket.name, false, s3AccessKeyId: s3Bucket.accessKeyID, s3AccessKeyValue: s3Bucket.accessSecretKey);
        // GetTempFileName creates an empty .tmp file; only the returned name is rewritten with the
        // type's extension, so the download goes to that renamed path.
        var tempFilename = System.IO.Path.GetTempFileName().Replace(".tmp", "." + LandaLin.Core.FilesHelper.GetFileExtension(imageFileType));
        var imgFilename = "";
        bool success = false;
        success = s3Ref.GetFileFromS3(imagePath, tempFilename);
        // If the first object cannot be fetched, the key is rebuilt for the Raw file type and the
        // download is tried once more.
        if (!success)
        {
            imageFileType = LandaLin.Core.FileTypes.Raw;
            imagePath = LandaLin.Core.FilesHelper.GetS3Path(s3Bucket.prefix, LandaLin.Core.Objects.UserImage.GetImagePrefix(imageType) + clientID.ToString("N"), imageFileType, clientID, accountID);
            tempFilename = tempFilename.Replace("." + LandaLin.Core.FilesHelper.GetFileExtension(imageFileType), "." + LandaLin.Core.FilesHelper.GetFileExtension(LandaLin.Core.FileTypes.Raw));
            success = s3Ref.GetFileFromS3(imagePath, tempFilename);
        }
        // The remaining steps run only when one of the two downloads succeeded; otherwise retCode
        // stays BadUserImageID.
        if (success)
        {
            DALUserImage dalUserImage = new DALUserImage();
            long imagePK = 0;
            FileInfo fileInfo = new FileInfo(tempFilename);
            long length = fileInfo.Length;

            LandaLin.Core.HashHelper hashHelper = new LandaLin.Core.HashHelper();

            // The file's MD5 is stored as uppercase hex with its size; Convert.ToInt32 throws
            // OverflowException for files longer than int.MaxValue bytes (about 2 GB).
            byte[] hash = hashHelper.GetMD5HashFromFile(tempFilename);
            string md5hash = hashHelper.ConvertMD5ToString(hash).ToUpper();
            dalUserImage.RegisterNewImage(accountID, clientID.ToString("N"), imagePath, md5hash, 100,
                System.Convert.ToInt32(length), (int)imageType, Guid.NewGuid(),
                s3Bucket.id, out retCode, out imagePK, true);
            // Any code other than zero ends Fix and is returned unchanged, so the later records
            // are not registered.
            if (retCode != 0)
            {
                return retCode;
            }

            // Second file: the Print variant from the Print bucket. The download's return value is
            // ignored; if the file did not arrive, Image.FromFile throws and PageTask's catch
            // reports GenericSystemError.
            tempFilename = System.IO.Path.GetTempFileName().Replace(".tmp", "." + LandaLin.Core.FilesHelper.GetFileExtension(imageFileType));
            s3Bucket = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.Print);
            imagePath = LandaLin.Core.FilesHelper.GetS3Path(s3Bucket.prefix, LandaLin.Core.Objects.UserImage.GetImagePrefix(UserImage.UserImageTypes.Print) + clientID.ToString("N"), imageFileType, clientID, accountID);
            s3Ref = new S3Helper(s3Bucket.name, false, s3AccessKeyId: s3Bucket.accessKeyID, s3AccessKeyValue: s3Bucket.accessSecretKey);
            s3Ref.GetFileFromS3(imagePath, tempFilename);

            // Only the pixel width and height are kept, for the addImage changeset; disposing
            // right away releases the lock Image.FromFile holds on the file.
            System.Drawing.Image thumbImg = Image.FromFile(tempFilename);
            int imageWidth;
            int imageHeight;
            try
            {
                imageWidth = thumbImg.Width;
                imageHeight = thumbImg.Height;
            }
            finally { if (thumbImg != null) thumbImg.Dispose(); }
            thumbImg = null;

            fileInfo = new FileInfo(tempFilename);
            length = fileInfo.Length;
            // The changeset gets the temp file's name, not the S3 key.
            imgFilename = fileInfo.Name;

            hash = hashHelper.GetMD5HashFromFile(tempFilename);
            md5hash = hashHelper.ConvertMD5ToString(hash).ToUpper();
            dalUserImage.RegisterNewImage(accountID, clientID.ToString("N"), imagePath, md5hash, 100,
                System.Convert.ToInt32(length), (int)UserImage.UserImageTypes.Print, Guid.NewGuid(),
                s3Bucket.id, out retCode, out imagePK, true);
            if (retCode != 0)
            {
                return retCode;
            }

            // The third and fourth files use the Print key prefix and register as Audio and Raw
            // types respectively. imagePath is built before s3Bucket is reloaded, so it uses the
            // bucket record from the previous step.
            tempFilename = System.IO.Path.GetTempFileName().Replace(".tmp", "." + LandaLin.Core.FilesHelper.GetFileExtension(imageFileType));
            imagePath = LandaLin.Core.FilesHelper.GetS3Path(s3Bucket.prefix, LandaLin.Core.Objects.UserImage.GetImagePrefix(UserImage.UserImageTypes.Print) + clientID.ToString("N"), imageFileType, clientID, accountID);
            s3Bucket = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.Print);
            s3Ref = new S3Helper(s3Bucket.name, false, s3AccessKeyId: s3Bucket.accessKeyID, s3AccessKeyValue: s3Bucket.accessSecretKey);
            s3Ref.GetFileFromS3(imagePath, tempFilename);

            fileInfo = new FileInfo(tempFilename);
            length = fileInfo.Length;

            hash = hashHelper.GetMD5HashFromFile(tempFilename);
            md5hash = hashHelper.ConvertMD5ToString(hash).ToUpper();
            dalUserImage.RegisterNewImage(accountID, clientID.ToString("N"), imagePath, md5hash, 100,
                System.Convert.ToInt32(length), (int)UserImage.UserImageTypes.Audio, Guid.NewGuid(),
                s3Bucket.id, out retCode, out imagePK, true);
            if (retCode != 0)
            {
                return retCode;
            }

            tempFilename = System.IO.Path.GetTempFileName().Replace(".tmp", "." + LandaLin.Core.FilesHelper.GetFileExtension(imageFileType));
            imagePath = LandaLin.Core.FilesHelper.GetS3Path(s3Bucket.prefix, LandaLin.Core.Objects.UserImage.GetImagePrefix(UserImage.UserImageTypes.Print) + clientID.ToString("N"), imageFileType, clientID, accountID);
            s3Bucket = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.Print);
            s3Ref = new S3Helper(s3Bucket.name, false, s3AccessKeyId: s3Bucket.accessKeyID, s3AccessKeyValue: s3Bucket.accessSecretKey);
            s3Ref.GetFileFromS3(imagePath, tempFilename);

            fileInfo = new FileInfo(tempFilename);
            length = fileInfo.Length;

            hash = hashHelper.GetMD5HashFromFile(tempFilename);
            md5hash = hashHelper.ConvertMD5ToString(hash).ToUpper();
            dalUserImage.RegisterNewImage(accountID, clientID.ToString("N"), imagePath, md5hash, 100,
                System.Convert.ToInt32(length), (int)UserImage.UserImageTypes.Raw, Guid.NewGuid(),
                s3Bucket.id, out retCode, out imagePK, true);
            if (retCode != 0)
            {
                return retCode;
            }

            // add account image mapping if it's missing
            // get image pk
            using (var database = LandaLin.Core.DBContext.LandaLinDataContext.GetInstance())
            {
                // Matches stored image rows on the client ID in "N" format and takes the pk of the
                // first row returned.
                var images = from x in database.Images 
                             where x.clientID == clientID.ToString("N")
                             select x;
                if (images.Count() > 0)
                {
                    var storedImagePK = images.ToList()[0].pk;
                    var accountImage = from x in database.AccountImages
                                       where x.accountID == accountID
                                       && x.imagePK == storedImagePK
                                       select x;
                    // The link is inserted only when no row ties this account to that image. The
                    // query compares accountID as given, while the new row stores it with hyphens
                    // removed.
                    if (!accountImage.Any())
                    {
                        var newAccountImage = new LandaLin.Core.DBContext.AccountImage();
                        newAccountImage.accountID = accountID.Replace("-", "");
                        newAccountImage.imagePK = storedImagePK;
                        database.AccountImages.InsertOnSubmit(newAccountImage);
                        database.SubmitChanges();
                        newAccountImage = null;
                    }
                }
            }

            // write to changeset
            var jsonObjects = new List<Object>();
            // The changeset uses the raw clientID parameter text rather than _clientID, along with
            // the file name and pixel size read above.
            Object func = LandaLin.Core.Utility.ProjectCache.GetChangesetAddImage(Request.Params["clientID"], imgFilename, imageWidth, imageHeight,
                    "", "", null, "n");
            jsonObjects.Add(func);

            // send addImageRef changeset
            func = LandaLin.Core.Utility.ProjectCache.GetChangesetAddImageRef(Request.Params["clientID"], _sectionID, null);
            jsonObjects.Add(func);

            // The reply from sending both changesets to project _projectPK becomes the response
            // body. retCode still holds the last registration's code, which PageTask ignores once
            // resultJson is set.
            resultJson = await LandaLin.Core.Utility.ProjectCache.SendChangesets(_projectPK, jsonObjects.ToArray(), "");

            dalUserImage = null;
            fileInfo = null;
            hashHelper = null;
            hash = null;
            md5hash = null;
            jsonObjects = null;
            func = null;
        }

        return retCode;
    }

    /// <summary>
    /// Guid.Parse and long.Parse throw on missing or malformed values; these exceptions are logged
    /// and give false. A token that decrypts to null sets an AccountTokenCheckFailed result and
    /// also returns false.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            _clientID = Guid.Parse(Request.Params["clientID"]);
            _projectPK = long.Parse(Request.Params["projectPK"]);
            _sectionID = Request.Params["sectionID"];
            accountTokenUnEncrypted = LandaLin.Core.Objects.Account.GetDecryptedToken(Request.Params["tokenData"]);

            if (accountTokenUnEncrypted == null)
            {
                resultJson = LandaLin.Core.ReturnCodesHelper.BuildResultJSON(LandaLin.Core.ReturnCodes.AccountTokenCheckFailed);
                return false;
            }
            
            return true;
        }
        catch (Exception e)
        {
            try
            {
                LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e, (int)LandaLin.Core.EventId.EvdalinServerGeneralError, 0);
            }
            catch { }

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
