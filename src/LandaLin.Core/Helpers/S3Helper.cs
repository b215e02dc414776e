using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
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
        /// Runs a store operation up to the given attempts, a second apart; the last failure is thrown, or swallowed
        /// without throwOnFailure. (The store stand-in keeps no timeout or metadata.)
        /// </summary>
        private static void Retry(int attempts, bool throwOnFailure, Action operation)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    operation();
                    return;
                }
                catch (ThreeSharpException)
                {
                    if (attempt >= attempts)
                    {
                        if (throwOnFailure)
                        {
                            throw;
                        }
                        return;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Stores the stream's content as the object (public with isPublic), with its metadata (content type, encoding).
        /// </summary>
        public void CopyStreamToS3(Stream content, string key, int attempts, int timeoutSeconds, bool isPublic, NameValueCollection metadata)
        {
            Retry(attempts, true, () =>
            {
                content.Position = 0;
                wrapper.AddStreamObject(bucketName, key, content, isPublic);
            });
        }

        /// <summary>
        /// Copies an object; a failure (such as no source object) is thrown only with throwOnFailure.
        /// </summary>
        public void CopyObject(string sourceBucket, string sourceKey, string bucket, string key, int attempts, int timeoutSeconds, bool throwOnFailure)
        {
            Retry(attempts, throwOnFailure, () => wrapper.CopyObject(sourceBucket, sourceKey, bucket, key));
        }

        public void DeleteObject(string bucket, string key, int attempts, int timeoutSeconds)
        {
            Retry(attempts, true, () => wrapper.DeleteObject(bucket, key));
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
