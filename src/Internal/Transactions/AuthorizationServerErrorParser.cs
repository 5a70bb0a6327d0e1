/*
 * Maps an OAuth error code to AuthorizationServerError by dropping underscores and matching names
 * case-insensitively, so "invalid_token" becomes InvalidToken.
 */
using System;

namespace Intuit.Spc.Authorization.Internal.Transactions
{
    internal class AuthorizationServerErrorParser
    {
        public static AuthorizationServerError Parse(string errorText)
        {
            // Blank text gives Unknown; text matching no name makes Enum.Parse throw.
            if (string.IsNullOrWhiteSpace(errorText))
            {
                return AuthorizationServerError.Unknown;
            }

            errorText = errorText.Replace("_", "");
            return (AuthorizationServerError)Enum.Parse(typeof(AuthorizationServerError), errorText, true);
        }
    }
}
