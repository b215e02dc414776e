using System.Collections;
using System.Collections.Generic;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;

namespace Core.Helpers
{
    /// <summary>
    /// The application's in-memory cache, one for the whole server.
    /// AppValues holds the cached replies and their timestamps by key; a missing key reads as null.
    /// </summary>
    public class ServerDataCache
    {
        private static readonly ServerDataCache instance = new ServerDataCache();

        private readonly Hashtable appValues = Hashtable.Synchronized(new Hashtable());

        private Dictionary<byte, S3BucketInfo> s3Buckets;

        public static ServerDataCache Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The cached values, with the settings the pages read from it (ErrorPageURL, uploadImagePrefix) from the Pilot file.
        /// </summary>
        public Hashtable AppValues
        {
            get
            {
                if (!appValues.ContainsKey("ErrorPageURL"))
                {
                    appValues["uploadImagePrefix"] = Pilot.Access["uploadImagePrefix"];
                    appValues["ErrorPageURL"] = Pilot.Access["ErrorPageURL"];
                }
                return appValues;
            }
        }

        private string cornersXML;
        private string allBackersClientXml;

        /// <summary>
        /// The published backers (DALThemes), read from the database until a forced refresh.
        /// </summary>
        public string AllBackersClientXml
        {
            get
            {
                if (allBackersClientXml == null)
                {
                    allBackersClientXml = new DALThemes().GetBackersXML();
                }
                return allBackersClientXml;
            }
        }

        public void AllBackers_ForceRefresh()
        {
            allBackersClientXml = null;
        }

        /// <summary>
        /// The decorative page corners (DALLayout), read from the database once.
        /// </summary>
        public string CornersXML
        {
            get
            {
                if (cornersXML == null)
                {
                    cornersXML = new DALLayout().GetCornersXML();
                }
                return cornersXML;
            }
        }

        /// <summary>
        /// The object store's buckets by id, read from the database once.
        /// </summary>
        public Dictionary<byte, S3BucketInfo> VellevanS3Bucket
        {
            get
            {
                if (s3Buckets == null)
                {
                    s3Buckets = DALUserImage.ReadS3Buckets();
                }
                return s3Buckets;
            }
        }
    }

    /// <summary>
    /// What a bucket is for.
    /// </summary>
    public enum VellevanS3BucketFlags
    {
        None = 0,
        PROJECT_PAGE_THUMBNAIL = 1,
    }

    /// <summary>
    /// A bucket of the object store: its name, key prefix, owner organization, purpose, the image renditions
    /// (UserImage.UserImageTypes) it keeps, and its access keys.
    /// </summary>
    public class S3BucketInfo
    {
        public byte id;
        public string name;
        public string prefix;
        public string organization;
        public VellevanS3BucketFlags flags;
        public int[] imageTypes;
        public string accessKeyID;
        public string accessSecretKey;
    }
}
