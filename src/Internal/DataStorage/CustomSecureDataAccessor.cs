/*
 * Persists one SecureDataElement per host, app token and optional identity slot through a
 * SecureStorageProvider, encrypted with AES under a key and IV that are themselves stored as a
 * second record. SaveAsync stamps the element, serializes it, fetches or creates the key, encrypts
 * and writes. LoadAsync reads the stored bytes and, if any exist, fetches the key, decrypts and
 * deserializes. It returns a fresh empty element when nothing is stored, and also when decryption
 * or deserialization fails, after wiping both records. Each provider call runs through Task.Run
 * inside a lock on one per-instance object, is traced with its duration, and has any exception
 * logged and rethrown.
 */
using Intuit.Spc.Authorization.Internal.Tracing;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Intuit.Spc.Authorization.Internal.DataStorage
{
    /// <summary>
    /// Key material for EncryptData and DecryptData; created by SaveNewKeyInfoAsync and stored,
    /// serialized as a whole, under KeyId.
    /// </summary>
    [Serializable]
    class KeyInfo
    {
        public byte[] IV { get; set; }
        public byte[] Key { get; set; }
    }

    class CustomSecureDataAccessor : SecureDataAccessor
    {
        /// <summary>
        /// The host, token and slot handed to the base class are what DataId and KeyId are built
        /// from, so two instances with equal values read and write the same records.
        /// </summary>
        public CustomSecureDataAccessor(SecureStorageProvider secureStorageProvider, string authorizationServerHost, string appToken, string authorizedIdentitySlot)
            : base(authorizationServerHost, appToken, authorizedIdentitySlot)
        {
            mSecureStorageProvider = secureStorageProvider;
        }

        /// <summary>
        /// Always true; the lock itself is taken and released through AttemptAcquireWriteLock and
        /// ReleaseWriteLock.
        /// </summary>
        public override bool RequiresWriteLocking { get { return true; } }

        protected override async Task SaveAsync(SecureDataElement secureDataElement)
        {
            // Stamping happens before serialization so the update info is inside the encrypted
            // bytes that get written.
            SetLastUpdateInfo(secureDataElement);

            byte[] serializedSecureDataElement = Serialize(secureDataElement);
            // If no readable key record exists, this creates and stores a new one, so data written
            // earlier under another key can no longer be decrypted and a later LoadAsync typically
            // ends in its reset of both records.
            KeyInfo keyInfo = await LoadKeyInfoAsync();
            byte[] encryptedSerializedSecureDataElement = EncryptData(keyInfo, serializedSecureDataElement);

            // Task.Run keeps the blocking provider call off the caller's thread, and the lock
            // keeps this instance's provider calls from overlapping; the lock object is per
            // instance, so separate accessors are not serialized against each other.
            await Task.Run(() =>
            {
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Saving " + encryptedSerializedSecureDataElement.Length + " bytes of data with ID: '" + DataId + "'");
                        var stopwatch = Stopwatch.StartNew();
                        mSecureStorageProvider.SaveData(DataId, encryptedSerializedSecureDataElement);
                        CustomTraceSource.Instance.Info("Saved data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Error(exception);
                    // Logging and then rethrowing with a bare throw keeps the original stack trace
                    // for the caller.
                    throw;
                }
            });
        }

        protected override async Task<SecureDataElement> LoadAsync()
        {
            byte[] encryptedSerializedSecureDataElement = await Task.Run(() =>
            {
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Retrieving data with ID: '" + DataId + "'");
                        var stopwatch = Stopwatch.StartNew();
                        var data = mSecureStorageProvider.RetrieveData(DataId);
                        if (data == null)
                        {
                            CustomTraceSource.Instance.Info("Retrieved no data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }
                        else
                        {
                            CustomTraceSource.Instance.Info("Retrieved " + data.Length + " bytes of data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }
                        return data;
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });

            // Nothing is stored yet, so a default element is returned without reading or creating
            // the key record.
            if (encryptedSerializedSecureDataElement == null)
            {
                return new SecureDataElement();
            }

            KeyInfo keyInfo = await LoadKeyInfoAsync();
            byte[] serializedSecureDataElement = null;
            try
            {
                serializedSecureDataElement = DecryptData(keyInfo, encryptedSerializedSecureDataElement);
            }
            catch (Exception exception)
            {
                // Any decryption failure, such as a key that no longer matches the data, is
                // treated as unrecoverable: both records are deleted so the next save starts with
                // a fresh key, and the caller gets an empty element instead of an exception.
                CustomTraceSource.Instance.Warning("Encountered decryption exception (" + exception.Message + "). Deleting all data to reset to default state.");
                await DeleteAllDataAsync();
                return new SecureDataElement();
            }

            try
            {
                // If deserialization succeeds but yields some other type, the cast throws, and the
                // catch below handles that the same way as a deserialization error.
                return (SecureDataElement)Deserialize(serializedSecureDataElement);
            }
            catch (Exception exception)
            {
                CustomTraceSource.Instance.Warning("Encountered deserialization exception (" + exception.Message + "). Deleting all data to reset to default state.");
                await DeleteAllDataAsync();
                return new SecureDataElement();
            }            
        }

        /// <summary>
        /// Deletes the key record before the data record while holding the lock once, so no other
        /// call on this instance runs between them; if the first delete throws, the second is
        /// skipped and the exception propagates.
        /// </summary>
        public override async Task DeleteAllDataAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Deleting data with ID: '" + KeyId + "'");
                        var stopwatch = Stopwatch.StartNew();
                        mSecureStorageProvider.DeleteData(KeyId);
                        CustomTraceSource.Instance.Info("Deleted data with ID: '" + KeyId + "' with duration: " + stopwatch.Elapsed.ToString());

                        CustomTraceSource.Instance.Info("Deleting data with ID: '" + DataId + "'");
                        stopwatch = Stopwatch.StartNew();
                        mSecureStorageProvider.DeleteData(DataId);
                        CustomTraceSource.Instance.Info("Deleted data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns the provider's answer for DataId, passing it a one-minute span; a false result
        /// is logged and returned rather than thrown.
        /// </summary>
        public override async Task<bool> AttemptAcquireWriteLock()
        {
            return await Task.Run(() =>
            {
                Stopwatch stopwatch = null;
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Attempting write lock acquisition for data with ID: '" + DataId + "'");
                        stopwatch = Stopwatch.StartNew();
                        var result = mSecureStorageProvider.AcquireWriteLock(DataId, TimeSpan.FromMinutes(1.0));
                        if (result)
                        {
                            CustomTraceSource.Instance.Info("Acquired write lock for data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }
                        else
                        {
                            CustomTraceSource.Instance.Info("Unable to acquire write lock for data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }

                        return result;
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Info("Unable to acquire write lock for data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });
        }

        /// <summary>
        /// Releases the provider lock keyed by DataId, the same ID that AttemptAcquireWriteLock
        /// locks.
        /// </summary>
        public override async Task ReleaseWriteLock()
        {
            await Task.Run(() =>
            {
                Stopwatch stopwatch = null;
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Attempting write lock release for data with ID: '" + DataId + "'");
                        stopwatch = Stopwatch.StartNew();
                        mSecureStorageProvider.ReleaseWriteLock(DataId);
                        CustomTraceSource.Instance.Info("Released write lock for data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Info("Unable to release write lock for data with ID: '" + DataId + "' with duration: " + stopwatch.Elapsed.ToString());
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });
        }

        /// <summary>
        /// Reads the KeyId record and returns it as a KeyInfo; when the record is missing or cannot
        /// be deserialized, a new key is generated and stored in its place.
        /// </summary>
        private async Task<KeyInfo> LoadKeyInfoAsync()
        {
            byte[] keyData = await Task.Run(() =>
            {
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Retrieving data with ID: '" + KeyId + "'");
                        var stopwatch = Stopwatch.StartNew();
                        var data = mSecureStorageProvider.RetrieveData(KeyId);
                        if (data == null)
                        {
                            CustomTraceSource.Instance.Info("Retrieved no data with ID: '" + KeyId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }
                        else
                        {
                            CustomTraceSource.Instance.Info("Retrieved " + data.Length + " bytes of data with ID: '" + KeyId + "' with duration: " + stopwatch.Elapsed.ToString());
                        }
                        return data;
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });

            if (keyData == null)
            {
                return await SaveNewKeyInfoAsync();
            }

            try
            {
                return (KeyInfo)Deserialize(keyData);
            }
            catch (Exception exception)
            {
                CustomTraceSource.Instance.Warning("Encountered key deserialization exception (" + exception.Message + "). Creating new key.");
                // Replacing an unreadable key gives up access to whatever was encrypted with it.
                return await SaveNewKeyInfoAsync();
            }            
        }

        /// <summary>
        /// Aes.Create supplies a random key at its default size and a 16-byte IV, since the IV
        /// always matches the AES 128-bit block.
        /// </summary>
        private async Task<KeyInfo> SaveNewKeyInfoAsync()
        {
            KeyInfo keyInfo = new KeyInfo();
            using (Aes aesProvider = Aes.Create())
            {
                aesProvider.GenerateIV();
                aesProvider.GenerateKey();
                // Key and IV are read before the using block disposes the Aes instance.
                keyInfo.IV = aesProvider.IV;
                keyInfo.Key = aesProvider.Key;
            }

            byte[] keyInfoData = Serialize(keyInfo);

            // The key is returned only after it has been stored; if SaveData throws, the exception
            // propagates and no key is used for encryption.
            await Task.Run(() =>
            {
                try
                {
                    lock (mSecureStorageProviderLock)
                    {
                        CustomTraceSource.Instance.Info("Saving " + keyInfoData.Length + " bytes of data with ID: '" + KeyId + "'");
                        var stopwatch = Stopwatch.StartNew();
                        mSecureStorageProvider.SaveData(KeyId, keyInfoData);
                        CustomTraceSource.Instance.Info("Saved data with ID: '" + KeyId + "' with duration: " + stopwatch.Elapsed.ToString());
                    }
                }
                catch (Exception exception)
                {
                    CustomTraceSource.Instance.Error(exception);
                    throw;
                }
            });

            return keyInfo;
        }

        /// <summary>
        /// Uses a fresh Aes instance with the default CBC mode and PKCS7 padding, so the output is
        /// rounded up to the next 16-byte block and always grows: 100 input bytes give 112, and 112
        /// give 128 because a full padding block is added.
        /// </summary>
        private byte[] EncryptData(KeyInfo keyInfo, byte[] data)
        {
            using (Aes aesProvider = Aes.Create())
            {
                using (ICryptoTransform encryptor = aesProvider.CreateEncryptor(keyInfo.Key, keyInfo.IV))
                {
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Must be given the same key and IV that EncryptData used; a mismatch normally surfaces as
        /// a padding exception from TransformFinalBlock, which LoadAsync catches.
        /// </summary>
        private byte[] DecryptData(KeyInfo keyInfo, byte[] data)
        {
            using (Aes aesProvider = Aes.Create())
            {
                using (ICryptoTransform encryptor = aesProvider.CreateDecryptor(keyInfo.Key, keyInfo.IV))
                {
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Record ID for the encrypted element: host "h", token "t" and a null slot give
        /// "h-t-data", while slot "s" gives "h-t-s-data"; an empty slot is still appended, giving
        /// "h-t--data".
        /// </summary>
        private string DataId
        {
            get
            {
                string dataId = AuthorizationServerHost + "-" + AppToken;
                if (AuthorizedIdentitySlot != null)
                {
                    dataId += "-" + AuthorizedIdentitySlot;
                }
                dataId += "-data";
                return dataId;
            }
        }

        /// <summary>
        /// Same prefix as DataId with a different suffix, so the key record for "h" and "t" with no
        /// slot is "h-t-kdata".
        /// </summary>
        private string KeyId
        {
            get
            {
                string dataId = AuthorizationServerHost + "-" + AppToken;
                if (AuthorizedIdentitySlot != null)
                {
                    dataId += "-" + AuthorizedIdentitySlot;
                }
                dataId += "-kdata";
                return dataId;
            }
        }

        private readonly SecureStorageProvider mSecureStorageProvider;
        /// <summary>
        /// Per-instance lock object shared by every provider call in this class.
        /// </summary>
        private object mSecureStorageProviderLock = new object();
    }
}
