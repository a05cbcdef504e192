/*
 * Feeds the analyzer from a DirectLink WebSocket connection, not a socket. OnStart starts the
 * client for Region and Token, takes the LTE65 car entry registered under Name, copies its INI
 * into the car if auto INI is on, and then subscribes to its messages. Streaming payloads go to
 * the analyzer. An INI transfer that differs from the car's current INI replaces it and restarts
 * the source. OnStop only unsubscribes.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Serialization;
using SelveVio.DirectLink;
using SelveVio.DirectLink.LTE65;

namespace SelveVio.Telemetry
{
	[XmlType("WebSocket")]
	[ComVisible(false)]
	public sealed partial class DataSourceWebSocket : DataSourceImpl<DataSourceWebSocket>, IDirectLinkDataSource
	{
		[XmlAttribute]
		public string Region { get; set; } = "USA";
		[XmlAttribute]
		public string Token { get; set; } = string.Empty;
		[XmlAttribute]
		public string Name { get; set; } = string.Empty;
		[XmlIgnore]
		private LTE65CarInfo CarInfo = null;

		/// <summary>
		/// False while there is no car info or its INI content is empty.
		/// </summary>
		public bool IniFileContentAvailable => (CarInfo?.IniFileContent.Length ?? 0) > 0;

		protected override void CopyFrom(DataSourceWebSocket src)
		{
			base.CopyFrom(src);
			// Any change of connection identity stops the source first; the region is normalised
			// through SelectRegion.
			if ((Region != src.Region) || (Token != src.Token) || (Name != src.Name))
			{
				((IDataSource)this).Stop().Wait();
				Region = AppSettings.Default.Telemetry.WebSocket.SelectRegion(src.Region);
				Token = src.Token;
				Name = src.Name;
			}
			// An existing car info entry is kept; src's entry is used only when this source has
			// none yet.
			if (CarInfo == null)
			{
				CarInfo = src.CarInfo;
			}
		}

		[XmlIgnore]
		public DirectLink.WebSocketClient WebSocketClient { get; private set; }

		private protected override void OnStart()
		{
			WebSocketClient = DirectLink.WebSocketClient.Start(Region, Token);
			CarInfo = WebSocketClient.UpdateCarDictionary<LTE65CarInfo>(Name);
			if (Car.EnableAutoIniFileContent)
			{
				TakeIniFile();
			}
			CarInfo.MessageReceived += WebSocket_MessageReceived;
		}

		private protected override Task OnStop()
		{
			// Needs a prior OnStart, which sets CarInfo.
			CarInfo.MessageReceived -= WebSocket_MessageReceived;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Streaming data goes to the analyzer like UDP datagrams; a new INI file replaces the car's one and restarts the stream.
		/// </summary>
		private void WebSocket_MessageReceived(object sender, DirectLink.WebSocketClient.MessageEventArgs e)
		{
			if (e.JsonObject is TelemetryStreamingData streamingData && streamingData.Payload != null)
			{
				_ = System.Threading.Interlocked.Add(ref BytesReceived, streamingData.Payload.Length);
				analyzer?.AppendBytes(streamingData.Payload);
			}
			else if (e.JsonObject is IniFileTransfer && Car.EnableAutoIniFileContent && !Car.IniFileContent.AsSpan().SequenceEqual(CarInfo.IniFileContent))
			{
				TakeIniFile();
				OnRestart();
			}
		}

		/// <summary>
		/// The received INI replaces the car's one; its [Global] ProjectKey, when it has one, becomes the car's.
		/// </summary>
		private void TakeIniFile()
		{
			Car.IniFileContent = CarInfo.IniFileContent;
			// The key is read as hex, so "1A2B" gives 6699; text that does not parse leaves the
			// car's ProjectKey as it is.
			if (ushort.TryParse(CarInfo.ProjectKey, System.Globalization.NumberStyles.HexNumber, null, out var projectKey))
				Car.ProjectKey = projectKey;
		}

		/// <summary>
		/// Sources with the same token hash alike.
		/// </summary>
		public override int GetHashCode() => Token.GetHashCode();
	}
}
