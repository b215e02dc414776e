using System;

/// <summary>
/// A login token: the account and installation it was made for. The clients hold it encrypted
/// (DALAccount.GetEncryptedToken); Account.GetDecryptedToken reads it back.
/// </summary>
public class AccountToken
{
    public AccountTokenToken token { get; set; }
}

public class AccountTokenToken
{
    public string accountID { get; set; }
    public string installationID { get; set; }
    public int specialOps { get; set; }
    public string email { get; set; }
    public string firstName { get; set; }
    public string lastName { get; set; }
    public DateTime creationTimestamp { get; set; }
    public string ipAddress { get; set; }
    public string password { get; set; }
}
