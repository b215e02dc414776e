/*
 * Returns one user project serialized as XML. It does so only when the project and user IDs parse
 * as GUIDs, the token is valid and the user ID matches the token's account. Any failed condition,
 * a rejected token included, produces a generic failure with a bad-inputs message. ToJSON converts
 * a UserProject to a JSON string with DataContractJsonSerializer.
 */
using System;
using System.Data;

using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.Xml;

public partial class GetUserProject : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string projectID = Request["projectID"];
        string userID = Request["userID"];
        string serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + "</Result></ServiceResult>";
        AccountToken accountTokenUnEncrypted = null;
        Guid projectGuid, userGuid;

        // the project of the account whose token comes with the request
        if (Guid.TryParse(projectID, out projectGuid) && Guid.TryParse(userID, out userGuid)
            && TokenHelper.CheckToken(Request["token"], Guid.Empty, ref accountTokenUnEncrypted, ref serviceResult) == ReturnCodes.Success
            && userGuid.ToString("N") == accountTokenUnEncrypted.token.accountID)
        {
            // The condition short-circuits: a malformed GUID skips the token check, and the
            // account comparison runs only after CheckToken has filled accountTokenUnEncrypted.
            DALUserProject userProjectDAO = new DALUserProject();
            UserProject outUserProject = userProjectDAO.GetUserProject(projectGuid, userGuid);

            // A null project from the data layer is answered as bad input.
            if (outUserProject == null)
            {
                serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + @"</Result><Message>Bad or missing inputs</Message></ServiceResult>";
            }
            else
            {
                XmlSerializer writer = new XmlSerializer(typeof(UserProject));

                MemoryStream memStream = new MemoryStream();
                XmlTextWriter xWriter = new XmlTextWriter(memStream, Encoding.UTF8);
                xWriter.Namespaces = true;
                writer.Serialize(xWriter, outUserProject);
                xWriter.Close();
                memStream.Close();

                // GetBuffer can include zero bytes beyond the written length, and Encoding.UTF8
                // makes the writer emit a byte order mark first.
                string strOutputXML = System.Text.Encoding.UTF8.GetString(memStream.GetBuffer());
                // Trimming to the span from the first '<' to the last '>' leaves only the XML
                // document.
                strOutputXML = strOutputXML.Substring(strOutputXML.IndexOf('<'));
                serviceResult = strOutputXML.Substring(0, (strOutputXML.LastIndexOf('>') + 1));
            }
        }
        else
        {
            // A token refusal also lands here, so the text CheckToken wrote is replaced by this
            // bad-inputs message.
            serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + @"</Result><Message>Bad or missing inputs</Message></ServiceResult>";
        }

        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(serviceResult);
        Response.End();
    }

    public string ToJSON(UserProject up)
    {
        DataContractJsonSerializer dcjs = new DataContractJsonSerializer(typeof(UserProject));

        using (MemoryStream ms = new MemoryStream())
        {
            dcjs.WriteObject(ms, up);
            ms.Flush();
            byte[] json = ms.GetBuffer();

            // GetBuffer may return unused zero bytes after the JSON; Trim('\0') strips them.
            return Encoding.UTF8.GetString(json).Trim('\0');
        }
    }
}
