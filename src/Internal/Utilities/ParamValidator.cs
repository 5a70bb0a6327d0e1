/*
 * Guard methods that throw when an argument breaks a rule and otherwise return nothing. A null
 * argument raises ArgumentNullException, and a value that is present but unacceptable raises
 * ArgumentOutOfRangeException. The enum check raises InvalidEnumArgumentException. Each exception
 * carries only the given parameter name.
 */
using System;
using System.ComponentModel;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal static class ParamValidator
    {
        public static void CheckIsNotNullOrEmptyString(string variable, string variableName)
        {
            CheckIsNotNull(variable, variableName);

            if (variable.Length == 0)
            {
                throw new ArgumentOutOfRangeException(variableName);
            }
        }

        /// <summary>
        /// Accepts null and rejects only a zero-length string; a whitespace-only string passes.
        /// </summary>
        public static void CheckIsNotEmptyString(string variable, string variableName)
        {
            if (variable != null && variable.Length == 0)
            {
                throw new ArgumentOutOfRangeException(variableName);
            }
        }

        /// <summary>
        /// Trim removes leading and trailing whitespace, so a string of only spaces and tabs is
        /// rejected, while " a " passes.
        /// </summary>
        public static void CheckIsNotNullOrWhitespaceOnlyString(string variable, string variableName)
        {
            CheckIsNotNull(variable, variableName);

            if (variable.Trim().Length == 0)
            {
                throw new ArgumentOutOfRangeException(variableName);
            }
        }

        /// <summary>
        /// Rejects whitespace anywhere, inner spaces included. An empty string has no characters to
        /// test and therefore passes.
        /// </summary>
        public static void CheckIsNotNullOrContainWhitespace(string variable, string variableName)
        {
            CheckIsNotNull(variable, variableName);

            foreach (char c in variable)
            {
                if (Char.IsWhiteSpace(c))
                {
                    throw new ArgumentOutOfRangeException(variableName);
                }
            }
        }

        public static void CheckIsNotNull(object variable, string variableName)
        {
            if (variable == null)
            {
                throw new ArgumentNullException(variableName);
            }
        }

        public static void CheckIsNotNull(int? variable, string variableName)
        {
            if (!variable.HasValue)
            {
                throw new ArgumentNullException(variableName);
            }
        }

        /// <summary>
        /// The comparison is strict: with comparisonValue 0, an actual of 0 throws and 1 passes.
        /// </summary>
        public static void CheckIsGreaterThan(long actual, long comparisonValue, string variableName)
        {
            if (actual <= comparisonValue)
            {
                throw new ArgumentOutOfRangeException(variableName);
            }
        }

        /// <summary>
        /// Enum.IsDefined is false for combined flag values that are not declared as members, so
        /// those throw. A null argument fails at GetType with NullReferenceException, and the (int)
        /// unboxing assumes an int-based enum.
        /// </summary>
        public static void CheckIsValidEnum(object variable, string variableName)
        {
            if (!Enum.IsDefined(variable.GetType(), variable))
            {
                throw new InvalidEnumArgumentException(variableName, (int) variable, variable.GetType());
            }
        }
    }
}
