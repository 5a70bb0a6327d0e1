/*
 * Runs WMI queries through System.Management: one checks whether a class is defined, the others
 * read one property from the first instance of a class. Searchers and result collections are
 * disposed after each query, and nothing is cached.
 */
using System;
using System.Management;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal static class WmiUtilities
    {
        public static bool DoesWmiClassExist(string className)
        {
            // Escapes backslashes first and then double quotes, so the name can sit inside a
            // double-quoted WQL literal: a"b becomes a\"b. A null name is treated as empty.
            string escapedClassName = (className ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT * FROM meta_class WHERE __CLASS = \"" + escapedClassName + "\""))
            {
                using ManagementObjectCollection coll = objSearcher.Get();
                if (coll == null)
                {
                    return false;
                }

                // True only when the meta_class query returns at least one class definition with
                // that exact name.
                if (coll.Count == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the field of the first instance only, or null when the class has no instances.
        /// The returned object is disposed before the loop exits.
        /// </summary>
        public static Object QueryWmi(string className, string field)
        {
            Object ret = null;
            WqlObjectQuery query = new WqlObjectQuery("SELECT " + field + " FROM " + className);
            using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(query))
            {
                using ManagementObjectCollection coll = objSearcher.Get();
                if (coll != null
                    && coll.Count >= 1)
                {
                    foreach (ManagementBaseObject oReturn in coll)
                    {
                        using (oReturn)
                        {
                            ret = oReturn[field];
                        }
                        break;
                    }
                }
                return ret;
            }
        }

        public static string QueryWmiText(string className, string field)
        {
            // A non-string value throws InvalidCastException here, while null passes through as
            // null.
            return (string) QueryWmi(className, field);
        }
    }
}
