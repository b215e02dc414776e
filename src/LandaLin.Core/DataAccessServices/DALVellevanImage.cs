using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Schemas.Backgrounds;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// Server images: user images made into images of the server's own (design previews, backgrounds), in the MDS bucket.
    /// </summary>
    public class DALVellevanImage : DALBaseDataAccessService
    {
        /// <summary>
        /// Copies the user image (its object store key in the user images' bucket) into the MDS bucket, images/{id}/, with
        /// its renditions, registers it as a server image of the kind, and gives its id ("N"). The flag makes no difference.
        /// </summary>
        public static string RegisterNewImage(VellevanImageType type, string name, string userImageKey, bool flag)
        {
            string id = Guid.NewGuid().ToString("N");
            string localFile = Path.GetTempFileName();
            var filesToDelete = new List<string> { localFile };
            try
            {
                if (!new S3Helper(DALUserImage.GetS3Bucket(0).name).GetFileFromS3(userImageKey, localFile))
                {
                    throw new FileNotFoundException("The user image " + userImageKey + " is not in the object store.");
                }
                string url = DALMDSServerResource.StoreRenditions("images/" + id + "/", localFile, null, "jpg", filesToDelete);
                new DALVellevanImage().Execute("AddVellevanImage", new SqlParameter("@id", id), new SqlParameter("@imageType", (int)type),
                    new SqlParameter("@name", name ?? ""), new SqlParameter("@thumbnail", url + "thumbnail.jpg"), new SqlParameter("@lowres", url + "lowres.jpg"),
                    new SqlParameter("@highres", url + "highres.jpg"));
                return id;
            }
            finally
            {
                filesToDelete.ForEach(File.Delete);
            }
        }

        /// <summary>
        /// A server image's, or a design-system background's, URLs:
        /// &lt;BackgroundsNavigation&gt;&lt;backgrounds&gt;&lt;navElement&gt;&lt;background&gt;&lt;highres/&gt;&lt;lowres/&gt;&lt;thumbnail/&gt;...
        /// with no navElement when there is no such image.
        /// </summary>
        public static XmlDocument GetImageInfo(string id)
        {
            DataTable rows = new DALVellevanImage().Execute("GetImageInfo", new SqlParameter("@id", id));
            var navigation = new BackgroundsNavigation { backgrounds = new BackgroundsNavigationNavElement[0] };
            foreach (DataRow row in rows.Rows)
            {
                navigation.backgrounds = new[] { new BackgroundsNavigationNavElement { background = new[] { new b_background
                {
                    id = (string)row["id"], name = (string)row["name"], thumbnail = (string)row["thumbnail"], lowres = (string)row["lowres"], highres = (string)row["highres"],
                } } } };
            }
            var document = new XmlDocument();
            document.LoadXml(ToXml(new System.Xml.Serialization.XmlSerializer(typeof(BackgroundsNavigation)), navigation));
            return document;
        }
    }
}
