using System;
using System.Web;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// The web application's login cookies.
    /// </summary>
    public static class AppCookieManager
    {
        /// <summary>
        /// Sets the accountID, firstName, lastName and email cookies; kept for a year when persist is set,
        /// else for the browser session.
        /// </summary>
        public static void SetAppCookies(string accountID, string firstName, string lastName, string email, bool persist)
        {
            HttpResponse response = HttpContext.Current.Response;
            foreach (var cookie in new[] { new HttpCookie("accountID", accountID), new HttpCookie("firstName", firstName),
                new HttpCookie("lastName", lastName), new HttpCookie("email", email) })
            {
                if (persist)
                {
                    cookie.Expires = DateTime.Now.AddYears(1);
                }
                response.Cookies.Add(cookie);
            }
        }
    }
}
