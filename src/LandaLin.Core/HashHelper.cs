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
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("X2"));
                }
                return hex.ToString();
            }
        }
    }
}
