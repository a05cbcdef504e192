/*
 * Receives UDP datagrams on one port, either unicast or from a joined multicast group, and passes
 * each datagram's bytes to the analyzer while adding to BytesReceived. OnStart creates and binds
 * the socket, gives it to the nested LTE65 keep-alive, and only then starts a background thread
 * that blocks in Receive. OnStop stops the keep-alive, closes the socket so the blocking receive
 * throws and the loop ends, and returns a task that joins the thread. The nested LTE65Config sends
 * a datagram with the application name and version from that same socket to port 4010 of its IP
 * once a second, under a lock on itself.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SelveVio.Telemetry
{
	[XmlType("UDPPort")]
	[ComVisible(false)]
	public sealed class DataSourceUdp : DataSourceImpl<DataSourceUdp>
	{
		private UdpClient UdpClient = null;
		private Thread UdpClientTask = null;

		[XmlAttribute]
		public UInt16 Port { get; set; } = 0;
		[XmlAttribute]
		[DefaultValue("")]
		public string MCastAddr { get; set; } = "";
		[XmlAttribute]
		[DefaultValue("")]
		public string LocalAddr { get; set; } = "";
		[XmlElement]
		public LTE65Config LTE65 { get; set; } = new LTE65Config();

		public DataSourceUdp() { }

		/// <summary>
		/// Reads the field when the thread begins; OnStart assigns it before starting the thread,
		/// so the loop keeps this client even after OnStop clears the field.
		/// </summary>
		private void ReceiveFromUdpClient()
		{
			HandleUdpClientReceive(UdpClient);
		}

		private protected override void OnStart()
		{
			// Unicast binds to LocalAddr (or any); multicast binds the port shared on any address and joins MCastAddr on LocalAddr's interface.
			var localAddr = string.IsNullOrWhiteSpace(LocalAddr) ? IPAddress.Any : IPAddress.Parse(LocalAddr);
			// IPAddress.Parse throws on malformed text, so a bad address fails OnStart before any
			// socket is created.
			var mcastAddr = string.IsNullOrWhiteSpace(MCastAddr) ? null : IPAddress.Parse(MCastAddr);
			var udpClient = new UdpClient(AddressFamily.InterNetwork);
			if (mcastAddr != null)
				udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udpClient.Client.Bind(new IPEndPoint(mcastAddr == null ? localAddr : IPAddress.Any, Port));
			if (mcastAddr != null)
				udpClient.JoinMulticastGroup(mcastAddr, localAddr);
			udpClient.IgnoreConnectionReset();
			UdpClient = udpClient;
			// The keep-alive goes out from the receiving socket, so the LTE65 answers to this port.
			LTE65?.Start(udpClient);
			// As a background thread it does not keep the process alive; the name carries the
			// port, so port 5000 gives "UDP 5000".
			UdpClientTask = new Thread(ReceiveFromUdpClient) { IsBackground = true, Name = "UDP " + Port };
			UdpClientTask.Start();
		}

		private protected override Task OnStop()
		{
			try
			{
				// Stop the periodic keep-alive send-timer
				LTE65?.Stop();
				// Closing the UdpClient causes the UdpClientTask to exit
				UdpClient?.Close();
				// Wait for the UdpClientTask to exit
				var udpClientTask = UdpClientTask;
				// The join runs on a pool thread, so the caller gets a task instead of blocking;
				// CopyFrom waits on it.
				return Task.Run(() =>
				{
					udpClientTask?.Join();
				});
			}
			finally
			{
				// This runs as soon as the task is created, so the fields are null while the old
				// thread may still be ending; the join uses the captured local.
				UdpClientTask = null;
				UdpClient = null;
			}
		}

		private void HandleUdpClientReceive(UdpClient udpClient)
		{
			IPEndPoint rep = null;
			// Leaves only on disposal or the two abort codes; any other exception is logged and
			// receiving continues.
			while (true)
			{
				try
				{
					byte[] buffer = udpClient.Receive(ref rep);
					_ = Interlocked.Add(ref BytesReceived, buffer.Length);
					analyzer.AppendBytes(buffer);
				}
				catch (Exception ex)
				{
					if (ex is ObjectDisposedException)
						break;
					if (ex is SocketException socketEx)
					{
						// 995 The I/O operation has been aborted because of either a thread exit or an application request
						// 10004 A blocking operation was interrupted by a call to WSACancelBlockingCall
						if ((socketEx.ErrorCode == 995) || (socketEx.ErrorCode == 10004))
							break;
					}
					Logging.Write(ex);
				}
			}
			// The receive thread does the final disposal of the client it was given.
			udpClient.Dispose();
		}

		/// <summary>
		/// Two UDP sources with the same port hash alike, whatever their addresses.
		/// </summary>
		public override int GetHashCode() => Port.GetHashCode();

		protected override void CopyFrom(DataSourceUdp src)
		{
			base.CopyFrom(src);
			// The IP is copied every time; its setter starts or stops the keep-alive timer without
			// touching the socket.
			LTE65.IP = src.LTE65.IP;

			// Only socket settings force a stop. For example, port 5000 to 5001 stops the source
			// first and then stores the new values.
			if ((Port != src.Port) || (MCastAddr != src.MCastAddr) || (LocalAddr != src.LocalAddr))
			{
				((IDataSource)this).Stop().Wait();
				Port = src.Port;
				MCastAddr = src.MCastAddr;
				LocalAddr = src.LocalAddr;
			}
		}

		public class LTE65Config
		{
			private string _IP;
			private const int KeepAlivePeriod = 1000; // in ms
			private const int KeepAlivePort = 4010;
			private UdpClient UdpClient = null;
			private Timer Timer = null;

			[XmlIgnore]
			internal bool Enable => !string.IsNullOrWhiteSpace(IP);
			[XmlAttribute]
			public string IP
			{
				get => _IP;

				set
				{
					// Start, Stop and OnTimer lock the same object, so creating or disposing the
					// timer never overlaps a send.
					lock (this)
					{
						_IP = value;
						// Before Start no timer is created here; Start creates it if an IP is set
						// by then.
						if (UdpClient != null)
						{
							if (Enable && (Timer == null))
								Timer = new Timer((o) => OnTimer(), null, KeepAlivePeriod, KeepAlivePeriod);
							else if (!Enable && (Timer != null))
							{
								Timer.Dispose();
								Timer = null;
							}
						}
					}
				}
			}

			internal void Start(UdpClient udpClient)
			{
				lock (this)
				{
					UdpClient = udpClient;
					if (Enable)
						Timer = new Timer((o) => OnTimer(), null, KeepAlivePeriod, KeepAlivePeriod);
				}
			}

			internal void Stop()
			{
				lock (this)
				{
					Timer?.Dispose();
					Timer = null;
					UdpClient = null;
				}
			}

			private void OnTimer()
			{
				lock (this)
				{
					// Enable only checks for non-blank text; an IP that does not parse sends
					// nothing and logs nothing.
					if ((UdpClient != null) && IPAddress.TryParse(IP, out var targetAddr))
					{
						var ep = new IPEndPoint(targetAddr, KeepAlivePort);
						// The text ends with a NUL character and is encoded with the platform's
						// default encoding.
						var content = $"{Global.AppName} v{Global.AppVersion}\0";
						var data = Encoding.Default.GetBytes(content);
						try
						{
							_ = UdpClient.Send(data, data.Length, ep);
						}
						catch (Exception ex)
						{
							// A failed send is only logged; the timer keeps firing.
							Logging.Write("Cannot send LTE65 keep-alive to " + IP, ex, false);
						}
					}
				}
			}
		}
	}
}
