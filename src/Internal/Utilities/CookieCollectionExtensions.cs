/*
 * Turns a cookie collection into text, putting each cookie's ToString output on its own
 * CRLF-terminated line. An empty collection gives an empty string.
 */
using System.Net;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    /// <summary>
    /// Provides extension methods for the CookieCollection class
    /// </summary>
    public static class CookieCollectionExtensions
    {
        #region public methods

        public static string TextDescription(this CookieCollection cookieCollection)
        {
            string description = "";

            foreach (var cookie in cookieCollection)
            {
                description += cookie.ToString() + "\r\n";
            }
            return description;
        }

        #endregion
    }
}
