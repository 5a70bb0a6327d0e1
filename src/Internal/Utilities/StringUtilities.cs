/*
 * Strips every character that char.IsWhiteSpace accepts, inner ones included, so "a b\tc" becomes
 * "abc"; a null input throws.
 */
using System.Linq;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal static class StringUtilities
    {
        public static string RemoveWhitespace(this string input)
        {
            return new string(input.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
        } 
    }
}
