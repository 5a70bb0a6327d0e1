/*
 * Supplies display strings for the Windows edition, the current user, and the computer's vendor
 * and model, through one shared instance reached via Instance. Each property computes its value on
 * first read and caches it in a field, so later reads return the same string without querying
 * again. The OS, vendor and model values come from WMI through WmiUtilities. The user name comes
 * from the directory principal or the process environment. No property returns null or throws: an
 * empty result becomes a parenthesized placeholder, and an exception is traced and replaced by
 * "Unknown".
 */
using System;
using System.DirectoryServices.AccountManagement;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal class EnvironmentInfo
    {
        #region data

        /// <summary>
        /// Created once when the type is initialized; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly EnvironmentInfo sEnvironmentInfo = new EnvironmentInfo();
        /// <summary>
        /// Each of these four fields stays null until its property is first read and is never
        /// reset. A placeholder or "Unknown" stored once is therefore kept for the life of the
        /// process.
        /// </summary>
        private string mWindowsDisplayName;
        private string mUserDisplayname;
        private string mComputerVendor;
        private string mComputerModelName;

        #endregion

        #region accessors

        public static EnvironmentInfo Instance
        {
            get
            {
                return sEnvironmentInfo;
            }
        }

        #endregion

        #region constructors

        private EnvironmentInfo()
        {
        }

        #endregion

        public string WindowsDisplayName
        {
            get
            {
                if (mWindowsDisplayName == null)
                {
                    try
                    {
                        if (WmiUtilities.DoesWmiClassExist("Win32_OperatingSystem"))
                        {
                            // If the query brings back no row or no value, Trim is called on null
                            // and throws. The catch below then stores "Unknown" rather than the
                            // placeholder.
                            mWindowsDisplayName = WmiUtilities.QueryWmiText("Win32_OperatingSystem",
                                                                            "Caption").Trim();
                        }

                        if (string.IsNullOrEmpty(mWindowsDisplayName))
                        {
                            mWindowsDisplayName = "(Unknown OS Edition)";
                        }
                    }
                    catch (Exception exception)
                    {
                        CustomTraceSource.Instance.Error(exception);
                        mWindowsDisplayName = "Unknown";
                    }
                }

                return mWindowsDisplayName;
            }
        }

        public string UserDisplayName
        {
            get
            {
                if (mUserDisplayname == null)
                {
                    try
                    {
                        try
                        {
                            // A failure here is only a warning. The name then falls back to
                            // Environment.UserName instead of ending as "Unknown".
                            mUserDisplayname = UserPrincipal.Current.DisplayName;
                        }
                        catch (Exception exception)
                        {
                            CustomTraceSource.Instance.Warning(exception);
                        }
                        
                        // Reached both when the lookup above threw and when it returned a null or
                        // empty display name.
                        if (string.IsNullOrEmpty(mUserDisplayname))
                        {
                            mUserDisplayname = Environment.UserName;
                        }

                        if (string.IsNullOrEmpty(mUserDisplayname))
                        {
                            mUserDisplayname = "(Unknown User Name)";
                        }
                    }
                    catch (Exception exception)
                    {
                        // Only failures outside the first lookup end here, such as one while
                        // reading Environment.UserName.
                        CustomTraceSource.Instance.Warning(exception);
                        mUserDisplayname = "Unknown";
                    }
                }

                return mUserDisplayname;
            }
        }

        public string ComputerVendor
        {
            get
            {
                if (mComputerVendor == null)
                {
                    try
                    {
                        if (WmiUtilities.DoesWmiClassExist(
                            "Win32_ComputerSystemProduct"))
                        {
                            // Unlike the OS caption, this value is not trimmed. A non-string WMI
                            // value makes the cast in QueryWmiText throw, which lands in the catch
                            // below.
                            mComputerVendor = WmiUtilities.QueryWmiText(
                                "Win32_ComputerSystemProduct",
                                "Vendor");
                        }

                        if (string.IsNullOrEmpty(mComputerVendor))
                        {
                            mComputerVendor = "(Unknown Computer Vendor)";
                        }
                    }
                    catch (Exception exception)
                    {
                        CustomTraceSource.Instance.Error(exception);
                        mComputerVendor = "Unknown";
                    }
                }

                return mComputerVendor;
            }
        }

        public string ComputerModelName
        {
            get
            {
                if (mComputerModelName == null)
                {
                    try
                    {
                        if (WmiUtilities.DoesWmiClassExist(
                            "Win32_ComputerSystemProduct"))
                        {
                            // Reads the Name field of the same WMI class used for the vendor and
                            // follows the same fallback rules.
                            mComputerModelName = WmiUtilities.QueryWmiText(
                                "Win32_ComputerSystemProduct",
                                "Name");
                                
                        }

                        if (string.IsNullOrEmpty(mComputerModelName))
                        {
                            mComputerModelName = "(Unknown Computer Model Name)";
                        }
                    }
                    catch (Exception exception)
                    {
                        CustomTraceSource.Instance.Error(exception);
                        mComputerModelName = "Unknown";
                    }
                }

                return mComputerModelName;
            }
        }
    }
}
