/*
 * Keeps stored data in a dictionary keyed by id and counts write-lock calls, so tests can inspect
 * what the library wrote and whether every lock was released.
 */
using System;
using System.Collections.Generic;

namespace Intuit.Spc.Authorization.Tests
{
    /// <summary>
    /// An application's storage provider, in memory, that counts the write locks taken and released.
    /// </summary>
    internal class InMemorySecureStorageProvider : SecureStorageProvider
    {
        public readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();
        public int LocksAcquired;
        public int LocksReleased;

        /// <summary>
        /// Always grants the lock; the id and duration are ignored.
        /// </summary>
        public override bool AcquireWriteLock(string id, TimeSpan expirationDuration)
        {
            LocksAcquired++;
            return true;
        }

        public override void ReleaseWriteLock(string id)
        {
            LocksReleased++;
        }

        public override void SaveData(string id, byte[] data)
        {
            Data[id] = data;
        }

        public override byte[] RetrieveData(string id)
        {
            byte[] data;
            // A missing id gives null rather than throwing.
            return Data.TryGetValue(id, out data) ? data : null;
        }

        public override void DeleteData(string id)
        {
            Data.Remove(id);
        }
    }
}
