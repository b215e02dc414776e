/*
 * Saves an uploaded settings XML document for the account named by a token and answers with an XML
 * result code. The token comes from the tokenData cookie when present, otherwise from the token
 * parameter. The first uploaded file is decoded, optionally checked against a client-supplied
 * hash, and handed to a settings class chosen by settingsName. returnXmlString starts as
 * GenericSystemError and is written in the finally block, so each early return reports the last
 * value set.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using LandaLin.Core.Objects;

public class SaveSettingsXML : System.Web.UI.Page
{
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";

        string returnXmlString = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.GenericSystemError);

        try
        {
            string token = "";
            if (Request.Cookies["tokenData"] != null)
            {
                token = Request.Cookies["tokenData"].Value;
            }
            else
            {
                token = Request["token"];
            }
            string settingsName = Request["settingsName"];

            // The supplied hash is upper-cased before comparing, so the client may send either
            // case; the computed hash is compared exactly as returned.
            string fileHash = (Request["fileHash"] ?? "").ToUpper();
            
            // validate form allowed
            if (Request.Files.Count < 1 || string.IsNullOrEmpty(settingsName) || string.IsNullOrEmpty(token))
            {
                returnXmlString = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.InvalidPostFormat);
                return;
            }

            AccountToken accToken = LandaLin.Core.Objects.Account.GetDecryptedToken(token);

            if (accToken == null)
            {
                returnXmlString = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.AccountTokenCheckFailed);
                return;
            }

            HttpPostedFile file = Request.Files[0];
            byte[] bufferBytes = new byte[file.ContentLength];
            file.InputStream.Read(bufferBytes, 0, bufferBytes.Length);

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

            // Gzip uploads are decoded as UTF-16 little-endian text, others as UTF-8.
            string xmlSettingString = 
                Request.Headers["Content-Encoding"] == "gzip"
                ?
                    Core.Helpers.CompressHelper.GZipDecompressToString(bufferBytes, Core.Helpers.CompressHelper.TextEncoding.UTF16LittleEndian)
                :
                    encoding.GetString(bufferBytes);

            // An empty or missing fileHash skips the integrity check entirely.
            if (!string.IsNullOrEmpty(fileHash))
            {
                LandaLin.Core.HashHelper hashHelper = new LandaLin.Core.HashHelper();
                string computedHash = hashHelper.ComputeHashFromString(xmlSettingString);
                if (fileHash != computedHash)
                {
                    returnXmlString = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.HashMismatch);
                    return;
                }
            }

            LandaLin.Core.Objects.XmlSettings settings;

            // Only two settings names are accepted; any other name returns with the
            // GenericSystemError result.
            switch (settingsName)
            {
                case "CalendarDays":
                        settings = new CalendarDays(accToken.token.accountID, xmlSettingString);
                    break;
                case "VellevanPreferences":
                        settings = new VellevanPreferences(accToken.token.accountID, xmlSettingString);
                    break;
                default:
                    return;
            }

            // A false return from SaveXML also leaves GenericSystemError in place.
            if (!settings.SaveXML())
            {
                return;
            }

            //return an xml message indicating success
            returnXmlString = LandaLin.Core.ReturnCodesHelper.BuildResultXML(LandaLin.Core.ReturnCodes.success);
        }
        catch 
        {
            //return an xml message indicating generic failure
        }
        finally
        {
            // An exception caught above leaves returnXmlString at GenericSystemError, since every
            // earlier assignment is followed by a return.
            Response.Write(returnXmlString);
            Response.End();
        }
    }


}
