using System;
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.DataAccessServices;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// An image an account has uploaded, with its original file in the object store.
    /// </summary>
    public class UserImage
    {
        /// <summary>
        /// The stored renditions of an image; the clients send the number (imageType).
        /// </summary>
        public enum UserImageTypes
        {
            RegularImage = 0,
            DownLoad = 1,
            Thumbnail = 2,
            Large = 3,
            Print = 4,
            Audio = 5,
            Raw = 6,
        }

        public long ID { get; private set; }
        public Guid ClientID { get; private set; }
        public int Quality { get; private set; }
        public string FilePath { get; private set; }
        public string FileHash { get; private set; }

        public UserImage() { }

        internal UserImage(Guid clientID)
        {
            ClientID = clientID;
        }

        internal UserImage(DataRow row)
        {
            Load(row);
        }

        private void Load(DataRow row)
        {
            ID = (long)row["id"];
            ClientID = new Guid((string)row["clientID"]);
            Quality = (int)row["quality"];
            FilePath = row["filePath"] as string;
            FileHash = row["fileHash"] as string;
        }

        /// <summary>
        /// The file name prefix of a rendition: none for the original.
        /// </summary>
        public static string GetImagePrefix(UserImageTypes type)
        {
            switch (type)
            {
                case UserImageTypes.RegularImage: return "";
                case UserImageTypes.DownLoad: return "d_";
                case UserImageTypes.Thumbnail: return "t_";
                case UserImageTypes.Large: return "l_";
                case UserImageTypes.Print: return "p_";
                case UserImageTypes.Audio: return "a_";
                default: return "r_";
            }
        }

        /// <summary>
        /// Loads the image of the client id that the account of the e-mail address uploaded; false when there is none.
        /// </summary>
        public bool GetUserImageByEmailAddressAndClientID(string email, string clientID)
        {
            DataRow row = new DALUserImage().GetUserImageRow("GetUserImageByEmail", new SqlParameter("@emailAddress", email), clientID);
            if (row == null)
            {
                return false;
            }
            Load(row);
            return true;
        }
    }

    /// <summary>
    /// An image of a project as GetUserImages lists it: its client id and, once uploaded, its stored file.
    /// </summary>
    public class TotalImage
    {
        public string clientID;
        public bool uploaded;
        public string filePath;
        public string fileHash;
        public int quality;
    }
}
