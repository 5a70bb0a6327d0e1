/*
 * A serializable record that SecureDataAccessor loads, edits and saves whole. It is
 * BinaryFormatter-serialized into SecureDataElementContainer.Data before encryption. A null
 * ClientId or ClientSecret makes the state ActivationRequired.
 */
using System;

namespace Intuit.Spc.Authorization.Internal.DataStorage
{
	/// <summary>
	/// Contains the stored values of access and refresh tokens and state values.
	/// </summary>
	[Serializable]
	internal class SecureDataElement
	{
		public DateTime? LastUpdateDateTime { get; set; }

		public string LastUpdateDeviceName { get; set; }

		public string ClientId { get; set; }

		public string ClientSecret { get; set; }

		public string Username { get; set; }

		public string AccessToken { get; set; }

		public DateTime? AccessTokenValidStartDateTime { get; set; }

		/// <summary>
		/// The access token counts as valid only until 30 seconds before this end, so a 3600-second
		/// token is treated as valid for 3570 seconds.
		/// </summary>
		public DateTime? AccessTokenValidEndDateTime { get; set; }

		public string RefreshToken { get; set; }

		public DateTime? RefreshTokenValidStartDateTime { get; set; }

		/// <summary>
		/// When null, the refresh token never counts as valid.
		/// </summary>
		public DateTime? RefreshTokenValidEndDateTime { get; set; }

		public TimeSpan LastAccessTokenDuration { get; set; }

		public TimeSpan? LastRefreshTokenDuration { get; set; }

		public string RealmId { get; set; }

		public DateTime? SignInDateTime { get; set; }

		public string SignInProcessContextId { get; set; }

		/// <summary>
		/// Checked only after both token checks fail.
		/// </summary>
		public bool SignedInOffline { get; set; }

		public bool? RememberMe { get; set; }
		
		public byte[] SaltForPassword { get; set; }

		public byte[] SaltedPasswordHash { get; set; }

		public int OfflineSignInAttemptCount { get; set; }
	}
}
