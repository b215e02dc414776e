using System;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Wrapper;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// The objects of one bucket of the object store.
    /// </summary>
    public class S3Helper
    {
        private readonly string bucketName;
        private readonly ThreeSharpWrapper wrapper;

        public S3Helper(string bucketName, bool flag = false, string endpoint = null, string s3AccessKeyId = null, string s3AccessKeyValue = null)
        {
            this.bucketName = bucketName;
            wrapper = new ThreeSharpWrapper(s3AccessKeyId, s3AccessKeyValue);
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
    }
}
