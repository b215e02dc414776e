using System;
using System.IO;

namespace LandaLin.Core
{
    /// <summary>
    /// The kinds of file the server keeps for a client.
    /// </summary>
    public enum FileTypes
    {
        UploadFile,
    }

    /// <summary>
    /// Where the server keeps a client's files in its local cache.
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
            directory = Path.Combine(rootDir, ownerID, installationID.ToString("N"));
            fullPath = Path.Combine(directory, baseName + "." + GetFileExtension(type));
        }

        /// <summary>
        /// The extension of a file type, without the dot; empty for a type the server does not keep.
        /// </summary>
        public static string GetFileExtension(FileTypes type)
        {
            switch (type)
            {
                case FileTypes.UploadFile: return "upload";
                default: return string.Empty;
            }
        }
    }
}
