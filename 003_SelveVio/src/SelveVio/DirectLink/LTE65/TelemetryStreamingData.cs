/*
 * Handles LTE65 messages for streaming telemetry and INI configuration transfers. Both look up or
 * create the car's LTE65CarInfo by message Name through WebSocketClient.UpdateCarDictionary, which
 * also refreshes its last-seen time. Both then pass the message on to that car's subscribers.
 * Before that, the configuration handler stores the INI text on the car as bytes and reads the
 * project key and block version for logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace SelveVio.DirectLink.LTE65
{
    internal class TelemetryStreamingData : DirectLinkStreamingData
    {
        internal override void OnReceived(WebSocketClient webSocketClient, WebSocketClient.MessageEventArgs messageEventArgs)
        {
            var carInfo = webSocketClient.UpdateCarDictionary<LTE65CarInfo>(Name);
            carInfo.OnMessageReceived(messageEventArgs);
        }
    }

    internal class IniFileTransfer : DirectLinkDcpConfig
    {
        public string Payload { get; set; }

        internal override void OnReceived(WebSocketClient webSocketClient, WebSocketClient.MessageEventArgs messageEventArgs)
        {
            var carInfo = webSocketClient.UpdateCarDictionary<LTE65CarInfo>(Name);

            // Missing or whitespace-only text resets the stored content to an empty array instead
            // of keeping the previous configuration.
            if (string.IsNullOrWhiteSpace(Payload))
            {
                carInfo.IniFileContent = Array.Empty<byte>();
                Logging.Write($"{Name} - DCP-Configuration received, but empty", ConsoleColor.Yellow);
            }
            else
            {
                carInfo.IniFileContent = Constants.ANSIEncoding.GetBytes(Payload);
                using (StringReader stringReader = new StringReader(Payload))
                {
                    Ixdalin.Tools.IniFile iniFile = new Ixdalin.Tools.IniFile(null);
                    iniFile.Load(stringReader);

                    // The version comes from the first section named exactly Blocks. followed by
                    // upper-case hex digits, so Blocks.03A1 yields 03A1. Without such a section
                    // the version is <not found>. The match is case-sensitive, and a bare Blocks.
                    // matches with an empty version.
                    var versions = iniFile.Sections.Select(section => System.Text.RegularExpressions.Regex.Match(section.Name, @"^Blocks\.(?<version>[0-9A-F]*)$"));
                    var activeVersion = versions.FirstOrDefault(m => m.Success);
                    // A missing key gives an empty project key, which is still stored on the car.
                    var projectKey = iniFile.GetString("Global", "ProjectKey", "").ToUpper();
                    carInfo.ProjectKey = projectKey;
                    var version = activeVersion != null ? activeVersion.Groups["version"].Value.ToUpper() : "<not found>";

                    Logging.Write($"{Name} - DCP-Configuration {projectKey} Version {version} received", ConsoleColor.Yellow);
                }
            }

            // Subscribers are notified in both branches, and only after the car record has been
            // updated.
            carInfo.OnMessageReceived(messageEventArgs);
        }
    }

    internal class LTE65CarInfo : WebSocketClient.CarInfo
    {
        public byte[] IniFileContent { get; set; } = Array.Empty<byte>();
        public string ProjectKey { get; set; } = "";
        public override CarType Type => CarType.LTE65;
    }
}
