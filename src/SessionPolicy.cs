using System;
using Intuit.Spc.Authorization.Internal.Tracing;
using System.Reflection;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The session policy defines the idle time and expired time and how a client is to handle user sessions.
    /// </summary>
    public class SessionPolicy
    {
        /// <summary>
        /// Null means not set; each field is only changed through its property or the factory
        /// below.
        /// </summary>
        internal bool? mSignOutOnApplicationExit;
        internal TimeSpan? mMaxIdleTimeUntilAutomaticSignOut;
        internal TimeSpan? mOfflineMaxTimeUntilAutomaticSignOut;
        internal TimeSpan? mCountdownTimeForAutomaticSignOut;
        
        /// <summary>
        /// Creates a session policy for standard professional tax applications.
        /// </summary>
        /// <returns>A session policy suitable for standard professional tax applications.</returns>
        public static SessionPolicy CreateStandardProTaxSessionPolicy()
        {
            // Passes null because there is no instance in a static method.
            CustomTraceSource.Instance.Method(null, MethodInfo.GetCurrentMethod());
            SessionPolicy result = new SessionPolicy();
            result.mSignOutOnApplicationExit = true;
            // Standard policy: sign out on exit, and sign out after 30 idle minutes. The offline
            // limit and the countdown stay null.
            result.mMaxIdleTimeUntilAutomaticSignOut = TimeSpan.FromMinutes(30);
            result.mOfflineMaxTimeUntilAutomaticSignOut = null;
            return result;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionPolicy"/> class.
        /// </summary>
        public SessionPolicy()
        {
            CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Gets or sets a value indicating whether to sign out when application exits.
        /// </summary>
        /// <value>
        /// <c>true</c> if sign out on application exit; otherwise, <c>false</c>.
        /// </value>
        public bool? SignOutOnApplicationExit
        {
            get { CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod()); return mSignOutOnApplicationExit; }
            set { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod(), value); mSignOutOnApplicationExit = value; }
        }

        /// <summary>
        /// Gets or sets the idle time after which an automatic sign out should be performed.
        /// </summary>
        /// <value>The max idle time until automatic sign out.</value>
        public TimeSpan? MaxIdleTimeUntilAutomaticSignOut
        {
            get { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod()); return mMaxIdleTimeUntilAutomaticSignOut; }
            set { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod(), value); mMaxIdleTimeUntilAutomaticSignOut = value; }
        }

        /// <summary>
        /// Gets or sets a value specifying the maximum amount of time an application may be offline before an automatic sign out should be performed.
        /// </summary>
        public TimeSpan? OfflineMaxTimeUntilAutomaticSignOut
        {
            get { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod()); return mOfflineMaxTimeUntilAutomaticSignOut; }
            set { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod(), value); mOfflineMaxTimeUntilAutomaticSignOut = value; }
        }

        /// <summary>
        /// Gets or sets a value specifying the countdown time the application should wait before signing out.
        /// </summary>
        public TimeSpan? CountdownTimeForAutomaticSignOut
        {
            get { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod()); return mCountdownTimeForAutomaticSignOut; }
            set { CustomTraceSource.Instance.Method(this, MethodInfo.GetCurrentMethod(), value); mCountdownTimeForAutomaticSignOut = value; }
        }
    }
}
