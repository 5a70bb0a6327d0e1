using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.DataStorage
{
	/// <summary>
	/// Responsible for securely saving and retrieving secure data to/from the local system. Data protection is enforced according to the <see cref="DataStorageScope"/>.
	/// </summary>
	internal class LocalSecureDataAccessor : SecureDataAccessor
	{
		private DataStorageScope mDataStorageScope;
		/// <summary>
		/// Fixed at construction. It picks both the root data folder (local or common application
		/// data) and the ProtectedData scope used to encrypt the file.
		/// </summary>
		private DataProtectionScope mDataProtectionScope;
		/// <summary>
		/// Cached result of DetermineSecureDataFilePath. The constructor sets it and every read and
		/// write reuses it; only UpdateAuthorizedIdentitySlotAsync recomputes it.
		/// </summary>
		private string mLastDeterminedSecureDataFilePath;



		/// <summary>
		/// The semaphore that coordinates access between multiple processes.
		/// </summary>
		private static Semaphore sSemaphore;
		/// <summary>
		/// Indicates whether the process has currently acquired the global semaphore.
		/// </summary>
		private static bool sSemaphoreAcquired;
		/// <summary>
		/// The sole purpose of this instance is to allow the library to release the global semaphore when the host process terminates.
		/// </summary>
		private static readonly Destructor sFinalizer;



		/// <summary>
		/// Runs once per process before the type is first used. If it throws, the type stays
		/// unusable for the rest of the process and every later access throws
		/// TypeInitializationException.
		/// </summary>
		static LocalSecureDataAccessor()
		{
			// Created first, so the finalizer object lives for the whole process. It only acts
			// when sSemaphoreAcquired is true.
			sFinalizer = new Destructor();

			try
			{
				// Every process using this storage must open this same name, or their file access
				// is not coordinated.
				const string semaphoreName = "AuthorizationClientStorage";

				// Attempt to open it (doesn't acquire the wait handle)
				if (Semaphore.TryOpenExisting(semaphoreName, out sSemaphore))
				{
					// Semaphore exists, we're done here
					return;
				}

				// Prepare semaphore for all interactive users
				var semaphoreSecurity = new SemaphoreSecurity();
				// Synchronize lets processes of any account wait on the semaphore and Modify lets
				// them release it. Both are needed for a process running as another user to share
				// it.
				var rule = new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow);
				semaphoreSecurity.AddAccessRule(rule);

				// Create it, disallow multiple locks
				// See: https://msdn.microsoft.com/en-us/library/53kdkdf0(v=vs.110).aspx
				sSemaphore = new Semaphore(1, 1, semaphoreName, out _, semaphoreSecurity);
			}
			catch (Exception ex)
			{
				CustomTraceSource.Instance.Error(ex);
				// Rethrown after tracing, so the type fails to initialize rather than running with
				// a null semaphore.
				throw;
			}
		}



		/// <summary>
		/// Initializes a new instance of the <see cref="LocalSecureDataAccessor"/> class.
		/// </summary>
		/// <param name="dataStorageScope">Specifies the file location and encryption scope.</param>
		/// <param name="authorizationServerHost">The hostname of the authorization server.</param>
		/// <param name="appToken">The app token the app acquired.</param>
		/// <param name="authorizedIdentitySlot">The optional identity slot that has been saved as part of the activation/authorization data.</param>
		public LocalSecureDataAccessor(DataStorageScope dataStorageScope, string authorizationServerHost, string appToken, string authorizedIdentitySlot)
			: base(authorizationServerHost, appToken, authorizedIdentitySlot)
		{
			mDataStorageScope = dataStorageScope;

			// An unlisted scope leaves mDataProtectionScope at its default, CurrentUser.
			switch (dataStorageScope)
			{
				case DataStorageScope.User:
					mDataProtectionScope = DataProtectionScope.CurrentUser;
					break;
				case DataStorageScope.Machine:
					mDataProtectionScope = DataProtectionScope.LocalMachine;
					break;
				default:
					// Should never happen
					break;
			}

			// Resolving the path here also fills the cache. Later reads and writes keep this
			// location even if a file appears elsewhere afterwards.
			CustomTraceSource.Instance.Info($"File location: '{DetermineSecureDataFilePath()}'");
		}



		/// <summary>
		/// The selected data storage scope.
		/// </summary>
		public DataStorageScope DataStorageScope
		{
			get
			{
				return mDataStorageScope;
			}
		}

		/// <inheritdoc />
		public override bool SupportsAuthorizedIdentitySlotUpdating
		{
			get
			{
				return true;
			}
		}

		/// <inheritdoc />
		public override async Task UpdateAuthorizedIdentitySlotAsync(string newValue)
		{
			// The whole move runs under the global semaphore, so no other process reads or writes
			// the file mid-move. The early returns inside the try still release it in the finally.
			await AcquireGlobalSemaphore();

			// Order matters. The old path must come from the cache before the slot changes. The
			// new path is computed with caching off, which also replaces the cache, so later saves
			// go to the new path even when nothing is moved.
			try
			{
				// Determine the current file path
				var oldFilePath = DetermineSecureDataFilePath();

				// Save new value
				AuthorizedIdentitySlot = newValue;

				// Determine the new file path, where later saves go
				var newFilePath = DetermineSecureDataFilePath(false);

				// Ensure it exists
				if (!File.Exists(oldFilePath))
				{
					// Nothing to move
					return;
				}

				// Ensure they are different'
				if (newFilePath == oldFilePath)
				{
					// No need to update file location
					return;
				}

				// Ensure nothing already exists at the new location
				if (File.Exists(newFilePath))
				{
					// File.Move throws IOException when the destination exists, so any file
					// already at the new path is replaced.
					File.Delete(newFilePath);
				}

				// Move the existing data
				File.Move(oldFilePath, newFilePath);
			}
			finally
			{
				ReleaseGlobalSemaphore();
			}
		}



		/// <inheritdoc />
		protected override async Task SaveAsync(SecureDataElement secureDataElement)
		{
			// Set meta-data
			SetLastUpdateInfo(secureDataElement);

			// Create container
			var secureDataElementContainer = new SecureDataElementContainer();
			// Must match the version check in ConvertEncryptedDataToSecureDataElement. Any other
			// value makes every file written here fail to load, and the file is then deleted.
			secureDataElementContainer.Version = 1;
			secureDataElementContainer.CryptoInfo = null;
			// The element is serialized on its own and stored as bytes. The container is then
			// serialized and the result is encrypted as a whole.
			secureDataElementContainer.Data = Serialize(secureDataElement);

			// Serialize container
			var serializedData = Serialize(secureDataElementContainer);

			// Encrypt serialized data
			var encryptedData = Protect(serializedData);

			// Write the encrypted data to disk
			await WriteSecureDataAsync(encryptedData);
		}

		/// <inheritdoc />
		protected override async Task<SecureDataElement> LoadAsync()
		{
			// Any failure to read, decrypt, deserialize or version-check lands in the catch below.
			// There the stored data is deleted and an empty element is returned instead of an
			// exception.
			try
			{
				// Read data from disk
				var encryptedData = await ReadSecureDataAsync();

				// Ensure we found some data
				if (encryptedData == null)
				{
					// No file yet means a fresh element with every field unset, which callers read
					// as ActivationRequired.
					return new SecureDataElement();
				}

				// Convert it
				return ConvertEncryptedDataToSecureDataElement(encryptedData);
			}
			catch (Exception exception)
			{
				// Let's delete the corrupt data. Applications will likely have to sign in again but at least their state is recoverable.
				CustomTraceSource.Instance.Error(exception);

				// In order to allow the developer to debug the error, we'll rethrow the exception here if Visual Studio is attached.
				if (Debugger.IsAttached && Process.GetCurrentProcess().MainModule.ModuleName == "AuthorizationExample.vshost.exe")
				{
					// The error surfaces only with a debugger attached and this host module name;
					// in every other case the data is deleted.
					throw;
				}

				CustomTraceSource.Instance.Warning("Unable to read data. Deleting data to return to default state.");
				// The read above already released the semaphore in its finally, so
				// DeleteAllDataAsync can acquire it. The count is 1 and not re-entrant, so a
				// nested acquire would wait out the full timeout.
				await DeleteAllDataAsync();
				return new SecureDataElement();
			}
		}



		/// <summary>
		/// Acquires the global semaphore that coordinates storage access between processes, waiting up to 20 seconds.
		/// </summary>
		private static async Task AcquireGlobalSemaphore()
		{
			// Offloading in order to avoid message pump
			await Task.Run(() =>
			{
				// Attempt acquiring for 20 seconds
				var acquired = sSemaphore.WaitOne(20000);

				// Check result
				if (acquired == false)
				{
					CustomTraceSource.Instance.Info("Failed acquiring semaphore");
					// Callers await this before entering their try, so a timeout throws without
					// reaching the finally that releases.
					throw new InvalidOperationException("Unable to acquire storage semaphore.");
				}

				// Semaphore has no thread affinity, so the release after an await may run on a
				// different thread than this wait. The flag is process-wide and read by the
				// Destructor.
				sSemaphoreAcquired = true;
				CustomTraceSource.Instance.Info("Acquired semaphore");
			});
		}

		/// <remarks>
		/// This is only supposed to be called while holding a lock through <see cref="AcquireGlobalSemaphore()"/>.
		/// </remarks>
		private static void ReleaseGlobalSemaphore()
		{
			// The maximum count is 1, so releasing without a matching acquire throws
			// SemaphoreFullException and leaves sSemaphoreAcquired unchanged.
			sSemaphore.Release();
			sSemaphoreAcquired = false;
			CustomTraceSource.Instance.Info("Released semaphore");
		}



		/// <summary>
		/// Creates the file name based on <see cref="AuthorizationServerHost"/>, <see cref="AppToken"/> and <see cref="AuthorizedIdentitySlot"/>.
		/// </summary>
		/// <returns>The SHA256 hash of the combined values.</returns>
		private string CreateSecureDataFilename()
		{
			// Create source
			byte[] hashSource;

			using (var data = new MemoryStream())
			{
				// AuthorizationServerHost and AppToken must be non-null, or Encoding.GetBytes
				// throws ArgumentNullException. The values are appended with no separator.
				var authorizationServerHostBytes = Encoding.UTF8.GetBytes(AuthorizationServerHost);
				data.Write(authorizationServerHostBytes, 0, authorizationServerHostBytes.Length);

				var appTokenBytes = Encoding.UTF8.GetBytes(AppToken);
				data.Write(appTokenBytes, 0, appTokenBytes.Length);

				// A null slot adds no bytes, so it yields the same name as an empty slot.
				if (AuthorizedIdentitySlot != null)
				{
					var authorizedIdentitySlotBytes = Encoding.UTF8.GetBytes(AuthorizedIdentitySlot);
					data.Write(authorizedIdentitySlotBytes, 0, authorizedIdentitySlotBytes.Length);
				}

				// Rewind before hashing. ComputeHash reads from the current position, which is at
				// the end after the writes.
				data.Position = 0;

				// Calculate hash
				using (var sha256Provider = new SHA256Managed())
				{
					hashSource = sha256Provider.ComputeHash(data);
				}
			}
			// Base64 encode the byte[]
			var hashResult = Convert.ToBase64String(hashSource);

			// The 32-byte hash becomes 44 Base64 characters. Characters invalid in file names,
			// such as '/', are dropped rather than replaced. Only the text before the host's first
			// dot is kept as a readable prefix.
			return RemoveInvalidFileNameCharacters($"{AuthorizationServerHost.Split('.')[0]}-{hashResult}");
		}

		/// <summary>
		/// Creates the file path based on <see cref="CreateSecureDataFilename"/> in the standard data storage location.
		/// </summary>
		/// <returns>The path of the file "Intuit\Common\Authorization\v3\Data\{fileName}" inside the local (CurrentUser) or common (LocalMachine) application data folder.</returns>
		private string CreateStandardSecureDataFilePath()
		{
			Environment.SpecialFolder applicationDataFolder;

			switch (mDataProtectionScope)
			{
				case DataProtectionScope.CurrentUser:
					applicationDataFolder = Environment.SpecialFolder.LocalApplicationData;
					break;
				case DataProtectionScope.LocalMachine:
					applicationDataFolder = Environment.SpecialFolder.CommonApplicationData;
					break;
				default:
					// Should never happen
					throw new InvalidOperationException($"Unexpected DataProtectionScope value: '{mDataProtectionScope}'.");
			}

			// The file name is the same for both scopes and only the root folder differs, so user
			// and machine data never share a file.
			return Path.Combine(Environment.GetFolderPath(applicationDataFolder), $@"Intuit\Common\Authorization\v3\Data\{CreateSecureDataFilename()}");
		}

		/// <summary>
		/// Finds the file path using <see cref="CreateSecureDataFilename"/> in the isolated storage folder.
		/// </summary>
		/// <returns>The path of the file <see cref="CreateSecureDataFilename"/> that was found in the isolated storage folder or <code>null</code> if no such file was found.</returns>
		private string FindLegacyIsolatedStorageSecureDataFilePath()
		{
			Environment.SpecialFolder applicationDataFolder;

			switch (mDataProtectionScope)
			{
				case DataProtectionScope.CurrentUser:
					applicationDataFolder = Environment.SpecialFolder.LocalApplicationData;
					break;
				case DataProtectionScope.LocalMachine:
					applicationDataFolder = Environment.SpecialFolder.CommonApplicationData;
					break;
				default:
					// Should never happen
					throw new InvalidOperationException($"Unexpected DataProtectionScope value: '{mDataProtectionScope}'.");
			}

			// Uses the same root folder choice as the standard path. The legacy file may sit at
			// any depth below IsolatedStorage.
			var isolatedStorageDirectory = Path.Combine(Environment.GetFolderPath(applicationDataFolder), "IsolatedStorage");
			CustomTraceSource.Instance.Info($"Searching legacy isolated storage folder: '{isolatedStorageDirectory}'");

			// Verify directory exists
			if (!Directory.Exists(isolatedStorageDirectory))
			{
				CustomTraceSource.Instance.Info($"Legacy isolated storage folder does not exist");
				return null;
			}

			// Scan directory for matching file
			var matches = Directory.GetFiles(isolatedStorageDirectory, CreateSecureDataFilename(), SearchOption.AllDirectories);

			// Verify there is any match
			if (matches.Length == 0)
			{
				CustomTraceSource.Instance.Info($"Legacy isolated storage folder does not contain any matching files");
				return null;
			}

			CustomTraceSource.Instance.Info($"Legacy isolated storage file: '{matches[0]}'");
			// If several files match, the first one returned is used; GetFiles does not guarantee
			// an order.
			return matches[0];
		}

		/// <summary>
		/// Determines the secure data file path to use.
		/// </summary>
		/// <remarks>
		/// The process is: Check standard file location <see cref="CreateStandardSecureDataFilePath"/>. IF (does not exist) -> Check legacy isolated storage file <see cref="FindLegacyIsolatedStorageSecureDataFilePath"/>. IF (does not exist) -> Use standard file location.
		/// </remarks>
		/// <returns>The determined file path.</returns>
		private string DetermineSecureDataFilePath(bool useCachedValueIfAvailable = true)
		{
			// See if we have a cached value we could use
			if (useCachedValueIfAvailable && mLastDeterminedSecureDataFilePath != null)
			{
				// The cached path is returned even if the file has been deleted since.
				return mLastDeterminedSecureDataFilePath;
			}

			// Determine standard file location
			var standardPath = CreateStandardSecureDataFilePath();

			// Check if it exists
			// If it exists we are done
			if (File.Exists(standardPath))
			{
				// When both locations hold a file, the standard one wins.
				mLastDeterminedSecureDataFilePath = standardPath;
				return mLastDeterminedSecureDataFilePath;
			}

			// Check the legacy location next
			var legacyFilePath = FindLegacyIsolatedStorageSecureDataFilePath();

			if (legacyFilePath != null)
			{
				// A legacy file is read and written in place; nothing here moves it to the
				// standard path.
				mLastDeterminedSecureDataFilePath = legacyFilePath;
				return legacyFilePath;
			}

			// Use standard location if no other file exists
			mLastDeterminedSecureDataFilePath = standardPath;
			// Cached even though the file does not exist yet, so the first save creates it here.
			return mLastDeterminedSecureDataFilePath;
		}

		/// <summary>
		/// Removes all invalid file name characters from the supplied <paramref name="text"/>.
		/// </summary>
		/// <param name="text">The text to cleanup.</param>
		/// <returns>The cleaned text.</returns>
		private static string RemoveInvalidFileNameCharacters(string text)
		{
			foreach (var invalidChar in Path.GetInvalidFileNameChars())
			{
				text = text.Replace(invalidChar.ToString(), string.Empty);
			}
			return text;
		}



		/// <summary>
		/// Writes <paramref name="data"/> to the determined path (see <see cref="DetermineSecureDataFilePath"/>) using the semaphore.
		/// </summary>
		/// <remarks>
		/// This method does not verify that <paramref name="data"/> can be read first.
		/// </remarks>
		/// <param name="data">The data to write.</param>
		private async Task WriteSecureDataAsync(byte[] data)
		{
			await AcquireGlobalSemaphore();

			try
			{
				// Usually the cached value, so this does not touch the disk.
				var writePath = DetermineSecureDataFilePath();

				// Create a directory to store the data if it didn't exist yet
				Directory.CreateDirectory(Path.GetDirectoryName(writePath));

				// Create or overwrite file, so no tail of a longer earlier save is left behind
				using (var fileStream = new FileStream(writePath, FileMode.Create))
				{
					// Write the data
					await fileStream.WriteAsync(data, 0, data.Length);
				}
			}
			finally
			{
				ReleaseGlobalSemaphore();
			}
		}

		/// <summary>
		/// Reads the data from the determined path (see <see cref="DetermineSecureDataFilePath"/>) using the semaphore.
		/// </summary>
		/// <returns>The data that was read, or <code>null</code> if the file does not exist.</returns>
		private async Task<byte[]> ReadSecureDataAsync()
		{
			await AcquireGlobalSemaphore();

			try
			{
				var filePath = DetermineSecureDataFilePath();

				// Ensure the file exists
				if (!File.Exists(filePath))
				{
					// A missing file is not an error; LoadAsync treats null as no saved data.
					return null;
				}

				// Open file
				using (var fileStream = new FileStream(filePath, FileMode.Open))
				{
					// Prepare target
					var data = new byte[fileStream.Length];

					// Read the data
					await fileStream.ReadAsync(data, 0, data.Length);

					return data;
				}
			}
			catch (FileNotFoundException exception)
			{
				// Possible if file has just been deleted
				CustomTraceSource.Instance.Warning(exception.ToString());
				return null;
			}
			finally
			{
				ReleaseGlobalSemaphore();
			}
		}



		/// <summary>
		/// Protects the supplied <paramref name="data"/> according to the configured <see cref="mDataProtectionScope"/>.
		/// </summary>
		/// <param name="data">The data to protect.</param>
		/// <returns>The encrypted data.</returns>
		private byte[] Protect(byte[] data)
		{
			// CurrentUser data can be unprotected only by the same Windows user, and LocalMachine
			// data by any process on the machine. The entropy must stay null here and in
			// Unprotect, or existing files fail to decrypt.
			return ProtectedData.Protect(data, null, mDataProtectionScope);
		}

		/// <summary>
		/// Removes the protection from the specified buffer according to the configured <see cref="mDataProtectionScope"/>.
		/// </summary>
		/// <param name="encryptedData">The protected data.</param>
		/// <returns>The unprotected (readable) data.</returns>
		private byte[] Unprotect(byte[] encryptedData)
		{
			// A file written under the other scope, or by another user, throws
			// CryptographicException here.
			return ProtectedData.Unprotect(encryptedData, null, mDataProtectionScope);
		}

		/// <summary>
		/// Converts the secure data element that is encrypted in the supplied <paramref name="encryptedData"/> to an instance of <see cref="SecureDataElement"/>.
		/// </summary>
		/// <param name="encryptedData">Encrypted data that was previously serialized by the same version of the Authorization Client.</param>
		/// <returns>The deserialized secure data element.</returns>
		/// <exception cref="CryptographicException">Thrown if there were problems decrypting the data.</exception>
		/// <exception cref="InvalidOperationException">Thrown if there were problems deserializing the data.</exception>
		private SecureDataElement ConvertEncryptedDataToSecureDataElement(byte[] encryptedData)
		{
			// Decrypt data
			byte[] serializedData;

			try
			{
				serializedData = Unprotect(encryptedData);
			}
			catch (CryptographicException exception)
			{
				CustomTraceSource.Instance.Warning($"Encountered CryptographicException ({exception.Message}) when reading data.");
				throw;
			}

			// Deserialize data (will be of type SecureDataElementContainer)
			SecureDataElementContainer secureDataElementContainer;

			try
			{
				secureDataElementContainer = (SecureDataElementContainer)Deserialize(serializedData);
			}
			catch (Exception exception)
			{
				// Can throw any type of exception
				CustomTraceSource.Instance.Warning($"Encountered container deserialization exception ({exception.Message}) when reading data.");
				throw;
			}

			// Only version 1 is accepted. Anything else throws, and LoadAsync then deletes the
			// file.
			if (secureDataElementContainer.Version != 1)
			{
				var message = $"Unexpected data container version: '{secureDataElementContainer.Version}'";
				CustomTraceSource.Instance.Warning(message);
				throw new InvalidOperationException(message);
			}

			// Deserialize data (will be of type SecureDataElement)
			try
			{
				return Deserialize(secureDataElementContainer.Data) as SecureDataElement;
			}
			catch (Exception exception)
			{
				// Can throw any type of exception
				CustomTraceSource.Instance.Warning($"Encountered deserialization exception ({exception.Message}).");
				throw;
			}
		}

		/// <summary>
		/// Deletes all secure data in the location determined by <see cref="CreateStandardSecureDataFilePath"/> and <see cref="FindLegacyIsolatedStorageSecureDataFilePath"/>.
		/// </summary>
		public override async Task DeleteAllDataAsync()
		{
			await AcquireGlobalSemaphore();

			try
			{
				// Builds the standard path directly instead of using the cache, so both locations
				// are cleared whichever one is in use.
				var standardSecureDataFilePath = CreateStandardSecureDataFilePath();

				// Delete standard location (if any)
				if (File.Exists(standardSecureDataFilePath))
				{
					File.Delete(standardSecureDataFilePath);
				}

				// Check for legacy file
				var isolatedSecureDataFilePath = FindLegacyIsolatedStorageSecureDataFilePath();

				// Delete legacy location (if any)
				if (isolatedSecureDataFilePath == null)
				{
					return;
				}

				File.Delete(isolatedSecureDataFilePath);
			}
			finally
			{
				ReleaseGlobalSemaphore();
			}
		}



		/// <summary>
		/// Finalizer class that only exists to release the semaphore when the host process terminates.
		/// </summary>
		private sealed class Destructor
		{
			/// <summary>
			/// sFinalizer is a static field, so this runs only when static state goes away, such as
			/// at shutdown. It releases only if this process still holds the semaphore.
			/// </summary>
			~Destructor()
			{
				if (sSemaphoreAcquired == false)
				{
					// Do nothing
					return;
				}

				// Semaphore has not been released, do so now
				try
				{
					ReleaseGlobalSemaphore();
				}
				catch (Exception e)
				{
					// An exception escaping a finalizer terminates the process, so every failure
					// is only traced.
					CustomTraceSource.Instance.Error(e);
				}
			}
		}
	}
}
