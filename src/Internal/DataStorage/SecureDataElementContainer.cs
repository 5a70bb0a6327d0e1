using System;

namespace Intuit.Spc.Authorization.Internal.DataStorage
{
	/// <summary>
	/// Wrapper class that holds meta-data (version and crypto information) for the serialized payload it contains.
	/// </summary>
	[Serializable]
	internal class SecureDataElementContainer
	{
		/// <summary>
		/// Only 1 is written, and only 1 is accepted on load.
		/// </summary>
		public int Version { get; set; }

		public object CryptoInfo { get; set; }

		public byte[] Data { get; set; }
	}
}
