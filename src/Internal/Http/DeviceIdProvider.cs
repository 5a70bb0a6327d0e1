using System;
using System.Security.Cryptography;
using System.Text;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.Http
{
    /// <summary>
    /// Process-wide singleton whose device id is derived once, on first use, from the machine name
    /// and the computer's vendor and model, so it stays the same across runs on one machine.
    /// </summary>
    internal class DeviceIdProvider
    {
        public static DeviceIdProvider Instance
        {
            get { return DeviceIdProvider.sDeviceIdProvider; }
        }

        private static readonly DeviceIdProvider sDeviceIdProvider = new DeviceIdProvider();

        private DeviceIdProvider()
        {
            DeviceId = GenerateDeviceId();
        }

        public string DeviceId { get; private set; }

        private static string GenerateDeviceId()
        {
            string machineText = Environment.MachineName + "|" + EnvironmentInfo.Instance.ComputerVendor + "|" + EnvironmentInfo.Instance.ComputerModelName;
            byte[] hash;
            using (var sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineText));
            }

            // The first 16 bytes of the hash make the id, in GUID form.
            byte[] idBytes = new byte[16];
            Array.Copy(hash, idBytes, idBytes.Length);
            string deviceId = new Guid(idBytes).ToString();
            CustomTraceSource.Instance.Info("Device id: '" + deviceId + "'");
            return deviceId;
        }
    }
}
