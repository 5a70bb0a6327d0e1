using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Http;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Transactions;
using Intuit.Spc.Authorization.Internal.Transactions.RefreshAccessToken;
using Intuit.Spc.Authorization.Internal.Transactions.RequestAccessToken;
using Intuit.Spc.Authorization.Internal.Transactions.Revoke;
using Intuit.Spc.Authorization.Internal.UX;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The application's entry point to authorization: activation, sign in and out, the
    /// authorization headers, the session policy and the handling of authorization failures.
    /// </summary>
    public class ClientContext
    {
        /// <summary>
        /// Offline sign-in attempts allowed before the user must sign in online.
        /// </summary>
        private const int MaxOfflineSignInAttempts = 3;

        private static readonly TimeSpan sSessionCheckInterval = TimeSpan.FromSeconds(1);

        private readonly string mOfferingId;
        private readonly IdentityEnvironment mIdentityEnvironment;
        private readonly Uri mOAuthServerBaseUrl;
        private readonly SecureDataAccessor mSecureDataAccessor;
        private SessionPolicy mSessionPolicy;
        private Timer mSessionTimer;
        private readonly object mSessionTimerLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContext"/> class that keeps its data in local secure storage.
        /// </summary>
        /// <param name="offeringId">The offering id.</param>
        /// <param name="appToken">The app token the app acquired.</param>
        /// <param name="identityEnvironment">The identity environment.</param>
        /// <param name="dataStorageScope">The scope of the local secure storage.</param>
        public ClientContext(string offeringId, string appToken, IdentityEnvironment identityEnvironment, DataStorageScope dataStorageScope)
        {
            CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod(), offeringId, appToken, identityEnvironment, dataStorageScope);
            ParamValidator.CheckIsValidEnum(dataStorageScope, "dataStorageScope");
            mOfferingId = offeringId;
            mIdentityEnvironment = identityEnvironment;
            mOAuthServerBaseUrl = ValidateAndGetOAuthServerBaseUrl(offeringId, appToken, identityEnvironment);
            mSecureDataAccessor = new LocalSecureDataAccessor(dataStorageScope, mOAuthServerBaseUrl.Host, appToken, null);
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContext"/> class that keeps its data through the application's storage provider.
        /// </summary>
        /// <param name="offeringId">The offering id.</param>
        /// <param name="appToken">The app token the app acquired.</param>
        /// <param name="identityEnvironment">The identity environment.</param>
        /// <param name="secureStorageProvider">The provider of cross process secure storage and locking.</param>
        public ClientContext(string offeringId, string appToken, IdentityEnvironment identityEnvironment, SecureStorageProvider secureStorageProvider)
        {
            CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod(), offeringId, appToken, identityEnvironment, secureStorageProvider);
            ParamValidator.CheckIsNotNull(secureStorageProvider, "secureStorageProvider");
            mOfferingId = offeringId;
            mIdentityEnvironment = identityEnvironment;
            mOAuthServerBaseUrl = ValidateAndGetOAuthServerBaseUrl(offeringId, appToken, identityEnvironment);
            mSecureDataAccessor = new CustomSecureDataAccessor(secureStorageProvider, mOAuthServerBaseUrl.Host, appToken, null);
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        /// <summary>
        /// Occurs when the session policy has signed the user out.
        /// </summary>
        public event EventHandler<AutomaticSignOutEventArgs> AutomaticSignOut;

        /// <summary>
        /// Gets or sets the session policy; <c>null</c> applies none.
        /// </summary>
        /// <value>The session policy.</value>
        public SessionPolicy SessionPolicy
        {
            get { CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod()); return mSessionPolicy; }
            set { CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod(), value); mSessionPolicy = value; StartSessionWatcher(); }
        }

        /// <summary>
        /// Activates the application by storing its client credentials.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        public async Task ActivateAsync(string clientId, string clientSecret)
        {
            CustomTraceSource.Instance.AsyncMethod(this, new object[] { clientId, "<redacted>" });
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(clientId, "clientId");
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(clientSecret, "clientSecret");
            try
            {
                await WriteAsync(() => mSecureDataAccessor.SaveClientIdAndSecretAsync(clientId, clientSecret));
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
                throw AuthorizationException.CreateActivationException(ex);
            }
        }

        /// <summary>
        /// Signs the user in with a username and password.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="scopes">The scopes to request.</param>
        /// <param name="staySignedIn">Whether the user wants to remain signed in, if known.</param>
        /// <param name="rememberMe">Whether the user would like the app to remember the sign in, if known.</param>
        /// <returns>The result of the sign in.</returns>
        public async Task<SignInResult> SignInAsync(string username, string password, IReadOnlyCollection<string> scopes, bool? staySignedIn, bool? rememberMe)
        {
            CustomTraceSource.Instance.AsyncMethod(this, new object[] { username, "<redacted>", scopes, staySignedIn, rememberMe });
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(username, "username");
            ParamValidator.CheckIsNotNull(password, "password");
            try
            {
                return await SignInOnlineAsync(username, password, scopes, staySignedIn, rememberMe);
            }
            catch (NetworkCommunicationException networkCommunicationException) when (IsWpfApplicationRunning())
            {
                return await SignInAfterConnectionErrorAsync(username, password, scopes, staySignedIn, rememberMe, networkCommunicationException);
            }
            catch (AuthorizationException ex)
            {
                CustomTraceSource.Instance.Error(ex);
                throw;
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
                throw AuthorizationException.CreateRequestAccessTokenException(ex);
            }
        }

        /// <summary>
        /// Checks the authorization state, refreshing an expired access token first, and gives the
        /// authorization headers when signed in.
        /// </summary>
        /// <returns>The authorization state and, when signed in, the authorization headers.</returns>
        public async Task<CheckAuthorizationResult> CheckAuthorizationAsync()
        {
            CustomTraceSource.Instance.AsyncMethod(this);
            try
            {
                var authorizationInfo = await mSecureDataAccessor.RetrieveAuthorizationInfoAsync();
                if (authorizationInfo.InternalAuthorizationState == InternalAuthorizationState.RefreshAccessTokenRequired)
                {
                    var transaction = new RefreshAccessTokenTransaction(mSecureDataAccessor) { RealmId = authorizationInfo.SecureDataElement.RealmId };
                    await SendTokenRequestAsync(transaction, "RefreshAccessToken");
                    authorizationInfo = await mSecureDataAccessor.RetrieveAuthorizationInfoAsync();
                    if (authorizationInfo.InternalAuthorizationState != InternalAuthorizationState.SignedIn)
                    {
                        throw AuthorizationException.CreateRefreshAccessTokenException();
                    }
                }
                else if (await ApplyOfflineTimeLimitAsync(authorizationInfo.SecureDataElement))
                {
                    authorizationInfo = await mSecureDataAccessor.RetrieveAuthorizationInfoAsync();
                }

                var result = new CheckAuthorizationResult { AuthorizationState = authorizationInfo.AuthorizationState };
                if (authorizationInfo.InternalAuthorizationState == InternalAuthorizationState.SignedIn)
                {
                    string accessToken = authorizationInfo.SecureDataElement.AccessToken;
                    result.WebRequestAuthorizationHeaders = new WebHeaderCollection();
                    result.WebRequestAuthorizationHeaders.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                    result.AuthenticationHeaderValue = new AuthenticationHeaderValue("Bearer", accessToken);
                    StartSessionWatcher();
                }

                return result;
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
                if (!(ex is AuthorizationException)) { throw new AuthorizationException(ex.Message, ex); }
                throw;
            }
        }

        /// <summary>
        /// Signs the user out: the token is revoked at the authorization server and deleted locally.
        /// </summary>
        public async Task SignOutAsync()
        {
            CustomTraceSource.Instance.AsyncMethod(this);
            var authorizationInfo = await mSecureDataAccessor.RetrieveAuthorizationInfoAsync();
            if (authorizationInfo.AuthorizationState == AuthorizationState.SignedOut)
            {
                throw new UserNotSignedInException("Unable to sign out: no user is signed in.");
            }

            try
            {
                if (authorizationInfo.InternalAuthorizationState == InternalAuthorizationState.SignedInOffline)
                {
                    await WriteAsync(() => mSecureDataAccessor.SaveOfflineSignOutDataAsync());
                }
                else
                {
                    var transaction = new RevokeTransaction(mSecureDataAccessor) { OfferingId = mOfferingId };
                    await WriteAsync(async () =>
                    {
                        await SendAsync(transaction, "Revoke", await transaction.GenerateRequestAsync(mOAuthServerBaseUrl));
                        await mSecureDataAccessor.DeleteTokenDataAsync();
                    });
                }

                StopSessionWatcher();
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
                throw AuthorizationException.CreateSignOutException(ex);
            }
        }

        /// <summary>
        /// Determines whether a response of the application's web service is a refusal of the authorization.
        /// </summary>
        /// <param name="httpResponseMessage">The response.</param>
        /// <returns><c>true</c> if the response carries a Bearer token authorization failure.</returns>
        public bool HasAuthorizationFailureResponse(HttpResponseMessage httpResponseMessage)
        {
            CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod(), httpResponseMessage);
            ParamValidator.CheckIsNotNull(httpResponseMessage, "httpResponseMessage");
            return ApplicationHttpTransaction.HasAuthorizationFailureResponse(httpResponseMessage);
        }

        /// <summary>
        /// Determines whether a failed request to the application's web service was a refusal of the authorization.
        /// </summary>
        /// <param name="webException">The exception of the failed request.</param>
        /// <returns><c>true</c> if the response carries a Bearer token authorization failure.</returns>
        public bool HasAuthorizationFailureResponse(WebException webException)
        {
            CustomTraceSource.Instance.Method(this, MethodBase.GetCurrentMethod(), webException);
            ParamValidator.CheckIsNotNull(webException, "webException");
            return ApplicationHttpTransaction.HasAuthorizationFailureResponse(webException);
        }

        /// <summary>
        /// Handles a refusal of the authorization by the application's web service: a rejected
        /// access token is dropped, and the server's error is thrown as <see cref="AuthorizationException"/>.
        /// </summary>
        /// <param name="httpResponseMessage">The response.</param>
        public async Task HandleAuthorizationFailureResponseAsync(HttpResponseMessage httpResponseMessage)
        {
            CustomTraceSource.Instance.Info("HandleAuthorizationFailureResponseAsync: '" + httpResponseMessage?.StatusCode + "'");
            ParamValidator.CheckIsNotNull(httpResponseMessage, "httpResponseMessage");
            await WriteAsync(() => new ApplicationHttpTransaction(mSecureDataAccessor).HandleResponseMessageAsync(httpResponseMessage));
        }

        /// <summary>
        /// Handles a refusal of the authorization by the application's web service: a rejected
        /// access token is dropped, and the server's error is thrown as <see cref="AuthorizationException"/>.
        /// </summary>
        /// <param name="webException">The exception of the failed request.</param>
        public async Task HandleAuthorizationFailureResponseAsync(WebException webException)
        {
            CustomTraceSource.Instance.Info("HandleAuthorizationFailureResponseAsync: '" + webException?.Message + "'");
            ParamValidator.CheckIsNotNull(webException, "webException");
            await WriteAsync(() => new ApplicationHttpTransaction(mSecureDataAccessor).HandleResponseAsync(webException));
        }

        /// <summary>
        /// Checks the password against the hash saved at the last online sign in. A match signs
        /// the user in offline; a mismatch raises the stored attempt count and gives <c>null</c>.
        /// </summary>
        internal async Task<SignInResult> SignInOfflineAsync(string username, string password, IReadOnlyCollection<string> scopes, bool? staySignedIn, bool? rememberMe)
        {
            var secureDataElement = await mSecureDataAccessor.RetrieveSecureDataElementAsync();
            if (secureDataElement.SaltedPasswordHash != null
                && ComputeSaltedPasswordHash(password, secureDataElement.SaltForPassword).SequenceEqual(secureDataElement.SaltedPasswordHash))
            {
                await WriteAsync(() => mSecureDataAccessor.SaveOfflineSignInSuccessDataAsync());
                StartSessionWatcher();
                return new SignInResult(username, scopes, staySignedIn, rememberMe);
            }

            await WriteAsync(() => mSecureDataAccessor.SaveOfflineSignInAttemptDataAsync(secureDataElement.OfflineSignInAttemptCount + 1));
            return null;
        }

        private static Uri ValidateAndGetOAuthServerBaseUrl(string offeringId, string appToken, IdentityEnvironment identityEnvironment)
        {
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(offeringId, "offeringId");
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(appToken, "appToken");
            ParamValidator.CheckIsValidEnum(identityEnvironment, "identityEnvironment");
            return ConfigurationUtilities.GetOAuthServerBaseUrl(identityEnvironment);
        }

        private async Task<SignInResult> SignInOnlineAsync(string username, string password, IReadOnlyCollection<string> scopes, bool? staySignedIn, bool? rememberMe)
        {
            var transaction = new RequestAccessTokenTransaction(mSecureDataAccessor) { Username = username, Password = password, Scopes = scopes };
            await SendTokenRequestAsync(transaction, "RequestAccessToken", async () =>
            {
                await mSecureDataAccessor.SaveUsernameAsync(username);
                await mSecureDataAccessor.SaveRememberMeAsync(rememberMe);
                byte[] saltForPassword = new byte[16];
                using (var randomNumberGenerator = RandomNumberGenerator.Create())
                {
                    randomNumberGenerator.GetBytes(saltForPassword);
                }
                await mSecureDataAccessor.SavePasswordDataAsync(saltForPassword, ComputeSaltedPasswordHash(password, saltForPassword));
            });

            StartSessionWatcher();
            return new SignInResult(username, transaction.Scopes, staySignedIn, rememberMe);
        }

        /// <summary>
        /// Sends a token request with the risk profiling headers and, under the same write lock,
        /// runs <paramref name="afterSuccess"/> once the tokens are saved.
        /// </summary>
        private async Task SendTokenRequestAsync(RequestAccessTokenTransaction transaction, string transactionName, Func<Task> afterSuccess = null)
        {
            transaction.OfferingId = mOfferingId;
            transaction.RiskProfilingHeaders = await new RiskProfilerClient(mOfferingId, mIdentityEnvironment).PerformRiskProfilingAsync();
            await WriteAsync(async () =>
            {
                await SendAsync(transaction, transactionName, await transaction.GenerateRequestAsync(mOAuthServerBaseUrl));
                if (afterSuccess != null)
                {
                    await afterSuccess();
                }
            });
        }

        private static async Task SendAsync(HttpTransaction transaction, string transactionName, HttpRequestMessage httpRequestMessage)
        {
            HttpResponseMessage httpResponseMessage = null;
            try
            {
                httpResponseMessage = await new LoggingHttpClient().SendRequestAsync(transactionName, httpRequestMessage);
            }
            catch (Exception ex)
            {
                // Always throws, as NetworkCommunicationException.
                transaction.HandleResponseError(ex);
            }

            await transaction.HandleResponseMessageAsync(httpResponseMessage);
        }

        /// <summary>
        /// Runs a write to the secure storage, inside the storage's write lock where it needs one.
        /// </summary>
        private async Task WriteAsync(Func<Task> write)
        {
            if (!mSecureDataAccessor.RequiresWriteLocking)
            {
                await write();
                return;
            }

            if (!await mSecureDataAccessor.AttemptAcquireWriteLock())
            {
                throw new InvalidOperationException("Unable to acquire the secure storage write lock.");
            }

            try
            {
                await write();
            }
            finally
            {
                await mSecureDataAccessor.ReleaseWriteLock();
            }
        }

        private static byte[] ComputeSaltedPasswordHash(string password, byte[] saltForPassword)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, saltForPassword, 10000))
            {
                return deriveBytes.GetBytes(32);
            }
        }

        #region Session policy

        private void StartSessionWatcher()
        {
            lock (mSessionTimerLock)
            {
                if (mSessionTimer != null || mSessionPolicy == null
                    || (mSessionPolicy.mMaxIdleTimeUntilAutomaticSignOut == null && mSessionPolicy.mOfflineMaxTimeUntilAutomaticSignOut == null))
                {
                    return;
                }

                mSessionTimer = new Timer(SessionTimer_Tick, null, sSessionCheckInterval, Timeout.InfiniteTimeSpan);
            }
        }

        private void StopSessionWatcher()
        {
            lock (mSessionTimerLock)
            {
                mSessionTimer?.Dispose();
                mSessionTimer = null;
            }
        }

        private async void SessionTimer_Tick(object state)
        {
            bool keepWatching = true;
            try
            {
                keepWatching = await CheckSessionPolicyAsync();
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
            }

            lock (mSessionTimerLock)
            {
                if (keepWatching)
                {
                    mSessionTimer?.Change(sSessionCheckInterval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    mSessionTimer?.Dispose();
                    mSessionTimer = null;
                }
            }
        }

        /// <summary>
        /// Applies the session policy's limits once. Returns whether to keep watching.
        /// </summary>
        private async Task<bool> CheckSessionPolicyAsync()
        {
            var sessionPolicy = mSessionPolicy;
            if (sessionPolicy == null)
            {
                return false;
            }

            var authorizationInfo = await mSecureDataAccessor.RetrieveAuthorizationInfoAsync();
            if (authorizationInfo.AuthorizationState == AuthorizationState.SignedOut
                || await ApplyOfflineTimeLimitAsync(authorizationInfo.SecureDataElement))
            {
                return false;
            }

            var maxIdleTime = sessionPolicy.mMaxIdleTimeUntilAutomaticSignOut;
            if (maxIdleTime == null || WindowsUtilities.GetTimeSinceLastInputActivity() < maxIdleTime.Value)
            {
                return true;
            }

            var countdownTime = sessionPolicy.mCountdownTimeForAutomaticSignOut;
            if (countdownTime != null && IsWpfApplicationRunning())
            {
                // The window's choice restarts the watcher or signs out.
                ShowInactivityCountdownWindow(countdownTime.Value);
                return false;
            }

            await AutomaticSignOutAsync(AutomaticSignOutReason.MaxIdleTimeExceeded);
            return false;
        }

        /// <summary>
        /// Ends an offline session that has lasted longer than the session policy allows. Returns
        /// whether it did.
        /// </summary>
        private async Task<bool> ApplyOfflineTimeLimitAsync(SecureDataElement secureDataElement)
        {
            var offlineMaxTime = mSessionPolicy?.mOfflineMaxTimeUntilAutomaticSignOut;
            if (!secureDataElement.SignedInOffline || offlineMaxTime == null || secureDataElement.SignInDateTime == null
                || DateTime.UtcNow - secureDataElement.SignInDateTime.Value <= offlineMaxTime.Value)
            {
                return false;
            }

            await WriteAsync(() => mSecureDataAccessor.SaveOfflineSignOutDataAsync());
            OnAutomaticSignOut(AutomaticSignOutReason.OfflineMaxTimeExceeded);
            return true;
        }

        private async Task AutomaticSignOutAsync(AutomaticSignOutReason automaticSignOutReason)
        {
            try
            {
                await SignOutAsync();
            }
            catch (Exception ex)
            {
                // The session ends here even when the server cannot be reached.
                CustomTraceSource.Instance.Error(ex);
                await WriteAsync(() => mSecureDataAccessor.DeleteTokenDataAsync());
                StopSessionWatcher();
            }

            OnAutomaticSignOut(automaticSignOutReason);
        }

        private void OnAutomaticSignOut(AutomaticSignOutReason automaticSignOutReason)
        {
            CustomTraceSource.Instance.Info("Automatic sign out: '" + automaticSignOutReason + "'");
            AutomaticSignOut?.Invoke(this, new AutomaticSignOutEventArgs(automaticSignOutReason));
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            if (mSessionPolicy?.mSignOutOnApplicationExit != true)
            {
                return;
            }

            try
            {
                SignOutAsync().Wait();
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Warning(ex);
            }
        }

        #endregion

        #region Offline sign in

        /// <summary>
        /// Offers the connection error window's choices until one of them ends the sign in.
        /// </summary>
        private async Task<SignInResult> SignInAfterConnectionErrorAsync(string username, string password, IReadOnlyCollection<string> scopes, bool? staySignedIn, bool? rememberMe, NetworkCommunicationException networkCommunicationException)
        {
            while (true)
            {
                var secureDataElement = await mSecureDataAccessor.RetrieveSecureDataElementAsync();
                bool allowOfflineSignIn = secureDataElement.SaltedPasswordHash != null
                    && string.Equals(secureDataElement.Username, username, StringComparison.OrdinalIgnoreCase)
                    && secureDataElement.OfflineSignInAttemptCount < MaxOfflineSignInAttempts;

                var option = ShowOnlineSignInConnectionErrorWindow(allowOfflineSignIn);
                if (option == OnlineSignInConnectionErrorWindowOption.TroubleshootInternet)
                {
                    OpenNetworkDiagnostics();
                    continue;
                }

                if (option == OnlineSignInConnectionErrorWindowOption.SignInOffline)
                {
                    var signInResult = await SignInOfflineAsync(username, password, scopes, staySignedIn, rememberMe);
                    if (signInResult != null)
                    {
                        return signInResult;
                    }

                    secureDataElement = await mSecureDataAccessor.RetrieveSecureDataElementAsync();
                    var failureOption = ShowOfflineSignInFailureWindow(secureDataElement.OfflineSignInAttemptCount < MaxOfflineSignInAttempts);
                    if (failureOption == OfflineSignInFailureWindowOption.TryAgain)
                    {
                        // The application asks for the password again, as after an online refusal.
                        throw AuthorizationException.CreateServerErrorException("invalid_grant", "The User ID or password is incorrect.", null, null);
                    }

                    if (failureOption == OfflineSignInFailureWindowOption.Cancel)
                    {
                        throw networkCommunicationException;
                    }
                }
                else if (option == OnlineSignInConnectionErrorWindowOption.Cancel)
                {
                    throw networkCommunicationException;
                }

                try
                {
                    return await SignInOnlineAsync(username, password, scopes, staySignedIn, rememberMe);
                }
                catch (NetworkCommunicationException ex)
                {
                    networkCommunicationException = ex;
                }
            }
        }

        #endregion

        #region WPF (each WPF use stays in its own small method, so nothing else touches WPF)

        private static bool IsWpfApplicationRunning()
        {
            // PresentationFramework is loaded in every WPF application and exists nowhere without WPF.
            return AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "PresentationFramework")
                && HasWpfApplication();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasWpfApplication()
        {
            return System.Windows.Application.Current != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static OnlineSignInConnectionErrorWindowOption ShowOnlineSignInConnectionErrorWindow(bool allowOfflineSignIn)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new OnlineSignInConnectionErrorWindow { AllowOfflineSignIn = allowOfflineSignIn, Owner = System.Windows.Application.Current.MainWindow };
                window.ShowDialog();
                return window.SelectedOption;
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static OfflineSignInFailureWindowOption ShowOfflineSignInFailureWindow(bool allowTryAgain)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new OfflineSignInFailureWindow { AllowTryAgain = allowTryAgain, Owner = System.Windows.Application.Current.MainWindow };
                window.ShowDialog();
                return window.SelectedOption;
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenNetworkDiagnostics()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => WindowsUtilities.OpenNetworkDiagnosticsFrameworkUI(System.Windows.Application.Current.MainWindow));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowInactivityCountdownWindow(TimeSpan countdownTime)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = new InactivityCountdownWindow(countdownTime);
                window.SignMeOutEvent += (sender, e) => { var signOut = AutomaticSignOutAsync(AutomaticSignOutReason.MaxIdleTimeExceeded); };
                window.StaySignedInEvent += (sender, e) => StartSessionWatcher();
                window.Show();
            }));
        }

        #endregion
    }
}
