/*
 * Reorders themes within a category for POST requests. It decrypts the account token, requires the
 * ThemeManagement flag, and then stores each listed theme's 1-based position in the category,
 * replying with an XML ServiceResult.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using LandaLin.Core.DBContext;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;
using System.IO;

namespace Server.Services.Themes
{
    public partial class SortThemes : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Non-POST requests return without writing anything and leave the normal page output.
            if (Request.HttpMethod != "POST") return;

            long catId = 0;

            // A missing or non-numeric catid leaves catId at 0, which is still passed to every
            // update.
            long.TryParse(Request["catid"], out catId);

            string themes = Request["themes"];

            string accountToken = Request["token"];

            XElement result = new XElement("ServiceResult");

            try
            {
                #region Parameter Validation

                if (string.IsNullOrEmpty(themes)) throw new ArgumentException("A required argument is missing.", "themes");

                AccountToken token = Account.GetDecryptedToken(accountToken);
                // A token that fails to decrypt or lacks an account ID is rejected before
                // permissions are checked.
                if ((token == null) || (token.token.accountID == null))
                    throw new InvalidDataException("The submitted account token is invalid.");

                // The token's specialOps value is read as a set of flags, and ThemeManagement must
                // be among them.
                SpecialOpsFlags specialOps = (SpecialOpsFlags)token.token.specialOps;

                if (!specialOps.HasFlag(SpecialOpsFlags.ThemeManagement))
                    throw new UnauthorizedAccessException("The client account does not have access to this service.");

                #endregion

                string[] themeIdArray = themes.Split(',');

                DALThemes themeService = new DALThemes();

                // Positions follow list order, so themes "7,3,9" give 7 position 1, 3 position 2
                // and 9 position 3.
                for (short index = 0; index < themeIdArray.Length; index++)
                {
                    themeService.UpdateThemeThemeCategory(themeIdArray[index], catId, Convert.ToInt16(index + 1));
                }
                result.Add(new XElement("Result", "0"));
            }
            catch (Exception eEx)
            {
                // Failures report only a Message, with no Result element, unlike the "0" written
                // on success.
                result.Add(new XElement("Message", eEx.Message));
            }


            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(result.ToString());
            Response.End();
        }
    }
}
