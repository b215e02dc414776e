using System;
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.Objects;

namespace LandaLin.Core.DataAccessServices
{
    public interface IAccountService
    {
        TransferAccountResponse TransferAccountRequest(TransferAccountRequest request);
    }

    public class AccountService : DALBaseDataAccessService, IAccountService
    {
        /// <summary>
        /// Gives the account its new e-mail address and name, when its e-mail address is the old one
        /// and no other account has the new one.
        /// </summary>
        public TransferAccountResponse TransferAccountRequest(TransferAccountRequest request)
        {
            DataTable account = Execute("GetAccountByID", new SqlParameter("@accountID", request.AccountID));
            if (account.Rows.Count == 0 || !string.Equals((string)account.Rows[0]["email"], request.OldEmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                return new TransferAccountResponse { ResponseCode = ReturnCodes.AccountNotAuthenticated };
            }
            DataTable owner = Execute("GetAccountByEmail", new SqlParameter("@emailAddress", request.NewEmailAddress));
            if (owner.Rows.Count > 0 && (string)owner.Rows[0]["id"] != request.AccountID)
            {
                return new TransferAccountResponse { ResponseCode = ReturnCodes.UNSUCCESSFUL };
            }
            Execute("UpdateAccountEmail", new SqlParameter("@accountID", request.AccountID), new SqlParameter("@email", request.NewEmailAddress));
            Execute("UpdateAccountName", new SqlParameter("@accountID", request.AccountID),
                new SqlParameter("@firstName", request.NewFirstName), new SqlParameter("@lastName", request.NewLastName));
            return new TransferAccountResponse { Success = true, ResponseCode = ReturnCodes.Success };
        }
    }
}
