/*
 * Builds the user-agent text once per process and exposes it through Instance.Text. The text has
 * four space-separated name/version parts: the executing assembly's name and version, the main
 * module's name and file version, the runtime version, and the Windows display name with the OS
 * version. All non-ASCII characters are then removed. The string is computed in the private
 * constructor, which the static field initializer runs.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.Http
{
    internal class HttpUserAgent
    {
        public static HttpUserAgent Instance
        {
            get { return HttpUserAgent.sHttpUserAgent; }
        }

        private static readonly HttpUserAgent sHttpUserAgent = new HttpUserAgent();

        private HttpUserAgent()
        {
            Text = GenerateUserAgentText();
        }

        public string Text { get; private set; }

        private static string GenerateUserAgentText()
        {
            string userAgent = GetCurrentAssemblyNameAndVersion() + " " +
                               GetMainModuleNameAndVersion() + " " +
                               ".Net/" + Environment.Version + " " +
                               GetWindowsDisplayNameAndVersion();
            userAgent = NormalizeUserAgent(userAgent);
            CustomTraceSource.Instance.Info("User agent: '" + userAgent + "'");

            return userAgent;
        }

        private static string GetCurrentAssemblyNameAndVersion()
        {
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            Version version = assemblyName.Version;
            string versionString;
            // A null version, or one that is empty after whitespace removal, becomes
            // "VersionNotAvailable".
            if (version != null && version.ToString().RemoveWhitespace() != string.Empty)
            {
                versionString = version.ToString();
            }
            else
            {
                versionString = "VersionNotAvailable";
            }

            return assemblyName.Name.RemoveWhitespace() + "/" + versionString;
        }

        private static string GetMainModuleNameAndVersion()
        {
            Process currentProcess = Process.GetCurrentProcess();
            string currentProcessMainModuleVersionString = "";
            if (currentProcess.MainModule.FileVersionInfo != null && currentProcess.MainModule.FileVersionInfo.FileVersion != null)
            {
                currentProcessMainModuleVersionString = currentProcess.MainModule.FileVersionInfo.FileVersion;
            }

            // Whitespace is removed so each part stays a single space-free name/version pair; an
            // empty result becomes "VersionNotAvailable".
            currentProcessMainModuleVersionString = currentProcessMainModuleVersionString.RemoveWhitespace();
            if (currentProcessMainModuleVersionString == string.Empty)
            {
                currentProcessMainModuleVersionString = "VersionNotAvailable";
            }

            return currentProcess.MainModule.ModuleName.RemoveWhitespace() + "/" + currentProcessMainModuleVersionString;
        }

        private static string GetWindowsDisplayNameAndVersion()
        {
            // Trim removes only leading and trailing parentheses, not ones inside the name.
            string cleanWindowsDisplayName = EnvironmentInfo.Instance.WindowsDisplayName.RemoveWhitespace().Trim('(', ')');
            // The numeric version is taken out of VersionString so it appears only once, and what
            // is left of that string goes in parentheses at the end.
            return cleanWindowsDisplayName + "/" + Environment.OSVersion.Version + " (" + Environment.OSVersion.VersionString.Replace(Environment.OSVersion.Version.ToString(), "").Trim() + ")";
        }

        private static string NormalizeUserAgent(string userAgent)
        {
            // Removes every run of characters outside U+0000 to U+007F, so "Café" would become
            // "Caf".
            return Regex.Replace(userAgent, @"[^\u0000-\u007F]+", string.Empty);
        }
    }
}
