using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Wrapper;
using LandaLin.Core.Utility;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// The objects of one bucket of the object store; with no keys, the server's own (awsAccessKeyId, awsSecretAccessKey).
    /// </summary>
    public class S3Helper
    {
        private readonly string bucketName;
        private readonly string accessKeyID;
        private readonly string secretAccessKey;
        private readonly ThreeSharpWrapper wrapper;

        public S3Helper(string bucketName, bool flag = false, string endpoint = null, string s3AccessKeyId = null, string s3AccessKeyValue = null)
        {
            this.bucketName = bucketName;
            accessKeyID = s3AccessKeyId ?? Pilot.Access["awsAccessKeyId"];
            secretAccessKey = s3AccessKeyValue ?? Pilot.Access["awsSecretAccessKey"];
            wrapper = new ThreeSharpWrapper(accessKeyID, secretAccessKey);
        }

        /// <summary>
        /// Copies the object into a local file; false when the bucket has no such object.
        /// </summary>
        public bool GetFileFromS3(string key, string localFile)
        {
            try
            {
                wrapper.GetFileObject(bucketName, key, localFile);
                return true;
            }
            catch (ThreeSharpException)
            {
                return false;
            }
        }

        /// <summary>
        /// A URL that reads the object for the given minutes, signed with the secret key as S3 signs query strings:
        /// {s3StoreURL}{bucket}/{key}?AWSAccessKeyId=&amp;Expires=&amp;Signature=.
        /// </summary>
        public string GetSignedURL(string key, bool flag, int minutes)
        {
            long expires = DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeSeconds();
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretAccessKey)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET\n\n\n" + expires + "\n/" + bucketName + "/" + key)));
                return Pilot.Access["s3StoreURL"] + bucketName + "/" + key + "?AWSAccessKeyId=" + WebUtility.UrlEncode(accessKeyID)
                    + "&Expires=" + expires + "&Signature=" + WebUtility.UrlEncode(signature);
            }
        }
    }
}
