/*
 * Holds helpers for Internet Explorer browser-control settings: a per-user
 * FEATURE_BROWSER_EMULATION registry value keyed by this executable's name, and the urlmon user
 * agent string. ConfigureAsNeeded and RestorePreviousConfiguration are empty, so the calls to them
 * from StandardWebBrowser change nothing. No code shown here calls the private helpers.
 */
using Intuit.Spc.Authorization.Internal.Native;
using Microsoft.Win32;
using System.Diagnostics;

namespace Intuit.Spc.Authorization.Internal.UX.Web.Standard
{
  internal class StandardWebBrowserCompatibility
  {
    #region Feature Browser Emulation

    private const string featureBrowserEmulationSubKey = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

    internal static void ConfigureAsNeeded()
    {
      // Currently, do nothing
    }

    internal static void RestorePreviousConfiguration()
    {
      // Currently, do nothing
    }

    private static int? RetrieveFeatureBrowserEmulationModeForCurrentProcess()
    {
      // Opens the key read-only under HKEY_CURRENT_USER and uses the process name plus ".exe" as
      // the value name, for example "MyApp.exe". A value that is not a DWORD yields null.
      using (var key = Registry.CurrentUser.OpenSubKey(featureBrowserEmulationSubKey, writable: false))
      {
        var currentExeName = Process.GetCurrentProcess().ProcessName + ".exe";
        return key.GetValue(currentExeName) as int?;
      }
    }

    private static void SaveFeatureBrowserEmulationModeForCurrentProcess(int newValue = 11001)
    {
      using (var key = Registry.CurrentUser.OpenSubKey(featureBrowserEmulationSubKey, writable: true))
      {
        var currentExeName = Process.GetCurrentProcess().ProcessName + ".exe";
        // The value is stored as a DWORD, and newValue defaults to 11001 when the caller gives no
        // argument.
        key.SetValue(currentExeName, newValue, RegistryValueKind.DWord);
      }
    }

    #endregion

    #region Internet Explorer User Agent

    private static string GetInternetExplorerUserAgent()
    {
      // The buffer's 5000-character capacity is passed in as the space available to the native
      // call.
      var sb = new System.Text.StringBuilder(5000);
      var capacity = sb.Capacity;
      UrlmonNativeMethods.ObtainUserAgentString(0, sb, ref capacity);
      return sb.ToString();
    }

    private static string GetInternetExplorerUserAgentForSession()
    {
      const int URLMON_OPTION_USERAGENT = 0x10000001;

      int size = 0;
      // The first call, with a null buffer, only asks for the size needed; the second call fills a
      // buffer of that size.
      UrlmonNativeMethods.UrlMkGetSessionOption(URLMON_OPTION_USERAGENT, null, 0, ref size, 0);

      var result = new System.Text.StringBuilder(size);
      UrlmonNativeMethods.UrlMkGetSessionOption(URLMON_OPTION_USERAGENT, result, result.Capacity, ref size, 0);
      return result.ToString();
    }

    private static void SetInternetExplorerUserAgentForSession(string userAgent)
    {
      const int URLMON_OPTION_USERAGENT_REFRESH = 0x10000002;
      const int URLMON_OPTION_USERAGENT = 0x10000001;

      // This next call is important - it causes .NET to re-query for the user agent, ensuring that the subsequent call will actually override the undesired user agent that .NET starts with by default.
      UrlmonNativeMethods.UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH, null, 0, 0);
      UrlmonNativeMethods.UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, userAgent, userAgent.Length, 0);
    }

    #endregion
  }
}
