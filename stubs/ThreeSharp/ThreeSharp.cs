// Stand-in for Affirma.ThreeSharp, the S3 client library (not served): only the members the pages and S3Helper
// call. It keeps the objects in a local object store, {Pilot s3StoreDirectory}/{bucket}/{key}, whatever the keys.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LandaLin.Core.Utility;

namespace Affirma.ThreeSharp
{
    public class ThreeSharpException : Exception
    {
        public ThreeSharpException(string message, Exception inner = null) : base(message, inner) { }
    }
}

namespace Affirma.ThreeSharp.Wrapper
{
    public class ThreeSharpWrapper
    {
        public ThreeSharpWrapper(string accessKeyID, string secretAccessKey) { }

        private static string ObjectPath(string bucket, string key)
        {
            return Path.Combine(Pilot.Access["s3StoreDirectory"], bucket, key.TrimStart('/'));
        }

        private static void Put(string bucket, string key, byte[] content)
        {
            try
            {
                string path = ObjectPath(bucket, key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, content);
            }
            catch (IOException ex)
            {
                throw new ThreeSharpException("Could not store " + bucket + "/" + key, ex);
            }
        }

        /// <summary>
        /// Stores a file as the object; refused when its content does not have the given MD5 (S3's Content-MD5).
        /// Public objects and the last argument make no difference here.
        /// </summary>
        public void AddFileObject(string bucket, string key, string file, bool isPublic, byte[] md5, int option)
        {
            byte[] content = File.ReadAllBytes(file);
            using (var hash = MD5.Create())
            {
                if (md5 != null && !hash.ComputeHash(content).SequenceEqual(md5))
                {
                    throw new ThreeSharpException("BadDigest: the content of " + file + " does not match its MD5");
                }
            }
            Put(bucket, key, content);
        }

        public void AddStringObject(string bucket, string key, string data, bool isPublic)
        {
            Put(bucket, key, System.Text.Encoding.UTF8.GetBytes(data));
        }

        public void AddStreamObject(string bucket, string key, Stream content, bool isPublic)
        {
            var bytes = new MemoryStream();
            content.CopyTo(bytes);
            Put(bucket, key, bytes.ToArray());
        }

        /// <summary>
        /// Copies an object to another key; NoSuchKey when there is none.
        /// </summary>
        public void CopyObject(string sourceBucket, string sourceKey, string bucket, string key)
        {
            string path = ObjectPath(sourceBucket, sourceKey);
            if (!File.Exists(path))
            {
                throw new ThreeSharpException("NoSuchKey: " + sourceBucket + "/" + sourceKey);
            }
            Put(bucket, key, File.ReadAllBytes(path));
        }

        /// <summary>
        /// Deletes an object; deleting one that is not there succeeds, as in S3.
        /// </summary>
        public void DeleteObject(string bucket, string key)
        {
            File.Delete(ObjectPath(bucket, key));
        }

        /// <summary>
        /// Copies the object into a local file; NoSuchKey when there is none.
        /// </summary>
        public void GetFileObject(string bucket, string key, string file)
        {
            string path = ObjectPath(bucket, key);
            if (!File.Exists(path))
            {
                throw new ThreeSharpException("NoSuchKey: " + bucket + "/" + key);
            }
            File.Copy(path, file, true);
        }
    }
}
