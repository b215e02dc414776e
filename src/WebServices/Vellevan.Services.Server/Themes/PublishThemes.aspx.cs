/*
 * Publishes the theme navigation XML to an S3 bucket. It fetches the XML over HTTP from this
 * server's GetThemeNav page, gzips it, and swaps it into the object
 * metadata/ThemeNav{id}V{version}.xml. The swap uploads a temp copy first, backs up the live
 * object under an -Old name, and then copies the temp copy over the live one. If that copy fails,
 * the backup is copied back. The outcome is returned in a ServiceResult XML document.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.DBContext;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;

namespace Server.Services.Themes
{
    public partial class PublishThemes : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                XElement result = new XElement("ServiceResult");


                string id = Request["id"];
                string version = Request["version"];
                string language = Request["lang"];


                try
                {
                    #region Parameter Validation

                    if (string.IsNullOrEmpty(id))
                        throw new ArgumentException("A required argument is missing.", "typeId");
                    if (string.IsNullOrEmpty(version))
                        throw new ArgumentException("A required argument is missing.", "version");

                    // A missing language defaults to "en".
                    if (string.IsNullOrEmpty(language)) language = "en";

                    // The token is decrypted straight from the request. A token that yields no
                    // account gives -1005, and a missing ThemeManagement flag gives -1401.
                    AccountToken token = Account.GetDecryptedToken(Request["token"]);
                    if ((token == null) || (token.token.accountID == null))
                        throw new System.IO.InvalidDataException("The submitted account token is invalid.");

                    if (!((SpecialOpsFlags)token.token.specialOps).HasFlag(SpecialOpsFlags.ThemeManagement))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    #endregion

                    string bucketName = Pilot.Access["MDSBucket"];
                    string distributionId = Pilot.Access["CloudFrontDistributionId"];

                    // Replacing the page name in the full original URL keeps the query string, so
                    // id, lang, version and the other fields reach GetThemeNav unchanged. For
                    // example, .../PublishThemes.aspx?id=5&version=2 becomes
                    // .../GetThemeNav.aspx?id=5&version=2.
                    string webServiceURI = Request.Url.OriginalString.Replace("PublishThemes", "GetThemeNav");

                    System.Net.WebRequest objWebRequest = System.Net.WebRequest.Create(webServiceURI);
                    System.Net.WebResponse objWebResponse = objWebRequest.GetResponse();
                    System.IO.Stream stream = objWebResponse.GetResponseStream();
                    System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                    string responseXML = reader.ReadToEnd();

                    // The bucket name and the AWS credentials come from the Pilot.Access settings.
                    S3Helper s3Helper = new S3Helper(bucketName, false, null, Pilot.Access["awsMDSAccessKeyId"], Pilot.Access["awsMDSSecretAccessKey"]);

                    System.IO.MemoryStream msXMLData = new System.IO.MemoryStream();
                    // leaveOpen is true so the memory stream survives the disposal of the gzip
                    // stream, which writes the final compressed block when it is disposed. The
                    // position is then reset to 0 so the upload reads from the start.
                    using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(msXMLData, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        byte[] bytesToZip = System.Text.Encoding.UTF8.GetBytes(responseXML);
                        zipStream.Write(bytesToZip, 0, bytesToZip.Length);
                        zipStream.Flush();
                    }
                    msXMLData.Position = 0;

                    // With id 5 and version 2, the live object is metadata/ThemeNav5V2.xml, with
                    // sibling objects ThemeNav5V2-Old.xml and ThemeNav5V2-Temp.xml.
                    string dataUploadFileName = "metadata/ThemeNav" + id + "V" + version + ".xml";
                    string dataOldFileName = "metadata/ThemeNav" + id + "V" + version + "-Old.xml";
                    string dataTempFileName = "metadata/ThemeNav" + id + "V" + version + "-Temp.xml";

                    System.Collections.Specialized.NameValueCollection metaDataToSet = new System.Collections.Specialized.NameValueCollection();
                    metaDataToSet.Add("content-encoding", "gzip");
                    metaDataToSet.Add("content-type", "application/xml");
                    // These headers are stored with the object, so the XML is served as
                    // gzip-encoded application/xml and cached for 600 seconds.
                    metaDataToSet.Add("Cache-Control", "public,max-age=600,s-maxage=600");

                    // The upload goes to the temp name first, so the live object is not touched
                    // until the full file is in the bucket.
                    s3Helper.CopyStreamToS3(msXMLData, dataTempFileName, 3, 30, true, metaDataToSet);
                    // The current live object is copied to the -Old name before it is overwritten,
                    // so the backup exists for the restore below.
                    s3Helper.CopyObject(bucketName, dataUploadFileName, bucketName, dataOldFileName, 3, 30, false);

                    try
                    {
                        s3Helper.CopyObject(bucketName, dataTempFileName, bucketName, dataUploadFileName, 3, 30, true);

                        string[] createCloudFrontPaths = new string[1];
                        createCloudFrontPaths[0] = bucketName + ".s3.amazonaws.com/" + dataUploadFileName;

                    }
                    catch (Exception ex)
                    {
                        // The restore copies the backup back over the live object and deletes the
                        // backup. The original failure is then rethrown wrapped in
                        // ApplicationException, which maps to Result -1.
                        s3Helper.CopyObject(bucketName, dataOldFileName, bucketName, dataUploadFileName, 3, 30, true);
                        s3Helper.DeleteObject(bucketName, dataOldFileName, 3, 30);

                        throw new ApplicationException("Failed to replace the old theme navigation file.", ex);
                    }
                    finally
                    {
                        // This runs on both success and failure of the replacing copy, so the temp
                        // object is removed either way.
                        s3Helper.DeleteObject(bucketName, dataTempFileName, 3, 30);
                    }

                    result.Add(new XElement("Result", 0));
                }
                catch (Exception eEx)
                {
                    // The mapping compares exact types, so the wrapped ApplicationException and
                    // any other exception give -1.
                    if (eEx.GetType() == typeof(System.IO.InvalidDataException))
                        result.Add(new XElement("Result", -1005));
                    else if (eEx.GetType() == typeof(UnauthorizedAccessException))
                        result.Add(new XElement("Result", -1401));
                    else
                        result.Add(new XElement("Result", -1));
                    result.Add(new XElement("Message", eEx.Message));
                }

                // Response.Write receives the XElement itself, whose text form becomes the body.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result);
                Response.End();
            }
        }
    }
}
