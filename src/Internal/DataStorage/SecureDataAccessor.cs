using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.DataStorage
{
	/// <summary>
	/// Responsible for securely saving and retrieving secure data to/from some location.
	/// </summary>
	internal abstract class SecureDataAccessor
	{
		/// <summary>
		/// Gets or sets the value indicating the hostname of the authorization server.
		/// </summary>
		protected string AuthorizationServerHost { get; set; }

		/// <summary>
		/// Gets or sets the value indicating the app token acquired from the authorization server.
		/// </summary>
		public string AppToken { get; protected set; }

		/// <summary>
		/// Gets or sets the value indicating the app identity slot acquired from the authorization server.
		/// </summary>
		protected string AuthorizedIdentitySlot { get; set; }



		/// <summary>
		/// Initializes a new instance of the <see cref="SecureDataAccessor"/> class.
		/// </summary>
		/// <param name="authorizationServerHost">The hostname of the authorization server.</param>
		/// <param name="appToken">The app token the app acquired.</param>
		/// <param name="authorizedIdentitySlot">The optional identity slot that has been saved as part of the activation/authorization data.</param>
		public SecureDataAccessor(string authorizationServerHost, string appToken, string authorizedIdentitySlot)
		{
			// There are no null checks. LocalSecureDataAccessor hashes AuthorizationServerHost and
			// AppToken and needs both non-null; AuthorizedIdentitySlot may be null.
			AuthorizationServerHost = authorizationServerHost;
			AppToken = appToken;
			AuthorizedIdentitySlot = authorizedIdentitySlot;
		}



		/// <summary>
		/// Indicates whether write-locking is required.
		/// </summary>
		/// <remarks>
		/// This property is always <code>false</code> unless overridden in a derived class.
		/// </remarks>
		public virtual bool RequiresWriteLocking
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Indicates whether the identity slot can be modified after the app has been initially authorized.
		/// </summary>
		/// <remarks>
		/// This property is always <code>false</code> unless overridden in a derived class.
		/// </remarks>
		public virtual bool SupportsAuthorizedIdentitySlotUpdating
		{
			get
			{
				return false;
			}
		}



		/// <summary>
		/// Retrieves the <see cref="InternalAuthorizationState"/> according to data previously saved through the accessor.
		/// </summary>
		/// <returns>The <see cref="InternalAuthorizationState"/> class.</returns>
		public async Task<InternalAuthorizationState> RetrieveInternalAuthorizationStateAsync()
		{
			// The check order matters. Missing client credentials win over any token, and a valid
			// access token wins over a refresh token. The offline flag counts only when neither
			// token is valid.
			try
			{
				var secureDataElement = await LoadAsync();

				// Determine state
				if (secureDataElement.ClientId == null || secureDataElement.ClientSecret == null)
				{
					return InternalAuthorizationState.ActivationRequired;
				}
				else if (this.HasValidAccessToken(secureDataElement))
				{
					return InternalAuthorizationState.SignedIn;
				}
				else if (HasValidRefreshToken(secureDataElement))
				{
					return InternalAuthorizationState.RefreshAccessTokenRequired;
				}
				else if (secureDataElement.SignedInOffline)
				{
					return InternalAuthorizationState.SignedInOffline;
				}
				else
				{
					return InternalAuthorizationState.SignedOut;
				}
			}
			catch (Exception exception)
			{
				// Something is broken with secure storage...
				CustomTraceSource.Instance.Error(exception);

				// Any storage failure maps to Unknown instead of throwing.
				// RetrieveAuthorizationInfoAsync, by contrast, lets exceptions propagate.
				return InternalAuthorizationState.Unknown;
			}
		}

		/// <summary>
		/// Class holding authorization state information. Also returns the raw <see cref="SecureDataElement"/> instance used to compute the information for the sake of efficiency and further information.
		/// </summary>
		public class AuthorizationInfo
		{
			/// <summary>
			/// The primary authorization state.
			/// </summary>
			public AuthorizationState AuthorizationState { get; internal set; }

			/// <summary>
			/// The internal authorization state that exposes activation state and offline sign-in.
			/// </summary>
			public InternalAuthorizationState InternalAuthorizationState { get; internal set; }

			/// <summary>
			/// The secure data element that was retrieved from the underlying storage. Contains meta-info as well.
			/// </summary>
			public SecureDataElement SecureDataElement { get; internal set; }
		}

		/// <summary>
		/// Retrieves the <see cref="AuthorizationInfo"/> according to data previously saved through the accessor.
		/// </summary>
		/// <returns>The <see cref="AuthorizationInfo"/> class.</returns>
		public async Task<AuthorizationInfo> RetrieveAuthorizationInfoAsync()
		{
			// Uses the same order of checks as RetrieveInternalAuthorizationStateAsync; the two
			// must stay in step.
			var secureDataElement = await LoadAsync();

			var authorizationInfo = new AuthorizationInfo
			{
				SecureDataElement = secureDataElement
			};

			// Determine state
			if (secureDataElement.ClientId == null || secureDataElement.ClientSecret == null)
			{
				authorizationInfo.InternalAuthorizationState = InternalAuthorizationState.ActivationRequired;
				// Needing activation is reported publicly as SignedOut.
				authorizationInfo.AuthorizationState = AuthorizationState.SignedOut;
			}
			else if (this.HasValidAccessToken(secureDataElement))
			{
				authorizationInfo.InternalAuthorizationState = InternalAuthorizationState.SignedIn;
				authorizationInfo.AuthorizationState = AuthorizationState.SignedIn;
			}
			else if (HasValidRefreshToken(secureDataElement))
			{
				authorizationInfo.InternalAuthorizationState = InternalAuthorizationState.RefreshAccessTokenRequired;
				// An expired access token with a usable refresh token still reads as SignedIn for
				// callers; the refresh is an internal step.
				authorizationInfo.AuthorizationState = AuthorizationState.SignedIn;
			}
			else if (secureDataElement.SignedInOffline)
			{
				authorizationInfo.InternalAuthorizationState = InternalAuthorizationState.SignedInOffline;
				authorizationInfo.AuthorizationState = AuthorizationState.SignedInOffline;
			}
			else
			{
				authorizationInfo.InternalAuthorizationState = InternalAuthorizationState.SignedOut;
				authorizationInfo.AuthorizationState = AuthorizationState.SignedOut;
			}

			return authorizationInfo;
		}

		/// <summary>
		/// Retrieves the client ID value if it exists.
		/// </summary>
		/// <returns>The client ID or <code>null</code> if it does not exist.</returns>
		public async Task<string> RetrieveClientIdAsync()
		{
			var secureDataElement = await LoadAsync();

			return secureDataElement.ClientId;
		}

		/// <summary>
		/// Retrieves both the client ID and client secret and returns them in an instance of <see cref="Tuple{T1, T2}"/>.
		/// </summary>
		/// <returns>An instance of <see cref="Tuple{T1, T2}"/> where the first tuple will hold the client ID and the second one will hold the client secret. The client ID and/or secret will be <code>null</code> if they do not exist.</returns>
		public async Task<Tuple<string, string>> RetrieveClientIdAndSecretAsync()
		{
			var secureDataElement = await LoadAsync();

			return new Tuple<string, string>(secureDataElement.ClientId, secureDataElement.ClientSecret);
		}

		/// <summary>
		/// Retrieves the username if it exists.
		/// </summary>
		/// <returns>The username or <code>null</code> if it does not exist.</returns>
		public async Task<string> RetrieveUsernameAsync()
		{
			var secureDataElement = await LoadAsync();

			return secureDataElement.Username;
		}

		/// <summary>
		/// Retrieves the remember me value if it exists.
		/// </summary>
		/// <returns>The remember me value or <code>null</code> if it does not exist.</returns>
		public async Task<bool?> RetrieveRememberMeAsync()
		{
			var secureDataElement = await LoadAsync();

			return secureDataElement.RememberMe;
		}

		/// <summary>
		/// Retrieves the refresh token if it exists.
		/// </summary>
		/// <returns>The refresh token or <code>null</code> if it does not exist.</returns>
		public async Task<string> RetrieveRefreshTokenAsync()
		{
			var secureDataElement = await LoadAsync();

			return secureDataElement.RefreshToken;
		}

		/// <summary>
		/// Retrieves the <see cref="SecureDataElement"/> instance.
		/// </summary>
		/// <returns>The element.</returns>
		public async Task<SecureDataElement> RetrieveSecureDataElementAsync()
		{
			return await LoadAsync();
		}



		/// <summary>
		/// Saves the client ID and secret.
		/// </summary>
		/// <param name="clientId">The client ID to save.</param>
		/// <param name="clientSecret">The client secret to save.</param>
		public async Task SaveClientIdAndSecretAsync(string clientId, string clientSecret)
		{
			// Load, change, save. Every Save and Delete method rewrites the whole element, so
			// fields not set here keep their stored values.
			var secureDataElement = await LoadAsync();

			secureDataElement.ClientId = clientId;
			secureDataElement.ClientSecret = clientSecret;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the access token and refresh token details.
		/// </summary>
		/// <param name="accessToken">The access token.</param>
		/// <param name="accessTokenDurationInSeconds">The access token duration as indicated by the authorization server.</param>
		/// <param name="accessTokenDurationOverrideInSeconds">The access token duration including local policy to override server-provided last.</param>
		/// <param name="refreshToken">The refresh token.</param>
		/// <param name="refreshTokenDurationInSeconds">The refresh token duration as indicated by the authorization server. <code>null</code> if not supplied.</param>
		/// <param name="refreshTokenDurationOverrideInSeconds">The refresh token duration including local policy to override server-provided last.</param>
		/// <param name="realmId">The realm ID of the connected company (for sign-in operations).</param>
		public async Task SaveTokenDataAsync(string accessToken, long accessTokenDurationInSeconds, int? accessTokenDurationOverrideInSeconds, string refreshToken, long? refreshTokenDurationInSeconds, int? refreshTokenDurationOverrideInSeconds, string realmId)
		{
			var secureDataElement = await LoadAsync();

			// One timestamp feeds every start, end and sign-in value, so they agree exactly.
			var utcNow = DateTime.UtcNow;

			// Access token
			secureDataElement.AccessToken = accessToken;
			secureDataElement.AccessTokenValidStartDateTime = utcNow;
			// A local override replaces the server duration. Example: server 3600 and override
			// 1800 give an end of utcNow plus 30 minutes and a LastAccessTokenDuration of 30
			// minutes.
			if (accessTokenDurationOverrideInSeconds.HasValue)
			{
				secureDataElement.AccessTokenValidEndDateTime = utcNow.AddSeconds(accessTokenDurationOverrideInSeconds.Value);
				secureDataElement.LastAccessTokenDuration = TimeSpan.FromSeconds(accessTokenDurationOverrideInSeconds.Value);
			}
			else
			{
				// A duration that lands past DateTime.MaxValue makes AddSeconds throw
				// ArgumentOutOfRangeException.
				secureDataElement.AccessTokenValidEndDateTime = utcNow.AddSeconds(accessTokenDurationInSeconds);
				secureDataElement.LastAccessTokenDuration = TimeSpan.FromSeconds(accessTokenDurationInSeconds);
			}

			// Refresh token
			if (!string.IsNullOrEmpty(refreshToken))
			{
				// Reached only for a non-empty token. Otherwise the stored refresh token and its
				// dates are kept as they were.
				secureDataElement.RefreshToken = refreshToken;
				secureDataElement.RefreshTokenValidStartDateTime = utcNow;
				// Same precedence as the access token: override first, then server duration, then
				// none.
				if (refreshTokenDurationOverrideInSeconds.HasValue)
				{
					secureDataElement.RefreshTokenValidEndDateTime = utcNow.AddSeconds(refreshTokenDurationOverrideInSeconds.Value);
					secureDataElement.LastRefreshTokenDuration = TimeSpan.FromSeconds(refreshTokenDurationOverrideInSeconds.Value);
				}
				else if (refreshTokenDurationInSeconds.HasValue)
				{
					secureDataElement.RefreshTokenValidEndDateTime = utcNow.AddSeconds(refreshTokenDurationInSeconds.Value);
					secureDataElement.LastRefreshTokenDuration = TimeSpan.FromSeconds(refreshTokenDurationInSeconds.Value);
				}
				else
				{
					// Without a duration the end is unknown, so the refresh token is not counted as valid
					secureDataElement.RefreshTokenValidEndDateTime = null;
					secureDataElement.LastRefreshTokenDuration = null;
				}
			}

			// Sign-in info
			secureDataElement.SignInDateTime = utcNow;
			secureDataElement.SignInProcessContextId = WindowsUtilities.GetProcessContextId();
			secureDataElement.RealmId = realmId;
			// An online sign-in ends any offline session and resets the offline attempt count.
			secureDataElement.SignedInOffline = false;
			secureDataElement.OfflineSignInAttemptCount = 0;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the username.
		/// </summary>
		/// <param name="username">The username.</param>
		public async Task SaveUsernameAsync(string username)
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.Username = username;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the remember me value.
		/// </summary>
		/// <param name="rememberMe">A value indicating whether the user would like the app to auto sign in.</param>
		public async Task SaveRememberMeAsync(bool? rememberMe)
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.RememberMe = rememberMe;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the password data supplied.
		/// </summary>
		/// <param name="saltForPassword">The cryptographically generated salt used for computing the password hash.</param>
		/// <param name="saltedPasswordHash">The computed password hash.</param>
		public async Task SavePasswordDataAsync(byte[] saltForPassword, byte[] saltedPasswordHash)
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.SaltForPassword = saltForPassword;
			secureDataElement.SaltedPasswordHash = saltedPasswordHash;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Deletes all password data.
		/// </summary>
		public async Task DeletePasswordDataAsync()
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.SaltForPassword = null;
			secureDataElement.SaltedPasswordHash = null;
			// Offline state and attempt count are cleared together with the password data.
			secureDataElement.OfflineSignInAttemptCount = 0;
			secureDataElement.SignedInOffline = false;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the offline sign-in success data.
		/// </summary>
		public async Task SaveOfflineSignInSuccessDataAsync()
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.SignedInOffline = true;
			secureDataElement.OfflineSignInAttemptCount = 0;
			secureDataElement.SignInDateTime = DateTime.UtcNow;
			secureDataElement.SignInProcessContextId = WindowsUtilities.GetProcessContextId();
			// Clears any RealmId left from an earlier online sign-in.
			secureDataElement.RealmId = null;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the offline sign-out success data.
		/// </summary>
		public async Task SaveOfflineSignOutDataAsync()
		{
			var secureDataElement = await LoadAsync();

			secureDataElement.SignedInOffline = false;
			secureDataElement.OfflineSignInAttemptCount = 0;
			// Token data is left in place; only the sign-in details are cleared.
			secureDataElement.SignInDateTime = null;
			secureDataElement.SignInProcessContextId = null;
			secureDataElement.RealmId = null;

			await SaveAsync(secureDataElement);
		}

		/// <summary>
		/// Saves the offline sign-in attempt data.
		/// </summary>
		/// <param name="offlineSignInAttempts">The number of attempts to save. This value is blindly accepted.</param>
		public async Task SaveOfflineSignInAttemptDataAsync(int offlineSignInAttempts)
		{
			var secureDataElement = await LoadAsync();

			// Recording attempts also clears the offline signed-in flag.
			secureDataElement.SignedInOffline = false;
			secureDataElement.OfflineSignInAttemptCount = offlineSignInAttempts;

			await SaveAsync(secureDataElement);
		}
		/// <summary>
		/// Deletes the access token data.
		/// </summary>
		public async Task DeleteAccessTokenDataAsync()
		{
			var secureDataElement = await LoadAsync();
			// Refresh token data is kept, so a still-valid refresh token now yields
			// RefreshAccessTokenRequired.
			secureDataElement.AccessToken = null;
			secureDataElement.AccessTokenValidStartDateTime = null;
			secureDataElement.AccessTokenValidEndDateTime = null;

			await SaveAsync(secureDataElement);
		}
		/// <summary>
		/// Deletes all token data.
		/// </summary>
		public async Task DeleteTokenDataAsync()
		{
			var secureDataElement = await LoadAsync();

			// Client credentials, username, password data, realm and the offline flag are kept.
			// With no tokens, the state falls to SignedInOffline or SignedOut.
			secureDataElement.AccessToken = null;
			secureDataElement.AccessTokenValidStartDateTime = null;
			secureDataElement.AccessTokenValidEndDateTime = null;
			secureDataElement.RefreshToken = null;
			secureDataElement.RefreshTokenValidStartDateTime = null;
			secureDataElement.RefreshTokenValidEndDateTime = null;
			secureDataElement.SignInDateTime = null;
			secureDataElement.SignInProcessContextId = null;

			await SaveAsync(secureDataElement);
		}



		/// <summary>
		/// Attempts to acquire a write lock on the underlying storage.
		/// </summary>
		/// <remarks>
		/// This method is not supported in the base class and throws <see cref="NotSupportedException"/>.
		/// </remarks>
		public virtual Task<bool> AttemptAcquireWriteLock()
		{
			// The base class always throws, so callers check RequiresWriteLocking first.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Releases a write lock previously acquired through <see cref="AttemptAcquireWriteLock"/>.
		/// </summary>
		public virtual Task ReleaseWriteLock()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Updates the identity slot for the secure data.
		/// </summary>
		/// <param name="newValue">The new value.</param>
		/// <remarks>
		/// This method is not available in the base class and throws <see cref="NotSupportedException"/>. Only supported if <see cref="SupportsAuthorizedIdentitySlotUpdating"/> returns <code>true</code>.
		/// </remarks>
		public virtual Task UpdateAuthorizedIdentitySlotAsync(string newValue)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Deletes all secure data in the location determined by the implementing class.
		/// </summary>
		public abstract Task DeleteAllDataAsync();

		/// <summary>
		/// Saves the supplied <see cref="SecureDataElement"/> according to the implementation by a derived class.
		/// </summary>
		/// <param name="secureDataElement">The element to save.</param>
		protected abstract Task SaveAsync(SecureDataElement secureDataElement);

		/// <summary>
		/// Loads a previously saved <see cref="SecureDataElement"/> from the location determined by the implementing class. If there is no previously saved data, a new <see cref="SecureDataElement"/> will be returned.
		/// </summary>
		/// <returns>Either a new <see cref="SecureDataElement"/> instance or one that has been deserialized from the underlying storage medium.</returns>
		protected abstract Task<SecureDataElement> LoadAsync();

		/// <summary>
		/// Sets the <see cref="SecureDataElement.LastUpdateDateTime"/> and <see cref="SecureDataElement.LastUpdateDeviceName"/> properties in the supplied <paramref name="secureDataElement"/> according to details about the current device.
		/// </summary>
		/// <param name="secureDataElement">The secure data element to modify.</param>
		protected void SetLastUpdateInfo(SecureDataElement secureDataElement)
		{
			secureDataElement.LastUpdateDateTime = DateTime.UtcNow;

			try
			{
				// Keeps saves working when the machine name cannot be read; the placeholder is
				// stored instead.
				secureDataElement.LastUpdateDeviceName = Environment.MachineName;
			}
			catch (Exception exception)
			{
				// May throw if the machine name cannot be obtained
				CustomTraceSource.Instance.Warning(exception);

				secureDataElement.LastUpdateDeviceName = "<Unknown>";
			}
		}

		/// <summary>
		/// Serializes the supplied <paramref name="dataObject"/> and returns a byte array.
		/// </summary>
		/// <param name="dataObject">The object to serialize.</param>
		/// <returns>The serialized object.</returns>
		protected byte[] Serialize(object dataObject)
		{
			using (var memoryStream = new MemoryStream())
			{
				// BinaryFormatter records type and field names. Renaming or moving
				// SecureDataElement, SecureDataElementContainer or their properties makes existing
				// files fail to deserialize.
				var formatter = new BinaryFormatter();
				formatter.Serialize(memoryStream, dataObject);

				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Deserializes the supplied <paramref name="data"/> and returns an object.
		/// </summary>
		/// <param name="data">The data to deserialize.</param>
		/// <returns>The deserialized data.</returns>
		protected object Deserialize(byte[] data)
		{
			using (var memoryStream = new MemoryStream(data))
			{
				var formatter = new BinaryFormatter();
				// Returns whatever type the stream names; callers cast the result.
				return formatter.Deserialize(memoryStream);
			}
		}



		/// <summary>
		/// Determines whether there is a valid access token in the supplied <paramref name="secureDataElement"/> and that it is currently valid. The access token is considered valid until 30 seconds before it expires.
		/// </summary>
		/// <param name="secureDataElement">The element to check.</param>
		/// <returns>true if there is an access token and it is valid; false otherwise.</returns>
		private bool HasValidAccessToken(SecureDataElement secureDataElement)
		{
			// Check value is there
			if (string.IsNullOrEmpty(secureDataElement.AccessToken))
			{
				return false;
			}

			// Check value is within range
			if (secureDataElement.AccessTokenValidStartDateTime == null)
			{
				return false;
			}
			if (secureDataElement.AccessTokenValidEndDateTime == null)
			{
				return false;
			}

			// Ensure that the current time is after the valid-from time
			var utcNow = DateTime.UtcNow;

			// A comparison against a null DateTime? is false, so without the null checks above a
			// missing date would pass both tests.
			if (utcNow < secureDataElement.AccessTokenValidStartDateTime)
			{
				return false;
			}

			// Ensure that the current time plus 30 seconds is still before the valid-to time
			if (utcNow.AddSeconds(30) > secureDataElement.AccessTokenValidEndDateTime)
			{
				// The token counts as expired 30 seconds early. Example: with an end of 12:00:00
				// it is still valid at exactly 11:59:30, because the test is strictly greater, and
				// invalid just after.
				return false;
			}

			// We have a valid access token
			return true;
		}

		/// <summary>
		/// Determines whether there is a valid refresh token in the supplied <paramref name="secureDataElement"/> and that it is currently valid. The refresh token is considered valid until it expires.
		/// </summary>
		/// <param name="secureDataElement">The element to check.</param>
		/// <returns>true if there is a refresh token and it is valid; false otherwise.</returns>
		private bool HasValidRefreshToken(SecureDataElement secureDataElement)
		{
			// Check value is there
			if (string.IsNullOrEmpty(secureDataElement.RefreshToken))
			{
				return false;
			}

			// Check value is within range
			if (secureDataElement.RefreshTokenValidStartDateTime == null)
			{
				return false;
			}
			if (secureDataElement.RefreshTokenValidEndDateTime == null)
			{
				return false;
			}

			// Ensure that the current time is after the valid-from time
			var utcNow = DateTime.UtcNow;

			if (utcNow < secureDataElement.RefreshTokenValidStartDateTime)
			{
				return false;
			}

			// Ensure that the current time is before the valid-to time
			if (utcNow > secureDataElement.RefreshTokenValidEndDateTime)
			{
				// No early margin here; a refresh token stays valid up to and including its end
				// instant.
				return false;
			}

			// We have a valid refresh token
			return true;
		}
	}
}
