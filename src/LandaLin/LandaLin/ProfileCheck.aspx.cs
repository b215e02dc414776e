/*
 * Answers a token-authenticated request with an XML return code saying whether the caller's
 * account profile is complete. Page_Load first validates the posted token through
 * IsValidPostFormat, which fills the decrypted account token and may overwrite the result XML. It
 * then loads the account by the token's account id and picks PROFILE_INCOMPLETE or SUCCESS.
 * Whatever resultXML holds at the end is written as the whole response.
 */
namespace LandaLin.Core {
    using Logger;
    using System;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Data.SqlClient;
    using LandaLin.Core.DBContext;
    using System.Web.UI.WebControls.WebParts;

    public partial class ProfileCheck : System.Web.UI.Page {
        private Guid _installationID = Guid.Empty;
        /// <summary>
        /// Filled by TokenHelper.CheckToken through ref; Page_Load reads its account id only after
        /// validation has succeeded.
        /// </summary>
        private AccountToken accountTokenUnEncrypted = null;
        /// <summary>
        /// Shared by both methods, and the finally block writes whatever it holds as the response.
        /// </summary>
        private string resultXML = string.Empty;

        protected void Page_Load(object sender, EventArgs e) {
            // This default means an early exit still answers with a generic error.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
            try {
                //check params
                if (!this.IsValidPostFormat())
                    return;

                using (LandaLinDataContext context = LandaLinDataContext.GetInstance()) {
                    var account = context.Accounts.FirstOrDefault(a => a.id == this.accountTokenUnEncrypted.token.accountID);
                    // Any missing account, empty name, null gender or birthday, or all seven like
                    // flags false gives PROFILE_INCOMPLETE. For example, both names, a gender, a
                    // birthday and only doesLikeCard set give SUCCESS.
                    if (account == null || String.IsNullOrEmpty(account.firstName) || string.IsNullOrEmpty(account.lastName) || account.genderID == null || account.birthday == null || !(account.doesLikeBook || account.doesLikeCard || account.doesLikeCalendar || account.doesLikePoster || account.doesLikePrint || account.doesLikeCanvas || account.doesLikePanel))
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.PROFILE_INCOMPLETE);
                    else
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
                }

                return;
            }
            catch (Exception ex) {
                try {
                    // Logging failures are swallowed so the finally block still responds.
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GENERIC_ERROR);
                }
                catch {

                }
            }
            finally {
                // Clearing drops any page markup so the body is only XML, and End stops further
                // page processing.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }

        }

        private bool IsValidPostFormat() {
            try {
                // On a failed check, resultXML keeps whatever CheckToken wrote into it.
                return TokenHelper.CheckToken(Request.Params["token"], _installationID, ref accountTokenUnEncrypted, ref resultXML) == ReturnCodes.SUCCESS;
            }
            catch (Exception ex) {
                try {
                    LandaLin.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, ex, (int)LandaLin.Core.EventId.EvdalinServerGeneralError);
                }
                catch {

                }
                // An exception counts as an invalid request, so Page_Load returns and sends the
                // current resultXML.
                return false;
            }
        }
    }
}
