using System;
using System.IO;
using System.Linq;
using Affirma.ThreeSharp.Wrapper;
using Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Resources kept in the object store for the design tools and the projects.
    /// </summary>
    public class DALMDSServerResource : DALBaseDataAccessService
    {
        /// <summary>
        /// Stores a project page's thumbnail in the page thumbnails' bucket, records it as the owner's thumbnail of the
        /// page (client id), and gives its URL under publicImagesBucket.
        /// </summary>
        public string AddImageThumbnail(string ownerID, string clientID, string projectID, string localFile, byte[] md5, FileTypes type, out ReturnCodes rc)
        {
            S3BucketInfo bucket = ServerDataCache.Instance.VellevanS3Bucket.Values.First(b => b.flags == VellevanS3BucketFlags.PROJECT_PAGE_THUMBNAIL);
            string clientIdN = new Guid(clientID).ToString("N");
            string key = FilesHelper.GetS3Path(bucket.prefix, projectID + "_" + clientIdN, type,
                new Guid(Pilot.Access["vellevanInstallationID"]), new Guid(ownerID).ToString("N"));
            new ThreeSharpWrapper(bucket.accessKeyID, bucket.accessSecretKey).AddFileObject(bucket.name, key, localFile, true, md5, 1);

            long userImagePK;
            new DALUserImage().RegisterNewImage(ownerID, clientIdN, key, new HashHelper().ConvertMD5ToString(md5), 0,
                (int)new FileInfo(localFile).Length, (int)UserImage.UserImageTypes.Thumbnail, new Guid(Pilot.Access["vellevanInstallationID"]),
                bucket.id, out rc, out userImagePK, true);
            return Pilot.Access["publicImagesBucket"] + "/" + key;
        }
    }
}
