using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LandaLin.Core
{
    public class HashHelper
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, in upper-case hex.
        /// </summary>
        public string ComputeHashFromString(string text)
        {
            using (var md5 = MD5.Create())
            {
                return ConvertMD5ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// The MD5 of the file's content.
        /// </summary>
        public byte[] GetMD5HashFromFile(string path)
        {
            using (var md5 = MD5.Create())
            using (FileStream file = File.OpenRead(path))
            {
                return md5.ComputeHash(file);
            }
        }

        /// <summary>
        /// A hash in upper-case hex.
        /// </summary>
        public string ConvertMD5ToString(byte[] hash)
        {
            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }
    }
}
