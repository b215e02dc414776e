/*
 * Handles an image upload request as an asynchronous page task and answers in XML, or in JSON when
 * changesets are requested. It reads the request parameters and token, works out which account
 * owns the target project and writes the posted file to a local cache directory. From there the
 * file is converted to JPEG (for PDFs) or to sRGB, turned upright from its EXIF orientation and
 * checked against the client's MD5 hash. It can also be resized into large, download and thumbnail
 * copies, and each file is sent to S3 and recorded against one user-image row. Raw PDFs skip these
 * steps: they are uploaded unchanged and queued for processing. IsValidPostFormat fills the
 * instance fields that every later step and path helper reads, and the finally block deletes every
 * path collected in filesToDelete and writes whichever result was last stored.
 */
using ExifReader;
using ImageMagick;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web;
using System.Drawing;
using Aurigma.GraphicsMill;
using System.Drawing.Imaging;
using System.Text;
using LandaLin.Core.Helpers;
using LandaLin.Core.DBContext;
using LandaLin.Core.Utility;
using LandaLin.Core.Logger;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Core.Helpers;
using Image = System.Drawing.Image;

/// <summary>
/// One instance serves one request, so the fields below carry that request's parsed parameters and
/// intermediate state between ProcessUploadAsync and its helpers.
/// </summary>
public class UserImageUpload : System.Web.UI.Page
{
    /// <summary>
    /// Raw token from the tokenData cookie or the token parameter; it is decrypted for the account
    /// check and also forwarded unchanged to ProjectCache.SendChangesets and in the PDF queue
    /// message.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// The clientID parameter exactly as sent; _clientID is its parsed Guid, which the file-path
    /// helpers format with "N" (32 hex digits, no dashes) and which the duplicate lookup compares
    /// against Images.clientID.
    /// </summary>
    private string _originalClientID = string.Empty;
    private Guid _clientID = Guid.Empty;
    /// <summary>
    /// Stays -1 when no projectID parameter is sent; the owner lookup only runs for values above
    /// zero.
    /// </summary>
    private long _projectID = -1;
    private FileTypes _fileType = FileTypes.Jpg;
    private string _fileHash = string.Empty;
    private int _imageType = 0;
    private string _thirdPartyUploadEmailAddress;
    private Nullable<long> _thirdPartyUploadProjectPK;
    private Guid _installationID = Guid.Empty;
    private int _fileQuality = 0;
    private int _fileSize = 0;
    private AccountToken accountTokenUnEncrypted;
    private bool _isPublic;
    private string resultXML = string.Empty;
    private string resultJSON = string.Empty;
    private bool _doCreateCopies = false;
    /// <summary>
    /// Starts null and is set to the token's account, then replaced by the project owner when a
    /// project is given; the path helpers and every S3 and database call use it, so it must be
    /// resolved before GetUploadFilename is called.
    /// </summary>
    private string _ownerID = null;
    private bool isYBUpload = true;
    /// <summary>
    /// Defaults to an internal error; only Error_InvalidImage, set by a failed PDF render or a
    /// failed copy, survives the outer catch, and UpdateUserImageCache also overwrites it through
    /// its out parameter.
    /// </summary>
    LandaLin.Core.ReturnCodes _returnCode = LandaLin.Core.ReturnCodes.Error_Internal;
    /// <summary>
    /// Chooses the response format: SetResult and WriteResult use JSON when it is true and XML
    /// otherwise, so it is set first in IsValidPostFormat to make later validation errors come back
    /// in the requested format.
    /// </summary>
    private bool _sendChangesets = false;
    private string _portraitID;
    private string _portraitImageID;
    private string sectionID;
    private string nodeID;
    private string _tags = null;
    private string _csDateTaken;
    private string _csDateLastModified;
    private string _csFilename;

    private const int MAX_IMAGE_DIMENSION = 3600;
    private const int MAX_IMAGE_DIMENSIONS = 7200;
    /// <summary>
    /// Passed as the last argument of every UploadImageToS3 call; MAX_IMAGE_DIMENSIONS is the limit
    /// handed to LimitDimensions for the resized final image.
    /// </summary>
    private const int MAX_IMAGE_PIXELS = 7200;
    /// <summary>
    /// Every temporary local path is added here as soon as it is created, and the finally block of
    /// ProcessUploadAsync deletes each one that still exists.
    /// </summary>
    private ArrayList filesToDelete = new ArrayList();


    /// <summary>
    /// High-resolution counter read at the start and end of a successful upload; the raw difference
    /// in counter units goes to the monitor's response-time call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    public static extern Int32 GetTickCount();

    /// <summary>
    /// The work is queued as a page async task so the awaited changeset calls run inside the page's
    /// asynchronous lifecycle instead of blocking Page_Load.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        RegisterAsyncTask(new PageAsyncTask(ProcessUploadAsync));
    }

    /// <summary>
    /// The whole response is produced in the finally block, so each early return and each exception
    /// still reaches file clean-up and WriteResult.
    /// </summary>
    private async Task ProcessUploadAsync()
    {
        long start = 0;
        long end = 0;
        long endIM = 0;
        long preS3 = 0;
        long postIM = 0;
        long postS3 = 0;
        long postDB = 0;

        string s3Path = "";
        string size = "";
        string jsonmetadata_message = "";

        // Only a default; WriteResult sets the content type again from _sendChangesets after
        // Response.Clear.
        Response.ContentType = "text/xml";

        // When qaTest is "1", the copy step deliberately throws and the failure branch skips its
        // S3 upload, letting that error path be exercised.
        string qaTest = Request.Params["qaTest"] != null ? Request.Params["qaTest"] : "0";

        try
        {
            QueryPerformanceCounter(ref start);

            MonitoringClass monitor = new MonitoringClass();
            monitor.ImageUploadCall();

            endIM = GetTickCount();

            // On a false result IsValidPostFormat has already stored an error result, so nothing
            // else runs and the finally block writes it.
            if (this.IsValidPostFormat())
            {
                // When present, this image is also removed from the project through a remove-image
                // changeset, both in the recovery branch and after a new upload with changesets.
                String deleteClientID = Request.Params["deleteClientID"];

                //Handle "recovery" for photos we have already uploaded.
                if (!string.IsNullOrEmpty(Request.Params["imageUploaded"]) && Request.Params["imageUploaded"] == "true")
                {
                    // Recovery path for a file the client reports as already uploaded: no file is
                    // read, and at most a remove-image changeset is sent for deleteClientID.
                    if (!String.IsNullOrWhiteSpace(deleteClientID))
                    {
                        List<object> changesets = new List<object>();
                        object changeset = ProjectCache.GetChangesetRemoveImage(deleteClientID);
                        changesets.Add(changeset);
                        await ProjectCache.SendChangesets(_projectID, changesets.ToArray(), _token);

                        this.SetResult(0, "<deletingImage>" + deleteClientID + "</deletingImage>");
                    }
                    else
                    {
                        this.SetResult(0, "<message>Image already uploaded, no action taken.</message>");
                    }
                }
                else
                {

                    // The token's account must own the projectID or be on its team; the image then goes to the project's owner
                    DALUserProject dalUserProject = new DALUserProject();
                    // Defaults the owner to the token's own account; GetUserProjectOwner then
                    // receives that account as the requester and may overwrite _ownerID with the
                    // project's owner through the ref argument.
                    _ownerID = _ownerID ?? accountTokenUnEncrypted.token.accountID;
                    if (_projectID > 0)
                    {
                        string firstName = string.Empty;
                        // A false result stops the request with an internal-error code before any
                        // file is written.
                        if (!dalUserProject.GetUserProjectOwner(_projectID, _ownerID, ref _ownerID, ref firstName))
                        {
                            this.SetResult(LandaLin.Core.ReturnCodes.Error_Internal);
                            return;
                        }
                    }

                    // The file must be posted under the form field name fileChunk.
                    HttpPostedFile postedFile = Request.Files["fileChunk"];
                    if (postedFile == null)
                    {
                        this.SetResult(LandaLin.Core.ReturnCodes.Error_UploadMissingFile);
                        return;
                    }

                    // The path depends on _fileType, _clientID, _installationID and _ownerID at
                    // this moment, so it carries the extension of the type the client declared;
                    // later branches may rename it.
                    string uploadPath = this.GetUploadFilename();
                    UploadedObject? s3Image = null;
                    string downloadPath = null;
                    UploadedObject? s3DownloadImage = null;
                    int? downloadFileSize = null;
                    string thumbnailPath = null;
                    UploadedObject? s3ThumbnailImage = null;
                    int? thumbnailFileSize = null;
                    string largePath = null;
                    UploadedObject? s3LargeImage = null;
                    string imgExifResult = "";
                    int? largeFileSize = null;
                    bool uploadAsJpg = false;
                    string extension;
                    Size imageSize;
                    // Tracks whether the file is treated as a JPEG; it gates the TIFF check and
                    // the sRGB conversion, and PDF conversion sets it to true while a PNG payload
                    // sets it to false.
                    bool isJpgOrigin = (_fileType == FileTypes.Jpg);
                    //PDF processing (This is basically the only need for a super method!)
                    if (_fileType == FileTypes.Pdf)
                    {
                        try
                        {
                            // The PDF is written under the original path and queued for deletion
                            // before ImageMagick reads it back from disk.
                            postedFile.SaveAs(uploadPath);
                            filesToDelete.Add(uploadPath);

                            // The rendered image is written next to the PDF with a .jpg extension,
                            // and uploadPath now points at that JPEG for every later step.
                            using (MagickImage newImage = new MagickImage(uploadPath))
                            {
                                newImage.Format = MagickFormat.Jpg;
                                string saveFolder = Path.GetDirectoryName(uploadPath);
                                string filename = Path.GetFileNameWithoutExtension(uploadPath);
                                uploadPath = Path.Combine(saveFolder, $"{filename}.jpg");
                                newImage.Write(uploadPath);
                            }
                            using (Image pdffile = Image.FromFile(uploadPath))
                                imageSize = new Size(pdffile.Width, pdffile.Height);
                            FileInfo pdfInfo = new FileInfo(uploadPath);
                            // From here on the rendered JPEG is handled like a normal JPEG upload:
                            // its size on disk becomes _fileSize and the type becomes Jpg.
                            _fileSize = (int)pdfInfo.Length;
                            _fileType = FileTypes.Jpg;
                            isJpgOrigin = true;
                        }
                        catch (Exception e)
                        {
                            // Marks the failure as an invalid image so the outer catch reports
                            // that code instead of a generic internal error.
                            _returnCode = LandaLin.Core.ReturnCodes.Error_InvalidImage;
                            throw e;
                        }                        
                    }
                    //PDF Raw processing. Definitely better to create some interface/abstract for these types of flows.
                    else if (_fileType == FileTypes.RawPdf)
                    {
                        try
                        {
                            // Raw PDFs get their own cache path and are uploaded unchanged; the
                            // method returns inside this branch, so no image processing or
                            // user-image record follows.
                            string localPath = this.GetUploadFilename();
                            postedFile.SaveAs(localPath);
                            filesToDelete.Add(localPath);
                            byte[] imageData = File.ReadAllBytes(localPath);
                            UploadedObject s3PdfFile = DALUserImage.UploadImageToS3(localPath, imageData, FileTypes.RawPdf, _ownerID,
                                _clientID, _isPublic, isYBUpload, null, MAX_IMAGE_PIXELS);
                            // Looks up the bucket name for the bucket ID returned by the upload;
                            // First throws when no cached bucket matches, which lands in the catch
                            // below.
                            string bucketName = ServerDataCache.Instance.VellevanS3Bucket.First(s => s.Value.id == s3PdfFile.bucketID).Value.name;
                            // The S3 key must not start with a slash, so one leading slash is
                            // dropped: "/a/b.pdf" becomes "a/b.pdf" and the URL ends in
                            // ".s3.amazonaws.com/a/b.pdf".
                            string key = s3PdfFile.s3Path.StartsWith("/") ? s3PdfFile.s3Path.Substring(1) : s3PdfFile.s3Path;
                            
                            string finalPath = "https://" + bucketName + ".s3.amazonaws.com/" + key;
                            string fileExtension = FilesHelper.GetFileExtension(_fileType);

                            var userUploads = new UserUploads();
                            // Reuses an existing upload row for the same owner, filename,
                            // extension and project, so repeating the same PDF upload does not
                            // insert a second row; 0 means no row was found.
                            var uploadRecord = userUploads.GetUserUploads(_ownerID, _csFilename, fileExtension, _projectID);
                            int uploadID = uploadRecord?.Pk ?? 0;


                            if (uploadID == 0)
                                uploadID = userUploads.InsertUserUpload(_ownerID, finalPath, _csFilename, fileExtension, "NEW", 20, "PDF Uploaded", _projectID);

                            var sqs = new SQSHelper(Pilot.Access["PdfProcessingQueue"], "", "");

                            // Newtonsoft serializes the anonymous type with its member names, so
                            // the fileData keys are the field names themselves, such as
                            // "_installationID" and "_projectID"; renaming any of these fields
                            // changes the message the queue consumer receives.
                            var message = new
                            {
                                uploadId = uploadID,
                                origin = "IMPORT",
                                t = $"VELLEVAN_UPLOAD",
                                sourceKey = key,
                                bucket = bucketName,
                                destinationRelativePath = Pilot.Access["PdfProcessingExtension"],
                                queueName = Pilot.Access["PdfProcessingFinishQueue"],
                                lastModule = "NET",
                                fileData = new
                                {
                                    _installationID,
                                    _fileType,
                                    _fileQuality,
                                    _doCreateCopies,
                                    _originalClientID,
                                    _isPublic,
                                    _csFilename,
                                    _token,
                                    _projectID,
                                    _sendChangesets,
                                    sectionID,
                                    nodeID,
                                    _csDateTaken,
                                    _csDateLastModified
                                }
                            };
                            string sendData = JsonConvert.SerializeObject(message);
                            sqs.SendMessage(sendData, systemHelpers.SystemMessagePriority.SYS_MSG_HIGH, 5.0);

                            // The response only acknowledges the queued upload with its upload ID
                            // and S3 path.
                            SetResult(0, $"<uploadId>{uploadID}</uploadId><s3Path>{s3PdfFile.s3Path}</s3Path>");
                            return;
                        }
                        catch (Exception e)
                        {
                            // Errors are logged and answered here instead of being rethrown, so
                            // the outer catch does not run for raw PDFs; the finally block still
                            // deletes the local copy.
                            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e);
                            SetResult(LandaLin.Core.ReturnCodes.Error_Internal);
                            return;
                        }
                    }
                    else
                    {
                        // The stream is decoded only to detect the real format and to read the
                        // pixel size; the bytes written to disk later come from postedFile.SaveAs.
                        using (Image sourceImage = Image.FromStream(postedFile.InputStream))
                        {
                            // The decoded format wins over the declared type: PNG content under
                            // another extension gets a .png path and the Png type, and it is no
                            // longer treated as a JPEG.
                            bool isPng = sourceImage.RawFormat.Guid.Equals(ImageFormat.Png.Guid);
                            extension = Path.GetExtension(uploadPath).ToLower();
                            if (isPng && extension != ".png")
                            {
                                uploadPath = uploadPath.Replace(extension, ".png");
                                _fileType = FileTypes.Png;
                                isJpgOrigin = false;
                            }
                            if (isJpgOrigin)
                            {
                                // TIFF content declared as JPEG is redrawn through
                                // ImageUtil.ResizeImage at its own size and saved under a
                                // "_fromTiff" path, which then replaces the upload path.
                                var isTiff = ImageUtil.IsTiff(postedFile.InputStream);
                                if (isTiff)
                                {
                                    using (var img = ImageUtil.ResizeImage(sourceImage, new Size(sourceImage.Width, sourceImage.Height),
                                        true, false))
                                    {
                                        uploadPath = uploadPath.Replace(extension, "_fromTiff" + extension);
                                        img.Save(uploadPath);
                                    }
                                }
                            }
                            // The size is taken before any EXIF rotation, so for a rotated photo
                            // width and height are still the stored ones.
                            imageSize = new Size(sourceImage.Width, sourceImage.Height);
                        }
                        // For non-PDF uploads the recorded size is the posted byte count, not the
                        // size of any converted file written later.
                        _fileSize = postedFile.ContentLength;
                    }

                    // Converted files (rendered PDF, TIFF redraw) already exist at uploadPath and
                    // must not be overwritten with the raw posted bytes; for every other upload
                    // this writes the file for the first time.
                    if (!File.Exists(uploadPath))
                    {
                        postedFile.SaveAs(uploadPath);
                    }
                    filesToDelete.Add(uploadPath);

                    //Clean-up embedded profiles (AFTER saving)
                    if (bool.Parse(Pilot.Access["ApplyIMColorProfile"]) && isJpgOrigin)
                    {
                        try
                        {
                            // The System.Drawing bitmap is opened and disposed only to read
                            // PropertyItems, which releases the file before Graphics Mill opens
                            // the same path.
                            PropertyItem[] propItems = null;
                            using (var tempImage = new System.Drawing.Bitmap(uploadPath))
                            {
                                propItems = tempImage.PropertyItems;
                            }
                            using (Aurigma.GraphicsMill.Bitmap bitmap = new Aurigma.GraphicsMill.Bitmap(uploadPath))
                            {
                                if (bitmap != null)
                                {
                                    // Conversion runs when there is no embedded profile
                                    // description or it does not mention sRGB; files already
                                    // tagged sRGB keep their current path.
                                    if (bitmap.ColorProfile?.Description == null ||
                                        !bitmap.ColorProfile.Description.Contains("sRGB"))
                                    {
                                        // The converted file goes to a new "_sRGB.jpg" path
                                        // instead of overwriting the source, and that path is
                                        // queued for deletion and becomes the upload path.
                                        string newImagePath = uploadPath.Replace(".jpg", "_sRGB.jpg");
                                        // An embedded RGB profile is replaced by sRGB, so the
                                        // conversion below treats the pixels as already sRGB;
                                        // other color spaces keep their own profile as the source
                                        // of the conversion.
                                        if (bitmap.ColorProfile != null &&
                                            bitmap.ColorProfile.ColorSpace == Aurigma.GraphicsMill.ColorSpace.RGB)
                                            bitmap.ColorProfile = Aurigma.GraphicsMill.ColorProfile.FromSrgb();
                                        bitmap.ColorManagement.DestinationProfile =
                                            Aurigma.GraphicsMill.ColorProfile.FromSrgb();
                                        bitmap.ColorManagement.ColorManagementEngine =
                                            Aurigma.GraphicsMill.Transforms.ColorManagementEngine.Buildin;
                                        bitmap.ColorManagement.Convert(Aurigma.GraphicsMill.ColorSpace.RGB,
                                            bitmap.HasAlpha, bitmap.PixelFormat.IsExtended);

                                        filesToDelete.Add(newImagePath);
                                        uploadPath = newImagePath;
                                        uploadAsJpg = true;
                                        bitmap.Save(newImagePath);
                                    }
                                }
                            }
                            propItems = null;
                        }
                        catch(Exception ex)
                        {
                            // A failed conversion is only written to debug output, and the upload
                            // continues with whatever uploadPath holds at that point.
                            System.Diagnostics.Debug.WriteLine(ex);
                            uploadAsJpg = false;
                        }
                    }

                    AccountSource? uploadAccountSource = null;

                    if (this.Request.UrlReferrer != null)
                    {
                        uploadAccountSource = new AccountSourceHelper().GetAccountSource(this.Request.UrlReferrer);
                    }

                    // From here the image on disk at uploadPath is the one hashed, resized and
                    // uploaded, so earlier conversions and the rotation below all change the
                    // stored bytes.
                    using (Image image = Image.FromFile(uploadPath))
                    {
                        int originalWidth = image.Width;
                        int originalHeight = image.Height;
                        int orientation = 0;
                        int rotate = 0;
                        int? rawExifTagId = null;

                        // check if the image is rotated and resize
                        using (ExifReader.ExifReader exif = new ExifReader.ExifReader(uploadPath))
                        {
                            if (exif != null)
                            {
                                // The properties are built once and turned into the EXIF JSON kept
                                // in the user-image record and returned to the client; the
                                // orientation is then looked up among them.
                                var exifProperties = exif.GetExifProperties(); // we need the properties to be generated so that we can fix invalid data issues
                                imgExifResult = ExtractExifToJSON(exifProperties);
                                ExifProperty exifOrientation = exif.GetExifProperties().FirstOrDefault(ep => ep.ExifTag == PropertyTagId.Orientation);
                                if (exifOrientation != null)
                                {
                                    orientation = Convert.ToInt32(exifOrientation.ToString());
                                    rawExifTagId = exifOrientation.RawExifTagId;
                                }
                            }
                        }
                        // An orientation request parameter overrides the EXIF value and must be an
                        // integer, or int.Parse throws and the outer catch answers with an
                        // internal error.
                        if (!string.IsNullOrEmpty(this.Request["orientation"]))
                        {
                            orientation = int.Parse(this.Request["orientation"].ToString());
                        }

                        // Orientations 6 and 8 store the image turned on its side, so width and
                        // height are swapped to report the upright size: a 4000x3000 stored image
                        // with orientation 6 is reported as 3000 wide and 4000 high.
                        originalWidth = orientation == 6 || orientation == 8 ? image.Height : image.Width;
                        originalHeight = orientation == 6 || orientation == 8 ? image.Width : image.Height;

                        // Only 3, 6 and 8 are acted on; mirrored orientations and 1 leave the
                        // pixels as stored.
                        if (orientation == 3 || orientation == 6 || orientation == 8)
                        {
                            switch (orientation)
                            {
                                case 3:
                                    rotate = 180;
                                    image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                    break;
                                case 6:
                                    rotate = 90;
                                    image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                    break;
                                case 8:
                                    rotate = -90;
                                    image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                    break;
                            }

                            // The rotated pixels are saved under a "_rotated" path because the
                            // source file is still open in this Image; the new file becomes the
                            // upload path.
                            FileInfo imageInfo = new FileInfo(uploadPath);
                            uploadPath = uploadPath.Replace(imageInfo.Extension, "_rotated" + imageInfo.Extension);
                            image.Save(uploadPath);
                            filesToDelete.Add(uploadPath);
                            imageInfo = null;
                        }

                        // The MD5 is computed over the file at uploadPath after any sRGB
                        // conversion and rotation, and its uppercase hex string is compared with
                        // the client's hash and stored with the image.
                        var hashHelper = new HashHelper();
                        byte[] bytesFile = hashHelper.GetMD5HashFromFile(uploadPath);
                        string uploadHash = hashHelper.ConvertMD5ToString(bytesFile).ToUpper();
                        bool isDupe = false;

                        // Duplicate detection by client ID only runs when no tempAccountID
                        // parameter is present.
                        if (string.IsNullOrEmpty(this.Request["tempAccountID"]))
                        {
                            using (LandaLinDataContext context = LandaLinDataContext.GetInstance())
                            {
                                // An existing Images row with this client ID marks the upload as a
                                // duplicate, and the stored image is linked to the owner's account
                                // when no AccountImages row links them yet.
                                var subset = from x in context.Images
                                             where x.clientID == _clientID.ToString("N")
                                             select x;
                                if (subset.Count() > 0)
                                {
                                    isDupe = true;
                                    long imagePK = subset.ToList()[0].pk;
                                    var accountAny = context.AccountImages.Any(x => x.accountID == _ownerID && x.imagePK == imagePK);
                                    if (!accountAny)
                                    {
                                        var accountImage = new AccountImage();
                                        // The account ID is stored with dashes removed.
                                        accountImage.accountID = _ownerID.Replace("-", "");
                                        accountImage.imagePK = imagePK;
                                        context.AccountImages.InsertOnSubmit(accountImage);
                                        context.SubmitChanges();
                                    }
                                }
                            }
                        }

                        // Duplicates skip the hash check, copies, S3 uploads and database writes;
                        // only the upright size and the EXIF result go back to the client.
                        if (isDupe)
                        {
                            size = string.Format("<height>{0}</height><width>{1}</width>", originalHeight, originalWidth);
                            jsonmetadata_message = string.Format("\"height\":{0}, \"width\":{1}", originalHeight, originalWidth);
                        }
                        else
                        {
                            // Line added to support uploads of util without md5
                            if (string.IsNullOrEmpty(_fileHash))
                            {
                                _fileHash = uploadHash;
                            }
                            else if (_fileHash != uploadHash)
                            {
                                // The client sent a hash that differs from the one computed here,
                                // so the upload stops with a safety-check code and nothing is
                                // uploaded or recorded.
                                Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "UserImageUpload: Hash file mismatch. Calculated: <" + uploadHash + "> Received: <" + _fileHash + ">", System.Diagnostics.EventLogEntryType.Warning);
                                this.SetResult(LandaLin.Core.ReturnCodes.Error_SafetyCheck);
                                return;
                            }

                            // These are the limits passed to ImageUtil.LimitDimensions for the
                            // thumbnail, download and large copies.
                            const int thumbnailHeight = 150;
                            const int downloadHeight = 600;
                            const int largeHeight = 1200;

                            // Copies are only requested for image type 0, because
                            // IsValidPostFormat sets _doCreateCopies only for that type.
                            if (_doCreateCopies)
                            {
                                ImageFormat format = ImageFormat.Jpeg;
                                // Each copy gets its own cache path, built from the image-type
                                // prefix for that copy plus the client ID, and is queued for
                                // deletion before it is written.
                                downloadPath = this.GetUploadFilename((int)UserImage.UserImageTypes.DownLoad);
                                filesToDelete.Add(downloadPath);
                                thumbnailPath = this.GetUploadFilename((int)UserImage.UserImageTypes.Thumbnail);
                                filesToDelete.Add(thumbnailPath);
                                largePath = this.GetUploadFilename((int)UserImage.UserImageTypes.Large);
                                filesToDelete.Add(largePath);

                                try
                                {
                                    // long.Parse cannot read this text and throws, which sends a
                                    // QA request into the copy-failure branch below.
                                    if (qaTest == "1")
                                    {
                                        long zeroForException = long.Parse("This will fail");
                                    }

                                    // Copies are read from the file on disk, after rotation,
                                    // through a stream that stays open for all four resizes.
                                    using (var imageStreamSource = new FileStream(uploadPath, FileMode.Open, FileAccess.Read))
                                    using (var data =
                                        Image.FromStream(imageStreamSource, false, false))
                                    {
                                        Size largeSize = new Size();
                                        // The copies are saved in the decoded file's own format,
                                        // not forced to JPEG.
                                        format = data.RawFormat;
                                        Size originalSize = new Size(originalWidth, originalHeight);

                                        // All copies are sized from the upright size taken before
                                        // this resize, not from the final image's size.
                                        largeSize = ImageUtil.LimitDimensions(originalSize, MAX_IMAGE_DIMENSIONS);
                                        using (var img = ImageUtil.ResizeImage(data, largeSize, true, true))
                                        {
                                            // The final image replaces the upload path with a
                                            // "_final" name, so this resized file is what goes to
                                            // S3 as the main image.
                                            uploadPath = uploadPath.Replace(
                                                string.Format(".{0}", FilesHelper.GetFileExtension(_fileType)),
                                                string.Format("_final.{0}", FilesHelper.GetFileExtension(_fileType)));
                                            ImageUtil.SaveImage(img, uploadPath, format, 92, true);
                                            filesToDelete.Add(uploadPath);
                                            // The reported width and height become the final
                                            // image's own size after the limit is applied.
                                            originalHeight = img.Height;
                                            originalWidth = img.Width;
                                        }

                                        size = string.Format(
                                            "<height>{0}</height><width>{1}</width>",
                                            originalHeight, originalWidth);
                                        jsonmetadata_message = string.Format("\"height\":{0}, \"width\":{1}",
                                            originalHeight, originalWidth);

                                        Size downloadSize = ImageUtil.LimitDimensions(originalSize,
                                            downloadHeight);

                                        using (var downloadImg = ImageUtil.ResizeImage(data, downloadSize, true, false))
                                        {
                                            ImageUtil.SaveImage(downloadImg, downloadPath, format, 90, true);
                                        }

                                        Size largeImageSize = ImageUtil.LimitDimensions(originalSize,
                                            largeHeight);

                                        using (var largeImg = ImageUtil.ResizeImage(data, largeImageSize, true, false))
                                        {
                                            ImageUtil.SaveImage(largeImg, largePath, format, 97, true);
                                        }

                                        // The thumbnail is resized from the same source data as
                                        // the other copies, not from the smaller copies.
                                        Size thumbnailSize = ImageUtil.LimitDimensions(originalSize, thumbnailHeight);
                                        using (
                                            var thumbnailImg = ImageUtil.ResizeImage(data, thumbnailSize, true, false))
                                        {
                                            ImageUtil.SaveImage(thumbnailImg, thumbnailPath, format, 90, true);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // On any copy failure the main image may still be uploaded
                                    // when the useS3 value is true and this is not a QA run, but
                                    // the request then stops with an invalid-image code and no
                                    // database record is written.
                                    if (bool.Parse(Pilot.Access["useS3"]) && qaTest != "1")
                                    {
                                        s3Image = DALUserImage.UploadImageToS3(uploadPath, bytesFile, _fileType,
                                            _ownerID, _clientID, _isPublic, isYBUpload, null, MAX_IMAGE_PIXELS);
                                    }

                                    _returnCode = LandaLin.Core.ReturnCodes.Error_InvalidImage;
                                    SetResult(_returnCode);
                                    return;
                                }

                                // The copy sizes are read from disk and passed to the database
                                // rows for each copy.
                                FileInfo downloadInfo = new FileInfo(downloadPath);
                                downloadFileSize = (int)downloadInfo.Length;

                                FileInfo largeImgInfo = new FileInfo(largePath);
                                largeFileSize = (int)largeImgInfo.Length;

                                FileInfo thumbnailInfo = new FileInfo(thumbnailPath);
                                thumbnailFileSize = (int)thumbnailInfo.Length;
                                format = null;
                                downloadInfo = null;
                                largeImgInfo = null;
                                thumbnailInfo = null;
                            }
                            preS3 = GetTickCount();
                            byte[] largeFileHash = null;
                            byte[] downloadFileHash = null;
                            byte[] thumbnailFileHash = null;
                            string downloadFileHashString = null;
                            string largeFileHashString = null;
                            string thumbnailFileHashString = null;
                            postIM = GetTickCount();

                            //
                            // Upload all the different size images to S3
                            //
                            if (bool.Parse(Pilot.Access["useS3"]))
                            {
                                // The main image is uploaded with bytesFile, the hash computed
                                // before the copy step.
                                s3Image = DALUserImage.UploadImageToS3(uploadPath, bytesFile, _fileType, _ownerID,
                                                      _clientID, _isPublic, isYBUpload, null, MAX_IMAGE_PIXELS);

                                // Each copy is hashed from its own file so its database row stores
                                // its own MD5 string.
                                if (_doCreateCopies)
                                {
                                    largeFileHash = hashHelper.GetMD5HashFromFile(largePath);
                                    largeFileHashString = hashHelper.ConvertMD5ToString(largeFileHash).ToUpper();
                                    downloadFileHash = hashHelper.GetMD5HashFromFile(downloadPath);
                                    downloadFileHashString = hashHelper.ConvertMD5ToString(downloadFileHash).ToUpper();
                                    thumbnailFileHash = hashHelper.GetMD5HashFromFile(thumbnailPath);
                                    thumbnailFileHashString = hashHelper.ConvertMD5ToString(thumbnailFileHash).ToUpper();

                                    s3LargeImage = DALUserImage.UploadImageToS3(largePath, largeFileHash, _fileType, _ownerID, _clientID,
                                        _isPublic, isYBUpload, (int)(UserImage.UserImageTypes.Large), MAX_IMAGE_PIXELS);

                                    s3DownloadImage = DALUserImage.UploadImageToS3(downloadPath, downloadFileHash, _fileType, _ownerID, _clientID,
                                        _isPublic, isYBUpload, (int)(UserImage.UserImageTypes.DownLoad), MAX_IMAGE_PIXELS);

                                    s3ThumbnailImage = DALUserImage.UploadImageToS3(thumbnailPath, thumbnailFileHash, _fileType, _ownerID,
                                                          _clientID, _isPublic, isYBUpload, (int)(UserImage.UserImageTypes.Thumbnail), MAX_IMAGE_PIXELS);
                                }
                            }
                            else
                            {
                                // Without S3 the upload cannot go on; the exception reaches the
                                // outer catch and is reported as an internal error.
                                throw new Exception("UserImageUpload only supports S3");
                            }
                            postS3 = GetTickCount();

                            // UpdateDatabase is called once with no PK to create the user-image
                            // row, and each copy then updates that row through the PK returned by
                            // the previous call.
                            DALUserImage userImage = new DALUserImage();
                            long userImagePK = 0;

                            // UserImages is saved to the database once to create the userimage and then once per copy to update it
                            UpdateDatabase(userImage, s3Image.Value.s3Path, uploadHash, _fileSize, _imageType, s3Image.Value.bucketID, out userImagePK, null, imgExifResult);

                            if (_doCreateCopies)
                            {
                                // The .Value reads rely on the copies having been made and
                                // uploaded above, which is true whenever _doCreateCopies is set
                                // and the copy step succeeded.
                                UpdateDatabase(userImage, s3LargeImage.Value.s3Path, largeFileHashString, largeFileSize.Value,
                                    (int)UserImage.UserImageTypes.Large, s3LargeImage.Value.bucketID, out userImagePK, userImagePK);
                                UpdateDatabase(userImage, s3DownloadImage.Value.s3Path, downloadFileHashString, downloadFileSize.Value,
                                    (int)UserImage.UserImageTypes.DownLoad, s3DownloadImage.Value.bucketID, out userImagePK, userImagePK);
                                UpdateDatabase(userImage, s3ThumbnailImage.Value.s3Path, thumbnailFileHashString,
                                    thumbnailFileSize.Value, (int)UserImage.UserImageTypes.Thumbnail, s3ThumbnailImage.Value.bucketID, out userImagePK, userImagePK);
                            }

                            // new Guid(_ownerID) requires the owner ID to parse as a Guid; a
                            // failed cache update is turned into an exception so the client gets
                            // an error instead of a success.
                            userImage.UpdateUserImageCache(new Guid(_ownerID), _originalClientID, out _returnCode);
                            if (_returnCode != LandaLin.Core.ReturnCodes.OK)
                                throw new Exception("Error while updating Cache. Error code: " + _returnCode);

                            postDB = GetTickCount();

                            // Success metrics are recorded only for new uploads; duplicates do not
                            // reach this block.
                            monitor.ImageUploadSuccessCall();
                            QueryPerformanceCounter(ref end);
                            monitor.ImageUploadResponseTime((end - start));
                        }

                        //send Changesets instead of responding with exif 
                        if (_sendChangesets)
                        {
                            // The project is loaded only to read its ProductSubTypePK for the
                            // print-page decision.
                            UserProject userProject = new UserProject();
                            userProject.GetUserProjectByID(_projectID);

                            // When the project's ProductSubTypePK is one of 40 through 45, an
                            // add-print-page changeset is also sent.
                            int[] productSubTypeIDList = { 40, 41, 42, 43, 44, 45 };
                            bool shouldAddPage = productSubTypeIDList.Contains(userProject.ProductSubTypePK);

                            List<object> changesets = new List<object>();

                            // A portraitID marks the image as a portrait: it is added with type
                            // "p" and linked to the person, otherwise it is added with type "n"
                            // and referenced in the given section and node.
                            bool isPortrait = !string.IsNullOrWhiteSpace(_portraitID);


                            // The changeset carries the upright width and height, or the final
                            // image's size when copies were made, plus the date and filename
                            // parameters that IsValidPostFormat required.
                            object changeset = ProjectCache.GetChangesetAddImage(_originalClientID, _csFilename, originalWidth,
                                originalHeight, _csDateTaken, _csDateLastModified, _tags, isPortrait ? "p" : "n");
                            changesets.Add(changeset);

                            // Changesets are sent in one array in this order: add image, then
                            // person photo or image reference, then print page, then removal of
                            // deleteClientID.
                            if (isPortrait)
                            {
                                changeset = ProjectCache.GetChangesetUpdatePersonPhoto(_portraitID, _portraitImageID);
                                changesets.Add(changeset);
                            }
                            else
                            {
                                changeset = ProjectCache.GetChangesetAddImageRef(_originalClientID, sectionID, nodeID);
                                changesets.Add(changeset);
                            }

                            // Add a new page for the portraits
                            if (shouldAddPage)
                            {
                                changeset = ProjectCache.GetChangesetAddPrintPage(_originalClientID);
                                changesets.Add(changeset);
                            }

                            //Vellevan 2 Changeset
                            if (!string.IsNullOrWhiteSpace(deleteClientID))
                            {
                                changeset = ProjectCache.GetChangesetRemoveImage(deleteClientID);
                                changesets.Add(changeset);
                            }

                            //Vellevan 2 Changeset
                            this.resultJSON = await ProjectCache.SendChangesets(_projectID, changesets.ToArray(), _token);
                        }
                        else
                        {
                            // Without changesets the response content is the height and width XML
                            // followed by the EXIF JSON inside an exif element.
                            string imgExif = string.Empty;
                            if (_sendChangesets)
                            {
                                imgExif = $"{jsonmetadata_message}, \"exif\":{imgExifResult}";
                            }
                            else
                            {
                                imgExif = String.Concat(size, "<exif>", imgExifResult, "</exif>");
                            }

                            // The XML response carries code 0 and the size and EXIF content; when
                            // no EXIF properties were kept, the exif element is empty.
                            SetResult(0, imgExif);
                        }
                    }
                }

            }
        }
        catch(Exception ex)
        {
            try
            {
                // Logs the token's account ID and email with the exception; the null-conditional
                // reads allow for a failure before the token was decrypted.
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                    $"accountID {accountTokenUnEncrypted?.token.accountID} email {accountTokenUnEncrypted?.token.email}",
                    ex);

                // Only an invalid-image code set earlier is kept; every other failure reaches the
                // client as an internal error.
                SetResult(_returnCode == LandaLin.Core.ReturnCodes.Error_InvalidImage ? _returnCode : LandaLin.Core.ReturnCodes.Error_Internal);
            }
            catch { }
        }
        finally
        {
            // Runs after every path, including early returns; each delete is guarded on its own so
            // one locked file does not stop the rest from being removed.
            foreach (string file in filesToDelete)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (System.Exception exc)
                {
                    System.Diagnostics.Debug.WriteLine(exc);
                }
            }
            // Clears anything already buffered so the response holds only the stored XML or JSON
            // result.
            Response.Clear();
            WriteResult();
            Response.End();
        }
    }

    

    #region readexif
    /// <summary>
    /// Builds a JSON object from EXIF properties by hand: each kept property becomes "name":value
    /// with a trailing comma, a single value is written as a scalar and several values as an array,
    /// and the last comma is removed before the closing brace.
    /// </summary>
    private string ExtractExifToJSON(ReadOnlyCollection<ExifReader.ExifProperty> exif)
    {
        StringBuilder sb = new StringBuilder();
        bool isValueAppendable = true;
        string trimmedStr = "";
        sb.Append("{");
        // Each property is handled inside its own try, so a failing property is logged and skipped
        // while the rest are still written.
        foreach (var ep in exif)
        {
            try
            {
                // Byte-typed values are skipped, as are single string values longer than 60
                // characters and the chrominance and luminance tables.
                isValueAppendable = true;
                /*************VELLEVAN SPECIFIC EXIF RULES*************/
                if (ep.ExifValue.ValueType.Equals(typeof(Byte))) // ignore thumbnail data
                {
                    continue;
                }
                else if (ep.ExifValue.ValueType.Equals(typeof(String)) && ep.ExifValue.Count == 1)
                {
                    foreach (var v in ep.ExifValue.Values)
                    {
                        if (v.ToString().Length > 60)
                        {
                            // skip long string properties
                            isValueAppendable = false;
                        }
                    }
                }

                // The property name is matched case-insensitively, and the name itself is written
                // into the JSON as it is.
                if (ep.ExifPropertyName.ToLower() == "chrominance table" || ep.ExifPropertyName.ToLower() == "luminance table")
                {
                    isValueAppendable = false;
                }
                if (isValueAppendable)
                {
                    trimmedStr = "";
                    sb.Append("\"");
                    sb.Append(ep.ExifPropertyName);
                    sb.Append("\"");
                    sb.Append(":");
                    // A single value is written as a scalar; the break keeps only the first value
                    // the enumeration yields.
                    if (ep.ExifValue.Count == 1)
                    {
                        foreach (var v in ep.ExifValue.Values)
                        {
                            Type valueType = v.GetType();
                            // Integer, double and bool values are written bare, while every other
                            // type, including float and rational values, is quoted.
                            if (IsNonStringType(valueType))
                            {
                                sb.Append(v.ToString());
                            }
                            else
                            {
                                sb.Append("\"");
                                // Line breaks are removed and the text is escaped for a JavaScript
                                // string, so a value such as a\r\nb is written as "ab".
                                trimmedStr = Regex.Replace(v.ToString(), @"\r\n?|\n", "");
                                sb.Append(HttpUtility.JavaScriptStringEncode(trimmedStr));
                                sb.Append("\"");
                            }
                            sb.Append(",");
                            break;
                        }
                    }
                    else
                    {
                        sb.Append("[");
                        foreach (var v in ep.ExifValue.Values)
                        {
                            Type valueType = v.GetType();
                            if (IsNonStringType(valueType))
                            {
                                sb.Append(v.ToString());
                            }
                            else
                            {
                                sb.Append("\"");
                                trimmedStr = Regex.Replace(v.ToString(), @"\r\n?|\n", "");
                                sb.Append(HttpUtility.JavaScriptStringEncode(trimmedStr));
                                sb.Append("\"");
                            }
                            sb.Append(",");
                        }
                        // Drops the comma after the last array element so [1,2,3,] becomes [1,2,3]
                        // before the closing bracket and the property's own comma.
                        sb.Remove(sb.ToString().LastIndexOf(","), 1);
                        sb.Append("]");
                        sb.Append(",");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
        }
        // Removes the comma after the last property; with no property kept the builder holds only
        // "{".
        if (sb.ToString().LastIndexOf(",") != -1)
        {
            sb.Remove(sb.ToString().LastIndexOf(","), 1);
        }
        sb.Append("}");
        // An object with no properties, "{}", has length 2, so it is returned as an empty string;
        // any kept property makes the text longer than 3 characters.
        return sb.Length > 3 ? sb.ToString() : "";
    }

    /// <summary>
    /// Decides which EXIF values are written without quotes; the list is limited to the integer
    /// types, double and bool.
    /// </summary>
    private bool IsNonStringType(Type valueType)
    {
        if (valueType.Equals(typeof(int)) ||
            valueType.Equals(typeof(uint)) ||
            valueType.Equals(typeof(double)) ||
            valueType.Equals(typeof(long)) ||
            valueType.Equals(typeof(ulong)) ||
            valueType.Equals(typeof(bool)) ||
            valueType.Equals(typeof(short)) ||
            valueType.Equals(typeof(ushort)))
        {
            return true;
        }
        return false;
    }
    #endregion
    /// <summary>
    /// Registers or updates one user-image row with the request's owner, client ID, quality,
    /// installation and third-party values; a null userImagePKToUpdate creates a new row and a PK
    /// updates that row.
    /// </summary>
    private void UpdateDatabase(DALUserImage userImage, string filename, string fileHash, int fileSize, int imageType, byte bucketID, out long userImagePK, long? userImagePKToUpdate = null, string imageExif = "")
    {
        LandaLin.Core.ReturnCodes returnCode = LandaLin.Core.ReturnCodes.Error_Internal;
        userImage.RegisterNewImage(this._ownerID, this._originalClientID, filename, fileHash, this._fileQuality, fileSize,
            imageType, this._installationID, bucketID, out returnCode, out userImagePK, true, this._thirdPartyUploadEmailAddress, this._thirdPartyUploadProjectPK, userImagePKToUpdate, imageExif);
        // Any code other than OK is turned into an exception so the upload stops and the outer
        // catch reports an internal error.
        if (returnCode != LandaLin.Core.ReturnCodes.OK)
            throw new Exception("Error while updating UserImage. Error code: " + returnCode);
    }
    /// <summary>
    /// Parses every request parameter into the instance fields and returns false after storing an
    /// error result when one is missing or unusable; parse failures anywhere land in the catch and
    /// give an internal error.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            string val = string.Empty;

            // Check if changeset stuff is being sent
            _sendChangesets = Request.Params["sendChangesets"] == "1";
            // The changeset fields are read before any check so they are available to the rest of
            // the upload even when validation fails later.
            sectionID = Request.Params["sectionID"];
            nodeID = Request.Params["nodeID"];
            _csDateTaken = Request.Params["csDateTaken"];
            _csDateLastModified = Request.Params["csDateLastModified"];
            _csFilename = Request.Params["csFilename"];
            _tags = Request.Params["tags"];

            // Fall back onto the current filename
            if (string.IsNullOrWhiteSpace(_csFilename))
            {
                // When csFilename is blank, the Filename parameter is used instead, before the
                // required-field check below.
                _csFilename = Request.Params["Filename"];
            }

            _portraitID = Request.Params["portraitID"];
            _portraitImageID = Request.Params["portraitImageID"];

            // With changesets requested, the date-taken, last-modified and filename values must
            // all be non-blank because the add-image changeset needs them.
            if (_sendChangesets)
            {
                if (string.IsNullOrWhiteSpace(_csDateTaken) ||
                    string.IsNullOrWhiteSpace(_csDateLastModified) ||
                    string.IsNullOrWhiteSpace(_csFilename))
                {
                    this.SetResult(LandaLin.Core.ReturnCodes.Error_MissingOrInvalidParameters);
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Changesets requested but some parameters were missing. Parameters supplied: " +
                        "csDateTaken=[" + _csDateTaken + "] " +
                        "csDateLastModified=[" + _csDateLastModified + "] " +
                        "Filename=[" + _csFilename + "]", System.Diagnostics.EventLogEntryType.Error);
                    return false;
                }
            }

            // clientID is required and must be a valid Guid; a malformed value makes the Guid
            // constructor throw into the catch below.
            val = Request.Params["clientID"];
            if (string.IsNullOrWhiteSpace(val))
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_MissingClientID);
                return false;
            }
            _originalClientID = Request.Params["clientID"];
            _clientID = new Guid(_originalClientID);

            val = Request.Params["fileType"];
            if (string.IsNullOrWhiteSpace(val))
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_MissingFileType);
                return false;
            }
            // The numeric type is cast to FileTypes without a range check; it is checked later by
            // asking FilesHelper for its extension.
            _fileType = (FileTypes)(int.Parse(Request.Params["fileType"]));

            // The client hash is optional and is uppercased so it compares with the uppercase hash
            // computed after upload.
            _fileHash = Request.Params["fileHash"];
            _fileHash = _fileHash?.ToUpper();

            if (Request.Params["imageType"] != null)
                _imageType = int.Parse(Request.Params["imageType"]);

            // A third-party email is trimmed, and only when it is non-empty does projectID also
            // become the third-party project PK passed to RegisterNewImage.
            if (Request.Params["thirdPartyUploadEmail"] != null)
                _thirdPartyUploadEmailAddress = Request.Params["thirdPartyUploadEmail"].Trim();

            if (!string.IsNullOrEmpty(_thirdPartyUploadEmailAddress) && Request.Params["projectID"] != null)
                _thirdPartyUploadProjectPK = long.Parse(Request.Params["projectID"].Trim());

            // A blank projectID leaves _projectID at -1 so the owner lookup is skipped.
            val = Request.Params["projectID"];
            if (!string.IsNullOrWhiteSpace(val))
            {
                _projectID = long.Parse(Request.Params["projectID"]);
            }

            // installationID is required and must be a valid Guid, since it is part of every cache
            // path and database record.
            val = Request.Params["installationID"];
            if (string.IsNullOrWhiteSpace(val))
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_MissingInstallationID);
                return false;
            }
            _installationID = new Guid(Request.Params["installationID"]);

            // Quality defaults to 0 when absent and otherwise must parse as an integer.
            val = Request.Params["quality"];
            if (string.IsNullOrWhiteSpace(val))
            {
                _fileQuality = 0;
            }
            else
            {
                _fileQuality = int.Parse(Request.Params["quality"]);
            }

            // bool.Parse accepts only "true" or "false" in any letter case; any other text throws
            // and fails validation.
            var public_param = Request.Params["isPublic"];
            if (!string.IsNullOrWhiteSpace(public_param))
            {
                _isPublic = bool.Parse(public_param);
            }
            else
            {
                _isPublic = false;
            }

            // A tokenData cookie takes precedence over a token parameter.
            if (Request.Cookies["tokenData"] != null)
            {
                _token = Request.Cookies["tokenData"].Value;
            }
            else
            {
                _token = Request["token"];
            }

            // An undecryptable or missing token fails validation with an invalid-token code, which
            // also blocks the owner lookup that reads the token's account.
            accountTokenUnEncrypted = Account.GetDecryptedToken(_token);
            if (accountTokenUnEncrypted == null)
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_AccountInvalidToken);
                return false;
            }

            // An empty extension means the declared file type has no known extension, and it is
            // reported as a missing file type.
            if (FilesHelper.GetFileExtension(_fileType) == string.Empty)
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_MissingFileType);
                return false;
            }

            // Copies are only made for image type 0 and only when doCreateCopies is exactly
            // "true".
            if (_imageType == 0)
            {
                if (!string.IsNullOrEmpty(Request.Params["doCreateCopies"]) &&
                    Request.Params["doCreateCopies"] == "true")
                {
                    _doCreateCopies = true;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Storing the error result and logging are guarded so a failure while reporting still
            // returns false.
            try
            {
                this.SetResult(LandaLin.Core.ReturnCodes.Error_Internal);
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Fills a PropertyItem with an ASCII text value: Type 2 is the EXIF ASCII type, and the bytes
    /// end with a zero terminator, so "abc" becomes bytes 97, 98, 99, 0 with Len 4.
    /// </summary>
    private void SetProperty(ref PropertyItem prop, int iId, String sTxt)
    {
        int nChars = sTxt.Length + 1;
        Byte[] bTxt = new Byte[nChars];
        // Each character is cast straight to one byte.
        for (int i = 0; i < nChars - 1; i++) bTxt[i] = (Byte)sTxt[i];
        bTxt[nChars - 1] = 0;

        prop.Id = iId;
        prop.Type = 2;
        prop.Value = bTxt;
        prop.Len = nChars;
    }

    /// <summary>
    /// Builds the local cache path for one image type, the given one or else the request's
    /// _imageType, from the globalCacheDirectory value, the type prefix plus the client ID in "N"
    /// form, the current file type, installation and owner.
    /// </summary>
    private string GetUploadFilename(int? thisImageType = null)
    {
        LandaLin.Core.Objects.UserImage.UserImageTypes imageType = (LandaLin.Core.Objects.UserImage.UserImageTypes)(thisImageType ?? _imageType);

        string prefix = Pilot.Access["globalCacheDirectory"];
        string finalTarget = string.Empty;
        string temp = string.Empty;
        FilesHelper.GetFilePath(prefix, UserImage.GetImagePrefix(imageType) + _clientID.ToString("N"), _fileType, _installationID,
            _ownerID, out temp, out finalTarget);

        // The folder returned in temp is created when missing so the caller can write straight to
        // the returned path.
        if (!Directory.Exists(temp))
            Directory.CreateDirectory(temp);

        return finalTarget;
    }

    /// <summary>
    /// Builds an S3 path from the uploadPrefix value with the same type-prefix and client-ID naming
    /// as the local cache path.
    /// </summary>
    private string GetS3Path(int imageType)
    {
        return FilesHelper.GetS3Path(Pilot.Access["uploadPrefix"], UserImage.GetImagePrefix((LandaLin.Core.Objects.UserImage.UserImageTypes)imageType) + _clientID.ToString("N"),
            _fileType, _installationID, _ownerID);
    }

    /// <summary>
    /// Stores a result for a return code in either the JSON or the XML slot, chosen by
    /// _sendChangesets; a later call overwrites the earlier one, and WriteResult sends whatever the
    /// matching slot holds at the end.
    /// </summary>
    private void SetResult(LandaLin.Core.ReturnCodes returnCodes)
    {
        if (_sendChangesets)
        {
            resultJSON = ReturnCodesHelper.BuildResultJSON(returnCodes);
        }
        else
        {
            resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
        }
    }

    /// <summary>
    /// Same routing as the other overload, with extra content that the helper builds into the
    /// result.
    /// </summary>
    private void SetResult(LandaLin.Core.ReturnCodes returnCodes, string content)
    {
        if (_sendChangesets)
        {
            resultJSON = ReturnCodesHelper.BuildResultJSON(returnCodes, content);
        }
        else
        {
            resultXML = ReturnCodesHelper.BuildResultXML(returnCodes, content);
        }
    }

    /// <summary>
    /// Writes only the result for the current format with its content type; when _sendChangesets is
    /// set, the JSON slot may hold the ProjectCache.SendChangesets result instead of one built by
    /// SetResult.
    /// </summary>
    private void WriteResult()
    {
        if (_sendChangesets)
        {
            Response.ContentType = "application/json";
            Response.Write(resultJSON);
        }
        else
        {
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
        }
    }

    /// <summary>
    /// InitializeComponent runs before the base OnInit.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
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

}
