/*
 * Publishes a type's layout to S3 with a backup-and-restore sequence. Publish fetches the active
 * layout XML from this site, gzips it to a temporary key, copies the current live key to an -Old
 * backup and copies the temporary object over the live key. It then produces a JSON form through
 * getFormattedLayoutJSON and uploads it gzipped. If replacing the live layout or producing the
 * JSON fails, the backup is copied back and removed, and an ApplicationException is thrown; the
 * temporary key is deleted whether or not the try succeeds.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using LandaLin.Core;
using LandaLin.Core.DBContext;
using LandaLin.Core.Helpers;
using LandaLin.Core.Logger;
using LandaLin.Core.Utility;

namespace Server.Services.Layouts
{
    public class LayoutHelper
    {
        /// <summary>
        /// Fetches the conversion service's output for the given path, which is appended to the URL
        /// as given; any failure returns null instead of throwing.
        /// </summary>
        internal static string getFormattedLayoutJSON(string path)
        {
            try
            {
                string url = Pilot.Access["ConvertXMLLayoutsURL"] + "?path=" + path;
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "text/xml; charset=utf-8";
                request.KeepAlive = false;
                request.Accept = "*/*";

                string responseData = "";
                var response = (HttpWebResponse)request.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    responseData = reader.ReadToEnd();
                }

                return responseData;




            }
            catch (Exception ex)
            {
            }
            return null;
        }

        internal static void Publish(HttpRequest request, string sourcePage, string typeId, string version)
        {
            string bucketName = Pilot.Access["MDSBucket"];
            string cloudFrontDistributionId = Pilot.Access["CloudFrontDistributionId"];

            //  1. Get the layout from our side (the active one) so we don't serve an old layout.
            string url = request.Url.OriginalString.Replace(sourcePage, "TypeLayouts");
            WebRequest webrequest = WebRequest.Create(url);
            WebResponse response = webrequest.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string layoutXml = reader.ReadToEnd();

            S3Helper s3 = new S3Helper(bucketName, false, null, Pilot.Access["awsMDSAccessKeyId"],
                Pilot.Access["awsMDSSecretAccessKey"]);

            MemoryStream compressedFile = new MemoryStream();

            // leaveOpen true keeps the MemoryStream usable after the GZipStream is disposed, and
            // disposing writes the final gzip block. Resetting Position to 0 afterwards lets the
            // upload read from the start.
            using (GZipStream compressionStream = new GZipStream(compressedFile, CompressionMode.Compress, true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(layoutXml);
                compressionStream.Write(bytes, 0, bytes.Length);
                compressionStream.Flush();
            }

            compressedFile.Position = 0;


            // place in temp location.
            string s3Layout = "metadata/Layouts" + typeId + "V" + version + ".xml";
            string s3Layoutold = "metadata/Layouts" + typeId + "V" + version + "-Old.xml";
            string s3Layouttemp = "metadata/Layouts" + typeId + "V" + version + "-Temp.xml";
            string s3LayoutJson = "metadata/Layouts" + typeId + "V" + version + ".json";

            NameValueCollection metadata = new NameValueCollection();
            NameValueCollection headers = new NameValueCollection();
            metadata.Add("content-encoding", "gzip");
            metadata.Add("content-type", "application/xml");
            // Marks the body as gzip-encoded XML and lets browsers and shared caches keep it for
            // 600 seconds, which is ten minutes.
            metadata.Add("Cache-Control", "public,max-age=600,s-maxage=600");
            s3.CopyStreamToS3(compressedFile, s3Layouttemp, 3, 30, true, metadata);
            // This backup runs before the try, so if it fails the exception propagates without the
            // restore or the temporary-key cleanup.
            s3.CopyObject(bucketName, s3Layout, bucketName, s3Layoutold, 3, 30, false);

            // publish
            try
            {
                // place live layout in 
                s3.CopyObject(bucketName, s3Layouttemp, bucketName, s3Layout, 3, 30, true);

                // json layouts
                try
                {
                    // The bucket name serves as the host of the URL handed to the converter. If
                    // the converter returns null, Encoding.UTF8.GetBytes throws, and the outer
                    // catch restores the backup.
                    var json = getFormattedLayoutJSON("http://" + bucketName + "/" + s3Layout);
                    MemoryStream compressedJson = new MemoryStream();

                    using (GZipStream compressionStream = new GZipStream(compressedJson, CompressionMode.Compress, true)
                    )
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        compressionStream.Write(bytes, 0, bytes.Length);
                        compressionStream.Flush();
                    }

                    compressedJson.Position = 0;


                    headers.Add("content-encoding", "gzip");
                    headers.Add("content-type", "application/json");
                    headers.Add("Cache-Control", "public,max-age=600,s-maxage=600");
                    s3.CopyStreamToS3(compressedJson, s3LayoutJson, 3, 30, true, headers);

                }
                catch (Exception ex)
                {
                    throw;
                }




            }
            catch (Exception ex)
            {
                // In case overwrite fails, use the old layout for the app.
                s3.CopyObject(bucketName, s3Layoutold, bucketName, s3Layout, 3, 30, true);
                // After a successful publish, the -Old copy stays in place; it is deleted only
                // after a restore.
                s3.DeleteObject(bucketName, s3Layoutold, 3, 30);

                throw new ApplicationException("Failed to replace the old layout file.", ex);
            }
            finally
            {
                // in case we have a temp file still floating around, delete it.
                s3.DeleteObject(bucketName, s3Layouttemp, 3, 30);
            }
        }
    }
}
