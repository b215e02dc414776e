namespace LandaLin.Core.Objects
{
    /// <summary>
    /// Moves an account to a new e-mail address and name (AccountService.TransferAccountRequest).
    /// </summary>
    public class TransferAccountRequest
    {
        public string AccountID { get; set; }
        public string OldEmailAddress { get; set; }
        public string NewEmailAddress { get; set; }
        public string NewFirstName { get; set; }
        public string NewLastName { get; set; }
        public string TempToken { get; set; }
    }

    public class TransferAccountResponse
    {
        public bool Success { get; set; }
        public ReturnCodes ResponseCode { get; set; }
    }
}
