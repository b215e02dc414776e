using System;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// The sites that send people to create an account.
    /// </summary>
    public enum AccountSource
    {
        Vellevan,
        Facebook,
        Google,
        Pinterest,
        Twitter,
    }

    public class AccountSourceHelper
    {
        /// <summary>
        /// The source of a referring page, by its host name; null for any other site.
        /// </summary>
        public AccountSource? GetAccountSource(Uri referrer)
        {
            // Host throws for a relative Uri.
            string host = referrer.Host.ToLowerInvariant();
            foreach (AccountSource source in Enum.GetValues(typeof(AccountSource)))
            {
                string name = source.ToString().ToLowerInvariant();
                if (host == name + ".com" || host.EndsWith("." + name + ".com"))
                {
                    return source;
                }
            }
            return null;
        }
    }
}
