using System;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Defines the methods required to provide cross process secure storage and locking.
    /// </summary>
    public abstract class SecureStorageProvider
    {
        /// <summary>
        /// Acquires an exclusive write lock on a logical resource identified by an id.
        /// </summary>
        /// <param name="id">An unique string identify a logical resource.</param>
        /// <param name="expirationDuration">A timeout period after which the write lock will be implicitly released.</param>
        /// <returns>A boolean value indicating if the write lock has been acquired successfully.</returns>
        public abstract bool AcquireWriteLock(string id, TimeSpan expirationDuration);

        /// <summary>
        /// Releases an exclusive write lock on a logical resource identified by an id.
        /// </summary>
        /// <param name="id">An unique string identify a logical resource.</param>
        public abstract void ReleaseWriteLock(string id);

        /// <summary>
        /// Saves a secure blob of data as a logical resource identified by an id.
        /// </summary>
        /// <param name="id">An unique string identify a logical resource.</param>
        /// <param name="data">The data as a byte array.</param>
        public abstract void SaveData(string id, byte[] data);

        /// <summary>
        /// Retrieves a secure blob of data as a logical resource identified by an id.
        /// </summary>
        /// <param name="id">An unique string identify a logical resource.</param>
        /// <returns>The data as a byte array.</returns>
        public abstract byte[] RetrieveData(string id);

        /// <summary>
        /// Deletes a secure blob of data as a logical resource identified by an id.
        /// </summary>
        /// <param name="id">An unique string identify a logical resource.</param>
        public abstract void DeleteData(string id);

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureStorageProvider"/> class.
        /// </summary>
        protected SecureStorageProvider()
        { }
    }
}
