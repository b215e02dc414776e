/*
 * processField looks up the key in the Pilot settings and splits it into its AES and HMAC halves.
 * To encrypt, it uses a fresh IV and appends a seal computed over the IV and cipher text. To
 * decrypt, it checks that seal before decrypting anything. keyInitialization only generates a new
 * random key, in the form processField expects, for storing in the Pilot file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LandaLin.Core.Utility;

namespace LandaLin.Core
{
    /// <summary>
    /// Encrypts and decrypts fields with the keys of the Pilot file, one key a module and set, stored under
    /// "{module}_{set}". A key is 64 random bytes in base64: 32 for AES-256 and 32 for the HMAC-SHA256 that
    /// seals the text. Encrypted text is base64 of IV, cipher text and seal.
    /// </summary>
    public static class VellevanEncryptionModule
    {
        public enum Operations
        {
            encrypt,
            decrypt,
            /// <summary>
            /// The k names share the values of encrypt and decrypt, so both spellings pass the
            /// check in processField. Any value other than encrypt takes the decrypt path.
            /// </summary>
            kEncrypt = encrypt,
            kDecrypt = decrypt,
        }

        public static void keyInitialization(string moduleName, string moduleSet, ref string randomKeys)
        {
            var key = new byte[64];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            randomKeys = Convert.ToBase64String(key);
        }

        public static string processField(string moduleName, string keySet, string value, Operations op)
        {
            string keyText = Pilot.Access[moduleName + "_" + keySet];
            if (keyText == null)
            {
                throw new InvalidOperationException("No key " + moduleName + "_" + keySet + " in the Pilot file.");
            }
            // A key that decodes to fewer than 64 bytes makes the BlockCopy calls below throw.
            byte[] key = Convert.FromBase64String(keyText);
            byte[] aesKey = new byte[32], macKey = new byte[32];
            Buffer.BlockCopy(key, 0, aesKey, 0, 32);
            Buffer.BlockCopy(key, 32, macKey, 0, 32);

            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(macKey))
            {
                aes.Key = aesKey;
                if (op == Operations.encrypt)
                {
                    // A new IV for each call means the same value encrypts to a different text
                    // every time.
                    aes.GenerateIV();
                    byte[] plain = Encoding.UTF8.GetBytes(value);
                    byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                    var sealedText = new MemoryStream();
                    sealedText.Write(aes.IV, 0, 16);
                    sealedText.Write(cipher, 0, cipher.Length);
                    // The seal covers the IV and the cipher text, so an altered IV is caught as
                    // well as altered cipher text.
                    byte[] seal = hmac.ComputeHash(sealedText.ToArray());
                    sealedText.Write(seal, 0, seal.Length);
                    return Convert.ToBase64String(sealedText.ToArray());
                }

                byte[] data = Convert.FromBase64String(value);
                // The minimum is a 16-byte IV, one 16-byte cipher block (padding always adds at
                // least one block) and the 32-byte seal. For example, an empty string encrypts to
                // exactly 64 bytes, which is 88 base64 characters.
                if (data.Length < 16 + 16 + 32)
                {
                    throw new CryptographicException("The text is too short.");
                }
                byte[] expected = hmac.ComputeHash(data, 0, data.Length - 32);
                // All 32 bytes are compared with no early exit, so the time taken does not depend
                // on where the first difference lies.
                int difference = 0;
                for (int i = 0; i < 32; i++)
                {
                    difference |= expected[i] ^ data[data.Length - 32 + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("The text has been altered or was sealed with another key.");
                }
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                // The cipher text starts after the 16-byte IV and ends before the 32-byte seal.
                byte[] clear = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16 - 32);
                return Encoding.UTF8.GetString(clear);
            }
        }
    }
}
