using System;
using System.IO;

namespace LandaLin.Core
{
    /// <summary>
    /// The kinds of file the server keeps for a client. The clients send the number (fileType).
    /// </summary>
    public enum FileTypes
    {
        Jpg = 0,
        /// <summary>
        /// JPEG and IMAGE_TYPE are other names for 0, so they fall into every case Jpg does, and
        /// ToString on 0 may give any of the three names.
        /// </summary>
        JPEG = Jpg,
        IMAGE_TYPE = Jpg,
        Png = 1,
        Pdf = 2,
        RawPdf = 3,
        Raw = 4,
        LogFile = 5,
        UploadFile = 6,
        Thumb150 = 7,
    }

    /// <summary>
    /// Where the server keeps a client's files, in its local cache and in the object store.
    /// </summary>
    public static class FilesHelper
    {
        /// <summary>
        /// The directory of an owner's files from one installation, {root}/{owner}/{installation}/, and the file
        /// {baseName}.{extension} in it. The caller creates the directory.
        /// </summary>
        public static void GetFilePath(string rootDir, string baseName, FileTypes type, Guid installationID, string ownerID,
            out string directory, out string fullPath)
        {
            // The "N" format writes 32 hex digits without hyphens, the same form the object store
            // key uses.
            directory = Path.Combine(rootDir, ownerID, installationID.ToString("N"));
            fullPath = Path.Combine(directory, baseName + "." + GetFileExtension(type));
        }

        /// <summary>
        /// The object store key of the same file: {prefix}/{owner}/{installation}/{baseName}.{extension}.
        /// </summary>
        public static string GetS3Path(string prefix, string baseName, FileTypes type, Guid installationID, string ownerID)
        {
            string key = ownerID + "/" + installationID.ToString("N") + "/" + baseName + "." + GetFileExtension(type);
            // Trailing slashes are trimmed, so the prefixes "a" and "a/" give the same key; a null
            // or empty prefix gives the bare key.
            return string.IsNullOrEmpty(prefix) ? key : prefix.TrimEnd('/') + "/" + key;
        }

        /// <summary>
        /// The extension of a file type, without the dot; empty for a type the server does not keep.
        /// </summary>
        public static string GetFileExtension(FileTypes type)
        {
            switch (type)
            {
                case FileTypes.Jpg: return "jpg";
                case FileTypes.Png: return "png";
                case FileTypes.Pdf: return "pdf";
                // RawPdf shares "pdf" with Pdf, as Thumb150 shares "jpg" with Jpg, so the same
                // baseName names one file for both types.
                case FileTypes.RawPdf: return "pdf";
                case FileTypes.Raw: return "raw";
                case FileTypes.LogFile: return "log";
                case FileTypes.UploadFile: return "upload";
                case FileTypes.Thumb150: return "jpg";
                default: return string.Empty;
            }
        }
    }
}
