/*
 * Returns the images of one user project as serialized XML. This happens only when the request's
 * token is valid and its account ID matches the userID parameter. The response starts out as a
 * generic failure, CheckToken may replace it through its ref argument, and each later branch sets
 * its own result before the single write at the end.
 */
using System;
using System.Data;

using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;
using LandaLin.Core.Schemas;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Collections.Generic;

public partial class GetUserImages : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string projectID = Request["projectID"];
        string userID = Request["userID"];
        string serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + "</Result></ServiceResult>";
        AccountToken accountToken = null;
        Guid projectGuid, userGuid;

        // Guid.Empty is passed as the installation ID, so no particular installation is required
        // for this check.
        if (TokenHelper.CheckToken(Request["token"], Guid.Empty, ref accountToken, ref serviceResult) != ReturnCodes.Success)
        {
            // serviceResult holds the refusal
        }
        else if(Guid.TryParse(projectID, out projectGuid) && Guid.TryParse(userID, out userGuid) && userGuid.ToString("N") == accountToken.token.accountID)
        {
            // Reached only when both IDs parse and userGuid formatted with "N" (32 lowercase hex
            // digits, no hyphens) equals the token's account ID by exact string comparison.
            DALUserProject userProjectDAO = new DALUserProject();
            List<TotalImage> totalImages = userProjectDAO.GetUserProjectImages(projectGuid, userGuid);

            // A null list from the data layer is reported as bad input.
            if(totalImages == null)
            {
                serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + @"</Result><Message>Bad or missing inputs</Message></ServiceResult>";
            }
            else
            {
                XmlSerializer writer = new XmlSerializer(typeof(List<TotalImage>));

                MemoryStream memStream = new MemoryStream();
                XmlTextWriter xWriter = new XmlTextWriter(memStream, Encoding.UTF8);
                xWriter.Namespaces = true;
                writer.Serialize(xWriter, totalImages);
                xWriter.Close();
                memStream.Close();

                // GetBuffer returns the whole internal buffer, which can hold zero bytes past the
                // written data, and the UTF-8 writer puts a byte order mark in front.
                string strOutputXML = System.Text.Encoding.UTF8.GetString(memStream.GetBuffer());
                // Cutting from the first '<' to the last '>' removes the byte order mark and the
                // trailing zero bytes, leaving only the XML text.
                strOutputXML = strOutputXML.Substring(strOutputXML.IndexOf('<'));
                serviceResult = strOutputXML.Substring(0, (strOutputXML.LastIndexOf('>') + 1));
            }
        }
        else
        {
            serviceResult = @"<ServiceResult><Result>" + ((int)ReturnCodes.E_GENERIC_FAILURE).ToString() + @"</Result><Message>Bad or missing inputs</Message></ServiceResult>";
        }


        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(serviceResult);
        Response.End();
    }
}
