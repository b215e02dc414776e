using System;
using LandaLin.Core.Objects;

namespace LandaLin.Core
{
    /// <summary>
    /// Every failure comes back as InvalidToken, whether the token does not decrypt or it was made
    /// for another installation.
    /// </summary>
    public static class TokenHelper
    {
        /// <summary>
        /// Decrypts a login token and checks that it was made for the installation, unless the installation is
        /// Guid.Empty or anyInstallation is set (tokens that the web pages send on the server's behalf).
        /// Fills resultXML with the reply envelope of the check.
        /// </summary>
        public static ReturnCodes CheckToken(string token, Guid installationID, ref AccountToken account, ref string resultXML, bool anyInstallation = false)
        {
            // account is set before the check, so on an installation mismatch the caller still
            // gets the decrypted token along with InvalidToken.
            account = Account.GetDecryptedToken(token);
            if (account == null
                || (!anyInstallation && installationID != Guid.Empty && account.token.installationID != installationID.ToString("N")))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                return ReturnCodes.InvalidToken;
            }
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success);
            return ReturnCodes.Success;
        }

        /// <summary>
        /// The same check, with its code as a number and its reply envelope in resultXML.
        /// </summary>
        public static int CheckToken(string token, Guid installationID, ref AccountToken account, out string resultXML)
        {
            // An out parameter must be assigned before it is passed by ref; both paths of the call
            // overwrite it.
            resultXML = null;
            return (int)CheckToken(token, installationID, ref account, ref resultXML);
        }
    }
}
