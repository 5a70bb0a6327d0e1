/*
 * Splits a query string into a NameValueCollection, URL-decoding values but not keys.
 */
using System;
using System.Collections.Specialized;

namespace Intuit.Spc.Authorization.Internal.Http
{
    class HttpUtilities
    {
        public static NameValueCollection ParseQueryString(string query)
        {
            NameValueCollection queryParameters = new NameValueCollection();

            string[] queries = query.Split('&');

            foreach (string q in queries)
            {
                // Only the first two parts are used and segments without '=' are skipped, so
                // "a=b=c" yields the value "b" and "flag" is dropped.
                string[] queryParameterParts = q.Split('=');
                if (queryParameterParts.Length >= 2)
                {
                    // Key and value can be padded with spaces.
                    string key = queryParameterParts[0].Trim(new char[] { '?', ' ' });
                    string value = queryParameterParts[1].Trim();

                    // URL decoding converts any percent-encoded characters into their equivalent Unicode character.
                    value = Uri.UnescapeDataString(value);
                    // Add keeps duplicates, so "a=1&a=2" stores both values under "a".
                    queryParameters.Add(key, value);
                }
            }

            return queryParameters;
        }
    }
}
