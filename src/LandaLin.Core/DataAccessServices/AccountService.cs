using System;
using LandaLin.Core.Objects;

namespace LandaLin.Core.DataAccessServices
{
    public interface IAccountService
    {
        TransferAccountResponse TransferAccountRequest(TransferAccountRequest request);
    }

    public class AccountService : IAccountService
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
            if (accounts.EmailInUse(request.NewEmailAddress, request.AccountID))
            {
                return new TransferAccountResponse { ResponseCode = ReturnCodes.UNSUCCESSFUL };
            }
            accounts.UpdateEmail(request.AccountID, request.NewEmailAddress);
            accounts.UpdateName(request.AccountID, request.NewFirstName, request.NewLastName);
            return new TransferAccountResponse { Success = true, ResponseCode = ReturnCodes.Success };
        }
    }
}
