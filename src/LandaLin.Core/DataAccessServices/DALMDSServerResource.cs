using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Affirma.ThreeSharp.Wrapper;
using Core.Helpers;
using LandaLin.Core.Helpers;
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
        /// Stores an image in the MDS bucket's folder as highres.{extension} (the file, checked against its MD5 when given),
        /// lowres.jpg (within 1200 pixels) and thumbnail.jpg (within 150), and gives the folder's URL. The renditions'
        /// local files go into filesToDelete. A file that is not an image fails.
        /// </summary>
        internal static string StoreRenditions(string folder, string localFile, byte[] md5, string extension, IList filesToDelete)
        {
            // The bucket and both keys are read from Pilot.Access on every call, so a change there
            // applies to the next store without a restart.
            string bucket = Pilot.Access["MDSBucket"];
            var wrapper = new ThreeSharpWrapper(Pilot.Access["awsMDSAccessKeyId"], Pilot.Access["awsMDSSecretAccessKey"]);
            // The original goes up unchanged, before the file is opened as an image. A file that
            // is not an image therefore has its highres object stored before Image.FromFile
            // throws.
            wrapper.AddFileObject(bucket, folder + "highres." + extension, localFile, true, md5, 1);
            // Image.FromFile keeps the local file locked until the image is disposed. The using
            // ends before the caller can delete the file.
            using (Image image = Image.FromFile(localFile))
            {
                foreach (var rendition in new[] { ("lowres", 1200), ("thumbnail", 150) })
                {
                    // The rendition is written beside the source: upload.png gives
                    // upload.png_lowres.jpg and upload.png_thumbnail.jpg.
                    string file = localFile + "_" + rendition.Item1 + ".jpg";
                    // The path is listed before the file exists, so a failing resize, save or
                    // upload still leaves it for the caller to delete.
                    filesToDelete.Add(file);
                    // The longer side is limited to rendition.Item2 pixels, 1200 and then 150.
                    // Both renditions are made from the same source image, not from each other.
                    using (Image resized = ImageUtil.ResizeImage(image, ImageUtil.LimitDimensions(image.Size, rendition.Item2), true, false))
                    {
                        ImageUtil.SaveImage(resized, file, ImageFormat.Jpeg, 90, true);
                    }
                    // No hash is given because the rendition is made here, so there is none from
                    // the client to check it against.
                    wrapper.AddFileObject(bucket, folder + rendition.Item1 + ".jpg", file, true, null, 1);
                }
            }
            // The folder ends with "/", so the URL does too, and callers append the file names to
            // it.
            return Pilot.Access["s3StoreURL"] + bucket + "/" + folder;
        }

        /// <summary>
        /// Stores a design-system resource in the MDS bucket, resources/{id}/, and records it for the product type.
        /// </summary>
        private void AddResource(int productType, int assetType, string ownerID, string clientIdN, string name, string localFile, byte[] md5,
            FileTypes type, out ReturnCodes rc, ArrayList filesToDelete, string categories = null, string tags = null, string designerName = null,
            string editorName = null)
        {
            // The folder and @id are both the client id, so the recorded URLs point at
            // resources/{id}/.
            string url = StoreRenditions("resources/" + clientIdN + "/", localFile, md5, FilesHelper.GetFileExtension(type), filesToDelete);
            // The highres extension must be the one StoreRenditions stored it under. Both come
            // from GetFileExtension(type).
            Execute("AddMDSResource", new SqlParameter("@id", clientIdN), new SqlParameter("@productType", productType), new SqlParameter("@assetType", assetType),
                new SqlParameter("@ownerID", ownerID), new SqlParameter("@name", name), new SqlParameter("@thumbnail", url + "thumbnail.jpg"),
                new SqlParameter("@lowres", url + "lowres.jpg"), new SqlParameter("@highres", url + "highres." + FilesHelper.GetFileExtension(type)),
                new SqlParameter("@fileHash", new HashHelper().ConvertMD5ToString(md5)), DBHelper.NewParameter("@categories", categories, true),
                DBHelper.NewParameter("@tags", tags, true), DBHelper.NewParameter("@designerName", designerName, true),
                DBHelper.NewParameter("@editorName", editorName, true));
            // rc is only reached when storing and recording have both succeeded; a failure throws
            // instead.
            rc = ReturnCodes.No_Error;
        }

        /// <summary>
        /// A background for a product type, in its categories and with its tags, designer and editor.
        /// </summary>
        public void AddMDSBackground(int productType, int assetType, string ownerID, string clientIdN, string name, string localFile, byte[] md5,
            FileTypes type, out ReturnCodes rc, ArrayList filesToDelete, string categories, string tags, string designerName, string editorName)
        {
            AddResource(productType, assetType, ownerID, clientIdN, name, localFile, md5, type, out rc, filesToDelete, categories, tags, designerName, editorName);
        }

        /// <summary>
        /// A design thumbnail for a product type.
        /// </summary>
        public void AddMDSThumbnail(int productType, int assetType, string ownerID, string clientIdN, string name, string localFile, byte[] md5,
            FileTypes type, out ReturnCodes rc, ArrayList filesToDelete)
        {
            AddResource(productType, assetType, ownerID, clientIdN, name, localFile, md5, type, out rc, filesToDelete);
        }

        /// <summary>
        /// A sticker (for any product type, -1), in its categories and with its tags.
        /// </summary>
        public void AddMDSSticker(int productType, int assetType, string ownerID, string clientIdN, string name, string localFile, byte[] md5,
            FileTypes type, out ReturnCodes rc, ArrayList filesToDelete, string categories, string tags)
        {
            AddResource(productType, assetType, ownerID, clientIdN, name, localFile, md5, type, out rc, filesToDelete, categories, tags);
        }

        /// <summary>
        /// The design thumbnail of the id: &lt;Thumbnail id="" name="" thumbnail="" lowres="" highres=""/&gt;; null when there is none.
        /// </summary>
        public XElement GetMDSThumbnail(string clientIdN)
        {
            // Thumbnails are asked for with product type -1. Only the first row is used, and
            // FirstOrDefault gives null when there is none.
            return Execute("GetMDSResources", new SqlParameter("@id", clientIdN), new SqlParameter("@assetType", AssetTypes.Thumbnail), new SqlParameter("@productType", -1))
                .Rows.Cast<DataRow>().Take(1).Select(row => new XElement("Thumbnail", new XAttribute("id", row["id"]), new XAttribute("name", row["name"]),
                    new XAttribute("thumbnail", row["thumbnail"]), new XAttribute("lowres", row["lowres"]), new XAttribute("highres", row["highres"])))
                .FirstOrDefault();
        }

        /// <summary>
        /// Stores a project page's thumbnail in the page thumbnails' bucket, records it as the owner's thumbnail of the
        /// page (client id), and gives its URL under publicImagesBucket.
        /// </summary>
        public string AddImageThumbnail(string ownerID, string clientID, string projectID, string localFile, byte[] md5, FileTypes type, out ReturnCodes rc)
        {
            // First throws when no cached bucket carries the PROJECT_PAGE_THUMBNAIL flag.
            S3BucketInfo bucket = ServerDataCache.Instance.VellevanS3Bucket.Values.First(b => b.flags == VellevanS3BucketFlags.PROJECT_PAGE_THUMBNAIL);
            // new Guid throws FormatException on a client id that is not a GUID. "N" is the 32 hex
            // digits with no dashes.
            string clientIdN = new Guid(clientID).ToString("N");
            string key = FilesHelper.GetS3Path(bucket.prefix, projectID + "_" + clientIdN, type,
                new Guid(Pilot.Access["vellevanInstallationID"]), new Guid(ownerID).ToString("N"));
            new ThreeSharpWrapper(bucket.accessKeyID, bucket.accessSecretKey).AddFileObject(bucket.name, key, localFile, true, md5, 1);

            long userImagePK;
            // The image row gets the same "N" client id and key as the upload, so the row and the
            // stored object match.
            new DALUserImage().RegisterNewImage(ownerID, clientIdN, key, new HashHelper().ConvertMD5ToString(md5), 0,
                (int)new FileInfo(localFile).Length, (int)UserImage.UserImageTypes.Thumbnail, new Guid(Pilot.Access["vellevanInstallationID"]),
                bucket.id, out rc, out userImagePK, true);
            // The URL is built on publicImagesBucket, not on the name of the bucket the file was
            // uploaded to.
            return Pilot.Access["publicImagesBucket"] + "/" + key;
        }
    }
}
