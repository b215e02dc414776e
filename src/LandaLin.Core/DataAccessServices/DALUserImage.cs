using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Affirma.ThreeSharp.Wrapper;
using Core.Helpers;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Where an image file went in the object store.
    /// </summary>
    public struct UploadedObject
    {
        public string s3Path { get; set; }
        public byte bucketID { get; set; }
    }

    /// <summary>
    /// User images: their stored files (one a rendition) in the object store, and their records.
    /// </summary>
    public class DALUserImage : DALBaseDataAccessService
    {
        internal static Dictionary<byte, S3BucketInfo> ReadS3Buckets()
        {
            return new DALUserImage().Execute("GetS3Buckets").Rows.Cast<DataRow>().Select(row => new S3BucketInfo
            {
                id = Convert.ToByte(row["id"]),
                name = (string)row["name"],
                prefix = (string)row["prefix"],
                organization = (string)row["organization"],
                flags = (VellevanS3BucketFlags)(int)row["flags"],
                imageTypes = ((string)row["imageTypes"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(),
                accessKeyID = (string)row["accessKeyID"],
                accessSecretKey = (string)row["accessSecretKey"],
            }).ToDictionary(bucket => bucket.id);
        }

        /// <summary>
        /// The bucket that keeps a rendition of the user images.
        /// </summary>
        public static S3BucketInfo GetS3Bucket(int imageType)
        {
            return ServerDataCache.Instance.VellevanS3Bucket.Values.First(bucket => bucket.imageTypes.Contains(imageType));
        }

        /// <summary>
        /// Stores a rendition of the owner's image (the original with no imageType) in its bucket, under
        /// {prefix}/{owner}/{clientID}/{rendition prefix}{clientID}.{extension}, the key FixMissingImage looks for.
        /// The callers pass the MD5 of the file they began with (or the content of a raw PDF), which is not the stored
        /// file's after a resize; the file is stored as it is.
        /// </summary>
        public static UploadedObject UploadImageToS3(string localPath, byte[] md5OrContent, FileTypes type, string ownerID, Guid clientID,
            bool isPublic, bool isYBUpload, int? imageType, int maxPixels)
        {
            var rendition = (UserImage.UserImageTypes)(imageType ?? 0);
            S3BucketInfo bucket = GetS3Bucket((int)rendition);
            string key = FilesHelper.GetS3Path(bucket.prefix, UserImage.GetImagePrefix(rendition) + clientID.ToString("N"), type, clientID, ToGuidN(ownerID));
            new ThreeSharpWrapper(bucket.accessKeyID, bucket.accessSecretKey).AddFileObject(bucket.name, key, localPath, isPublic, null, 1);
            return new UploadedObject { s3Path = key, bucketID = bucket.id };
        }

        /// <summary>
        /// Records a stored file of the owner's image (the image is made with its first file) and gives the image's id;
        /// with userImagePKToUpdate the file is one more rendition of that image. The original (imageType 0) also sets the
        /// image's quality, installation, third-party uploader and EXIF.
        /// </summary>
        public void RegisterNewImage(string ownerID, string clientID, string filePath, string md5Hex, int quality, int fileSize, int imageType,
            Guid installationID, byte bucketID, out ReturnCodes rc, out long userImagePK, bool flag, string thirdPartyUploadEmail = null,
            long? thirdPartyUploadProjectPK = null, long? userImagePKToUpdate = null, string imageExifJson = null)
        {
            DataTable rows = Execute("RegisterUserImage",
                new SqlParameter("@accountID", ToGuidN(ownerID)),
                new SqlParameter("@clientID", ToGuidN(clientID)),
                new SqlParameter("@imageType", imageType),
                DBHelper.NewParameter("@userImageID", userImagePKToUpdate, true),
                new SqlParameter("@filePath", filePath),
                new SqlParameter("@bucketID", bucketID),
                new SqlParameter("@fileHash", md5Hex),
                new SqlParameter("@quality", quality),
                new SqlParameter("@fileSize", fileSize),
                new SqlParameter("@installationID", installationID.ToString("N")),
                DBHelper.NewParameter("@thirdPartyUploadEmail", thirdPartyUploadEmail, true),
                DBHelper.NewParameter("@thirdPartyUploadProjectID", thirdPartyUploadProjectPK, true),
                new SqlParameter("@exif", string.IsNullOrEmpty(imageExifJson) ? (object)DBNull.Value : imageExifJson));
            userImagePK = Convert.ToInt64(rows.Rows[0]["id"]);
            rc = ReturnCodes.OK;
        }

        /// <summary>
        /// Marks the owner's image changed, so that the clients' copies of its record are renewed; BadUserImageID when
        /// the owner has no such image.
        /// </summary>
        public void UpdateUserImageCache(Guid ownerID, string clientID, out ReturnCodes rc)
        {
            DataTable rows = Execute("TouchUserImage", new SqlParameter("@accountID", ownerID.ToString("N")), new SqlParameter("@clientID", ToGuidN(clientID)));
            rc = Convert.ToInt32(rows.Rows[0]["found"]) > 0 ? ReturnCodes.OK : ReturnCodes.BadUserImageID;
        }

        /// <summary>
        /// The image of the client id that the token's account uploaded or uses. When there is none, rc is BadUserImageID
        /// and the image holds only its client id.
        /// </summary>
        public UserImage GetImage(AccountToken token, Guid imageClientID, ref ReturnCodes rc)
        {
            DataRow row = GetUserImageRow("GetUserImage", new SqlParameter("@accountID", token.token.accountID), imageClientID.ToString("N"));
            rc = row == null ? ReturnCodes.BadUserImageID : ReturnCodes.Success;
            return row == null ? new UserImage(imageClientID) : new UserImage(row);
        }

        /// <summary>
        /// The image of a shared project's owner (a page or image of the shared copy); rc BadUserImageID when there is none.
        /// </summary>
        public UserImage GetUserProjectSharedImage(long shareVersion, Guid imageClientID, ref ReturnCodes rc)
        {
            UserProjectShared share = new DALUserProject().GetUserProjectShared(shareVersion, out rc);
            DataRow row = share == null ? null : GetUserImageRow("GetUserImage", new SqlParameter("@accountID", share.UserID.ToString("N")), imageClientID.ToString("N"));
            rc = row == null ? ReturnCodes.BadUserImageID : ReturnCodes.Ok;
            return row == null ? new UserImage(imageClientID) : new UserImage(row);
        }

        internal DataRow GetUserImageRow(string procedure, SqlParameter owner, string clientID)
        {
            DataTable rows = Execute(procedure, owner, new SqlParameter("@clientID", ToGuidN(clientID)));
            return rows.Rows.Count > 0 ? rows.Rows[0] : null;
        }
    }
}
