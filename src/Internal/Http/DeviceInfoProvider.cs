using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.Http
{
    /// <summary>
    /// Process-wide singleton whose device information JSON is built once, on first use, from the
    /// machine details EnvironmentInfo gives.
    /// </summary>
    internal class DeviceInfoProvider
    {
        public static DeviceInfoProvider Instance
        {
            get { return DeviceInfoProvider.sDeviceInfoProvider; }
        }

        private static readonly DeviceInfoProvider sDeviceInfoProvider = new DeviceInfoProvider();

        private DeviceInfoProvider()
        {
            JsonText = GenerateJsonText();
        }

        public string JsonText { get; private set; }

        private static string GenerateJsonText()
        {
            var deviceInfo = new Dictionary<string, string>
            {
                { "os", EnvironmentInfo.Instance.WindowsDisplayName },
                { "computerVendor", EnvironmentInfo.Instance.ComputerVendor },
                { "computerModel", EnvironmentInfo.Instance.ComputerModelName }
            };

            using (var stream = new MemoryStream())
            {
                var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                new DataContractJsonSerializer(typeof(Dictionary<string, string>), settings).WriteObject(stream, deviceInfo);
                // Header values must be ASCII, so the JSON is kept to ASCII as the user agent is.
                string jsonText = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.ASCII, stream.ToArray()));
                CustomTraceSource.Instance.Info("Device info: '" + jsonText + "'");
                return jsonText;
            }
        }
    }
}
