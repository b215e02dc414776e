using System;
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
            var accounts = new DALAccount();
            var account = new Account();
            if (!account.GetAccountByID(request.AccountID) || !string.Equals(account.EmailAddress, request.OldEmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                return new TransferAccountResponse { ResponseCode = ReturnCodes.AccountNotAuthenticated };
            }
            Account owner = accounts.GetAccountByEmail(request.NewEmailAddress);
            if (owner != null && owner.ID != request.AccountID)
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
