/*
 * Parses a WWW-Authenticate header value into a scheme and its name/value attributes, using a
 * single-pass character state machine. Parse creates a WwwAuthenticateHeaderData, then adds a
 * challenge object once the scheme token ends at whitespace. That object is a BearerChallenge when
 * the scheme is Bearer in any case, and a plain WwwAuthenticateChallenge otherwise. Each finished
 * attribute goes into that challenge's StringDictionary. The scheme is read only at the start of
 * the text, so the result holds at most one challenge, and a later scheme name is read as
 * attribute text. Typed properties such as Realm and Error read back from that dictionary.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    /// <summary>
    /// This class describes WWW-Authenticate headers based on the RFC 2617
    /// specification. This is conceptually similar to .NET's 
    /// System.Net.Headers.WwwAuthenticationHeaderValue class but does not 
    /// attempt to validate input as thoroughly. It is important to know that 
    /// this assumes that the header is properly formatted and does not do much 
    /// validation.
    /// </summary>
    internal class WwwAuthenticateHeaderData
    {
        public WwwAuthenticateHeaderData()
        {
            Challenges = new Collection<WwwAuthenticateChallenge>();
        }

        /// <summary>
        /// Filled by Parse. It holds no challenge when the header ends inside the scheme token, and
        /// exactly one otherwise.
        /// </summary>
        public Collection<WwwAuthenticateChallenge> Challenges { get; private set; }
    }

    internal class WwwAuthenticateChallenge
    {
        public WwwAuthenticateChallenge()
        {
            // StringDictionary stores keys in lower case, so lookups such as "realm" match
            // whatever case the header used. Adding the same name twice throws ArgumentException
            // out of Parse.
            AttributeNameValuePairs = new StringDictionary();
        }

        public WwwAuthenticateChallenge(string scheme)
        {
            Scheme = scheme;
            AttributeNameValuePairs = new StringDictionary();
        }

        /// <summary>
        /// The protected setter lets BearerChallenge fix the scheme in its constructor.
        /// </summary>
        public string Scheme { get; protected set; }

        public StringDictionary AttributeNameValuePairs { get; private set; }

        /// <summary>
        /// Returns null when the header had no realm attribute.
        /// </summary>
        public string Realm
        {
            get
            {
                return AttributeNameValuePairs["realm"];
            }
        }
    }

    internal class BearerChallenge : WwwAuthenticateChallenge
    {
        /// <summary>
        /// Compared with the parsed scheme ignoring case, so "bearer" also produces a
        /// BearerChallenge.
        /// </summary>
        public static readonly string SchemeName = "Bearer";

        public BearerChallenge()
        {
            Scheme = SchemeName;
        }

        /// <summary>
        /// Like the other properties here, returns null when the attribute was absent.
        /// </summary>
        public string Error
        {
            get
            {
                return AttributeNameValuePairs["error"];
            }
        }

        public string ErrorDescription
        {
            get
            {
                return AttributeNameValuePairs["error_description"];
            }
        }

        public string ErrorUri
        {
            get
            {
                return AttributeNameValuePairs["error_uri"];
            }
        }

        public string Scope
        {
            get
            {
                return AttributeNameValuePairs["scope"];
            }
        }
    }

    internal static class WwwAuthenticateHeaderParser
    {
        /// <summary>
        /// A quick test, not a parse. It is true only when the text begins with Bearer realm=" in
        /// any case and contains error= somewhere. So "Bearer error=x, realm=y" returns false.
        /// </summary>
        public static bool IsHeaderLikelyToBeBearerTokenWwwAuthenticateFormatted(string header)
        {
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            if (header.StartsWith("Bearer realm=\"", StringComparison.OrdinalIgnoreCase) 
                && header.IndexOf("error=", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return true;
            }

            return false;
        }

        //This method purposely does not validate the header strictly. Instead, it only checks for the minimum set of conditions to accurately parse the values.
        public static WwwAuthenticateHeaderData Parse(string header)
        {
            // Null and empty input are rejected up front, so the loop always sees at least one
            // character.
            if (string.IsNullOrEmpty(header))
            {
                throw new FormatException("Unexpected WWW-Authenticate header format: '" + header + "'");
            }

            WwwAuthenticateHeaderData response = new WwwAuthenticateHeaderData();

            WwwAuthenticateChallenge currentChallenge = null;
            ParsingMode currentParsingMode = ParsingMode.ExpectingSchemeStart;

            // currentText collects the token being read in every mode. It is cleared once the
            // token becomes a scheme, name or value.
            string currentText = "";
            string currentAttributeName = "";
            string currentAttributeValue = "";

            for (int characterIndex = 0; characterIndex < header.Length; characterIndex++)
            {
                char character = header[characterIndex];

                switch (currentParsingMode)
                {
                    case ParsingMode.ExpectingSchemeStart:
                        // The first character must not be whitespace or a quote, so leading spaces
                        // make the header invalid.
                        if (!IsValidSchemeCharacter(character))
                        {
                            ThrowFormatException(currentParsingMode, character, characterIndex, header);
                            break;
                        }

                        currentText += character;
                        currentParsingMode = ParsingMode.ExpectingSchemeEnd;
                        break;
                    case ParsingMode.ExpectingSchemeEnd:
                        // Whitespace ends the scheme and creates the challenge that receives all
                        // later attributes.
                        if (Char.IsWhiteSpace(character))
                        {
                            if (string.Compare(currentText, BearerChallenge.SchemeName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                currentChallenge = new BearerChallenge();
                            }
                            else
                            {
                                currentChallenge = new WwwAuthenticateChallenge(currentText);
                            }
                            response.Challenges.Add(currentChallenge);
                            currentText = "";
                            currentParsingMode = ParsingMode.ExpectingAttributeNameStart;
                        }
                        else
                        {
                            if (!IsValidSchemeCharacter(character))
                            {
                                // Also reached when a double quote appears inside the scheme
                                // token.
                                ThrowFormatException(currentParsingMode, character, characterIndex, header);
                                break;
                            }

                            currentText += character;
                        }
                        break;
                    case ParsingMode.ExpectingAttributeNameStart:
                        // Commas and whitespace between attributes are skipped, so "a=1, b=2" and
                        // "a=1 b=2" parse alike.
                        if (Char.IsWhiteSpace(character) || character == ',')
                        {
                            //Empty
                        }
                        else
                        {
                            if (!IsValidAttributeNameCharacter(character))
                            {
                                ThrowFormatException(currentParsingMode, character, characterIndex, header);
                                break;
                            }

                            currentText += character;
                            currentParsingMode = ParsingMode.ExpectingAttributeNameEnd;
                        }
                        break;
                    case ParsingMode.ExpectingAttributeNameEnd:
                        // The name ends only at '='. Whitespace passes the name check and is kept,
                        // so "realm =x" stores the key "realm ".
                        if (character == '=')
                        {
                            currentAttributeName = currentText;
                            currentText = "";
                            currentParsingMode = ParsingMode.ExpectingAttributeValueStart;
                        }
                        else
                        {
                            if(!IsValidAttributeNameCharacter(character))
                            {
                                ThrowFormatException(currentParsingMode, character, characterIndex, header);
                            }

                            currentText += character;
                        }
                        break;
                    case ParsingMode.ExpectingAttributeValueStart:
                        // A quote opens a quoted value, and any other non-space character starts
                        // an unquoted one.
                        if (character == '\"')
                        {
                            currentParsingMode = ParsingMode.ExpectingAttributeQuotedValueEnd;
                        }
                        else if (!Char.IsWhiteSpace(character))
                        {
                            currentText += character;
                            currentParsingMode = ParsingMode.ExpectingAttributeUnquotedValueEnd;
                        }
                        else
                        {
                            // Whitespace before the value is not part of it
                        }
                        break;
                    case ParsingMode.ExpectingAttributeQuotedValueEnd:
                        // The next quote always closes the value. Backslashes are kept as typed,
                        // and commas or spaces inside stay part of the value: realm="a, b" stores
                        // a, b.
                        if (character == '\"')
                        {
                            currentAttributeValue = currentText;
                            currentText = "";
                            currentChallenge.AttributeNameValuePairs.Add(currentAttributeName,
                                                                         currentAttributeValue);
                            currentParsingMode = ParsingMode.ExpectingAttributeNameStart;
                        }
                        else
                        {
                            currentText += character;
                        }
                        break;
                    case ParsingMode.ExpectingAttributeUnquotedValueEnd:
                        // An unquoted value ends at the first whitespace or comma, and that
                        // terminator is dropped.
                        if (Char.IsWhiteSpace(character) || character == ',')
                        {
                            currentAttributeValue = currentText;
                            currentText = "";
                            currentChallenge.AttributeNameValuePairs.Add(currentAttributeName,
                                                                         currentAttributeValue);
                            currentParsingMode = ParsingMode.ExpectingAttributeNameStart;
                        }
                        else
                        {
                            currentText += character;
                        }
                        break;
                    default:
                        //Empty
                        break;
                }
            }

            // Only an unquoted value can still be pending here. Input that stops inside a quoted
            // value, or right after '=', adds nothing for that attribute.
            if (currentParsingMode == ParsingMode.ExpectingAttributeUnquotedValueEnd)
            {
                currentChallenge.AttributeNameValuePairs.Add(currentAttributeName, currentText);
            }

            // Example: Bearer realm="api", error=invalid_token gives one BearerChallenge whose
            // realm is api and whose error is invalid_token.
            return response;
        }

        /// <summary>
        /// The parser's states, in the order a well-formed attribute passes through them. After
        /// each value the state returns to ExpectingAttributeNameStart.
        /// </summary>
        private enum ParsingMode
        {
            ExpectingSchemeStart,
            ExpectingSchemeEnd,
            ExpectingAttributeNameStart,
            ExpectingAttributeNameEnd,
            ExpectingAttributeValueStart,
            ExpectingAttributeQuotedValueEnd,
            ExpectingAttributeUnquotedValueEnd,
        }

        /// <summary>
        /// A scheme token may contain anything except whitespace and double quotes.
        /// </summary>
        private static bool IsValidSchemeCharacter(char character)
        {
            if (Char.IsWhiteSpace(character))
            {
                return false;
            }

            if (character == '\"')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts the token punctuation in the first list and rejects the separators in the
        /// second. Every other character is accepted, letters, digits, whitespace and control
        /// characters included.
        /// </summary>
        private static bool IsValidAttributeNameCharacter(char character)
        {
            if ("!#$%&'*+-.^_`|~".Contains(character))
            {
                return true;
            }

            if ("()<>@,;:\\\"/[]?={}".Contains(character))
            {
                return false;
            }

            return true;
        }

        private static void ThrowFormatException(ParsingMode parsingMode, char foundCharacter, int characterIndex, string header)
        {
            string expectedValue = "";
            switch (parsingMode)
            {
                case ParsingMode.ExpectingSchemeStart:
                    expectedValue = "scheme start";
                    break;
                case ParsingMode.ExpectingSchemeEnd:
                    expectedValue = "scheme end";
                    break;
                case ParsingMode.ExpectingAttributeNameStart:
                    expectedValue = "attribute name start";
                    break;
                case ParsingMode.ExpectingAttributeNameEnd:
                    expectedValue = "attribute name end";
                    break;
                case ParsingMode.ExpectingAttributeValueStart:
                    expectedValue = "attribute value start";
                    break;
                case ParsingMode.ExpectingAttributeQuotedValueEnd:
                    expectedValue = "attribute quoted value end";
                    break;
                case ParsingMode.ExpectingAttributeUnquotedValueEnd:
                    expectedValue = "attribute unquoted value end";
                    break;
            }
            // The reported position is one-based: a bad first character is reported at position 1.
            throw new FormatException(string.Format("Unexpected WWW-Authenticate header format. Expecting {0} but found character: '{1}' at position {2}. Header text: '{3}'", expectedValue, foundCharacter, characterIndex + 1, header));
        }
    }
}
