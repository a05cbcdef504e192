/*
 * Tests the server side that clients reach over loopback. It covers UDP discovery answered with
 * ServerInfo and the periodic broadcast. It also covers a TCP client session that subscribes to a
 * car and receives DCP info, lap data, live and repeated car data, channel pages and pings, plus
 * signature checks and rebinding when ServerPort changes. Client packets are built with
 * DataStreamWriter and parsed with DataStreamReader. StartService selects the loopback interface
 * and sets the global ServerPort before Start. ExportTests reuses DcpJson, Sample, AddExtCar,
 * FreePort and WaitFor through the internal static members. Because AppSettings.Default is
 * changed, the collection definition keeps both classes from running in parallel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Ixdalin.Tools;
using SelveVio.Sessions;
using Stubs;
using Xunit;
using ExtCar = SelveVio.ExternalTelemetry.Car;

namespace SelveVio.Tests;

// Changes global settings (network selection, ServerPort, protection, export template): runs alone
[CollectionDefinition("H4 server port", DisableParallelization = true)]
public class ServerPortCollection { }

// Plays the server's own clients over loopback: discovery, broadcast, a TCP session, the server port's rebind.
[Collection("H4 server port")]
public class ServerPortTests
{
    /// <summary>
    /// Group 0 holds a UInt32 timestamp plus UInt16 speed and lap. RecordingControl makes "lap" the
    /// lap number, so a change in its value starts a new lap, as the session test relies on.
    /// </summary>
    internal const string DcpJson = "{\"RecordingControl\":{\"LapNo\":\"lap\"},\"SampleGroups\":[{\"Id\":0,\"Timestamp\":{\"Type\":\"UInt32\",\"Resolution\":1000},\"Channels\":[{\"Name\":\"speed\",\"Type\":\"UInt16\"},{\"Name\":\"lap\",\"Type\":\"UInt16\"}]}],\"CompuMethods\":[],\"VTabs\":[],\"ChannelGroups\":[]}";

    /// <summary>
    /// Retries until a port picked for UDP on loopback can also be bound for TCP on every address.
    /// An ExT car may listen on either protocol. Both sockets are closed before the port is used.
    /// </summary>
    internal static int FreePort()
    {
        // A port free for both UDP and TCP
        while (true)
        {
            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)udp.LocalEndPoint).Port;
            try
            {
                using var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                tcp.Bind(new IPEndPoint(IPAddress.Any, port));
                return port;
            }
            catch (SocketException) { }
        }
    }

    internal static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timeout");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Takes the lock on the interface list while changing the selection. With selected false,
    /// loopback clients are not permitted, so discovery goes unanswered. First throws if the
    /// machine has no loopback interface.
    /// </summary>
    internal static void SelectLoopback(bool selected)
    {
        var network = AppSettings.Default.Network;
        lock (network.Interfaces)
        {
            network.UseSelectedInterfaces = true;
            network.InterfacesTypes = [NetworkInterfaceType.Loopback];
            var lo = NetworkInterface.GetAllNetworkInterfaces().First(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
            network.XmlInterfaces = [new() { Name = lo, Selected = selected }];
        }
    }

    /// <summary>ts (ms), speed, lap: the sample group of DcpJson</summary>
    internal static byte[] Sample(uint timestamp, ushort speed, ushort lap)
        => [.. BitConverter.GetBytes(timestamp), .. BitConverter.GetBytes(speed), .. BitConverter.GetBytes(lap)];

    internal static ExtCar AddExtCar(Service service, string name)
        => service.Config.AddCar(new ExtCar { Name = name, ListenOnIP = "127.0.0.1", ListenOnPort = (ushort)FreePort() });

    /// <summary>
    /// Runs the callback on a new writer and returns the bytes it wrote, header included.
    /// </summary>
    static byte[] Packet(Action<DataStreamWriter> write)
    {
        using var stream = new DataStreamWriter(AppSettings.Signature.Empty);
        write(stream);
        return stream.GetBuffer();
    }

    /// <summary>
    /// The server splits the text into host "TestHost" and application "TestApp 1.0", as the tests
    /// assert. Discover passes its own port as bcastPort. The session test passes the UDP port
    /// where live car data is sent.
    /// </summary>
    static byte[] ClientInfo(int bcastPort, int udpPort) => Packet(w =>
    {
        w.WriteHeader(WDSCommand.WDS_ClientInfo, 1);
        w.Write("TestHost TestApp 1.0");
        w.Write(false);
        w.Write("127.0.0.1");
        w.Write((ushort)bcastPort);
        w.Write((ushort)udpPort);
        w.Write((ushort)3);
    });

    /// <summary>
    /// Reads the fields in order and keeps only server IP, server port and car names. Each car
    /// entry is a ushort, its name, another ushort and a block of bytes with a ushort length.
    /// </summary>
    static (string ServerIP, ushort ServerPort, List<string> Cars) ReadServerInfo(byte[] packet)
    {
        using var r = new DataStreamReader(packet);
        Assert.Equal(WDSCommand.WDS_ServerInfo, r.Header.Cmd);
        r.ReadUInt32();
        r.Read(out string _);
        r.ReadUInt32();
        Assert.True(r.ReadBool());
        r.Read(out string serverIP);
        var serverPort = r.ReadUInt16();
        r.Read(out string _);
        r.ReadUInt16();
        var cars = new List<string>();
        for (int i = r.ReadUInt16(); i > 0; i--)
        {
            r.ReadUInt16();
            r.Read(out string name);
            cars.Add(name);
            r.ReadUInt16();
            r.ReadBytes(r.ReadUInt16());
        }
        return (serverIP, serverPort, cars);
    }

    static byte[] Receive(UdpClient udp, int timeoutMs)
    {
        try
        {
            // Cancels the receive after timeoutMs. Result wraps the cancellation in an
            // AggregateException, which becomes null; other errors still throw.
            return udp.ReceiveAsync(new CancellationTokenSource(timeoutMs).Token).AsTask().Result.Buffer;
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends ClientInfo from an ephemeral loopback port and waits for the answer there. null means
    /// no answer in time.
    /// </summary>
    static byte[] Discover(int serverPort, int timeoutMs = 2000)
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
        client.Send(ClientInfo(port, 0), new IPEndPoint(IPAddress.Loopback, serverPort));
        return Receive(client, timeoutMs);
    }

    /// <summary>
    /// The interface selection and ServerPort must be set before the Service is created and
    /// started; the cars are added before Start.
    /// </summary>
    static Service StartService(int serverPort, params string[] carNames)
    {
        SelectLoopback(true);
        AppSettings.Default.ServerPort = serverPort;
        var service = new Service();
        foreach (var name in carNames)
            AddExtCar(service, name);
        service.Start();
        return service;
    }

    [Fact]
    public void DiscoveryIsAnsweredWithServerInfoOnlyForPermittedEndpoints()
    {
        var serverPort = FreePort();
        var service = StartService(serverPort, "Open", "Locked");
        try
        {
            // Protection is set after start, and the discovery answer below already reflects it.
            service.Config.Cars.OfType<ExtCar>().Single(c => c.Name == "Locked").Protection = new AppSettings.Signature(true, "hint", "secret");

            var info = ReadServerInfo(Discover(serverPort));
            Assert.Equal("127.0.0.1", info.ServerIP);
            Assert.Equal(serverPort, info.ServerPort);
            Assert.Equal(["Open"], info.Cars); // protected car left out while global protection is off

            SelectLoopback(false);
            Assert.Null(Discover(serverPort, 1000));
            // The host is still recorded after the rejected discovery, with no valid client
            // endpoint time.
            var host = ClientHost.ClientHosts.First(h => h.HostName == "TestHost" && h.FullAppName == "TestApp 1.0");
            Assert.Equal(DateTime.MinValue, host.ClientEndpointValidUtc);
        }
        finally
        {
            SelectLoopback(true);
            service.Stop();
        }
    }

    [Fact]
    public void AnIPv6ClientIsCheckedAgainstTheIPv6AddressesOfTheSelectedInterfaces()
    {
        SelectLoopback(true);
        Assert.True(AppSettings.Default.Network.IsClientEndpointValid(IPAddress.IPv6Loopback, out var serverIP));
        Assert.Equal(IPAddress.IPv6Loopback, serverIP);
    }

    [Fact]
    public void ServerInfoIsBroadcastToTheLoopbackBroadcastAddress()
    {
        using var listener = new UdpClient();
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // ReuseAddress lets this listener bind the broadcast address even if another socket uses
        // the same port.
        listener.Client.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 6066));
        var serverPort = FreePort();
        var service = StartService(serverPort);
        try
        {
            var watch = Stopwatch.StartNew();
            (string ServerIP, ushort ServerPort, List<string> Cars) info = default;
            // Other servers may broadcast too, so packets are read until one names this service's
            // port or 8 s pass.
            while (info.ServerPort != serverPort && watch.ElapsedMilliseconds < 8000)
            {
                var packet = Receive(listener, 8000);
                Assert.NotNull(packet);
                info = ReadServerInfo(packet);
            }
            Assert.Equal(serverPort, info.ServerPort);
            Assert.Equal("127.0.0.1", info.ServerIP);
        }
        finally
        {
            service.Stop();
        }
    }

    /// <summary>
    /// The UInt32 at header offset 4 is the whole packet's size, header included. A size equal to
    /// StructSize means an empty body. ReadExactly throws if the connection ends early.
    /// </summary>
    static byte[] ReadPacket(NetworkStream stream)
    {
        var header = new byte[tPacketHeader.StructSize];
        stream.ReadExactly(header);
        var packet = new byte[BitConverter.ToUInt32(header, 4)];
        header.CopyTo(packet, 0);
        stream.ReadExactly(packet.AsSpan(header.Length));
        return packet;
    }

    /// <summary>
    /// Skips packets of other commands, taken from the UInt16 at offset 0. protection is passed on
    /// to read signed packets.
    /// </summary>
    static DataStreamReader ReadPacket(NetworkStream stream, WDSCommand cmd, AppSettings.Signature protection = null)
    {
        while (true)
        {
            var packet = ReadPacket(stream);
            if ((WDSCommand)BitConverter.ToUInt16(packet) == cmd)
                return new DataStreamReader(packet, protection);
        }
    }

    [Fact]
    public void ClientSessionStreamsTheSelectedCar()
    {
        var serverPort = FreePort();
        var service = StartService(serverPort, "Streamed");
        var car = service.Config.Cars.OfType<ExtCar>().Single();
        using var sender = new ExtSender(car.ListenOnPort, false);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var tcp = new TcpClient();
        try
        {
            sender.SendDcpConfig(DcpJson);
            WaitFor(() => ((ICar)car).CurrentStream != null);
            for (uint i = 0; i < 5; i++)
                sender.SendSampleGroup(0, Sample(i * 100, (ushort)(100 + i), 1));
            var carStream = (WdsCarStream)((ICar)car).CurrentStream;
            // Five lap 1 records are stored before any client connects, so the DCP info can report
            // at least 5.
            WaitFor(() => carStream.RawDataCount >= 5);

            tcp.Connect(IPAddress.Loopback, serverPort);
            tcp.ReceiveTimeout = 10000;
            var stream = tcp.GetStream();
            // The UDP port in ClientInfo is where the server sends live car data.
            stream.Write(ClientInfo(0, ((IPEndPoint)udp.Client.LocalEndPoint).Port));
            WaitFor(() => service.ClientSessions.Any(s => s.ClientName == "TestHost"));
            var session = service.ClientSessions.Single();
            var host = ClientHost.ClientHosts.Single(h => h.ClientSessions.Contains(session));
            Assert.Equal("TestApp 1.0", host.FullAppName);

            // Select the car: DCP info with the stream's DCP configuration, its laps, then the end mark
            stream.Write(Packet(w => new tCarMsg { CarId = car.Id, Msg = eCarMsg.Subscribe }.Write(w)));
            using (var r = ReadPacket(stream, WDSCommand.WDS_DCPInfo))
            {
                r.ReadUInt32();
                Assert.Equal(car.Id, r.ReadUInt16());
                r.ReadByte();
                Assert.True(r.ReadBool());
                r.ReadUInt16();
                r.ReadUInt32();
                r.ReadUInt32();
                r.ReadUInt32();
                Assert.True(r.ReadUInt32() >= 5);
                // The DCP configuration follows as bytes with an Int32 length.
                Assert.True(r.ReadBytes(r.ReadInt32()).Length > 0);
            }
            using (var r = ReadPacket(stream, WDSCommand.WDS_LapData)) { }
            using (var r = ReadPacket(stream, WDSCommand.WDS_DCPInfo))
                Assert.Equal(tPacketHeader.StructSize, (int)r.Header.Size);

            // Live data over UDP, the previous lap's data over TCP when the next lap begins
            for (uint i = 5; i < 10; i++)
                sender.SendSampleGroup(0, Sample(i * 100, (ushort)(100 + i), i < 8 ? (ushort)1 : (ushort)2));
            using (var r = new DataStreamReader(Receive(udp, 5000)))
            {
                Assert.Equal(WDSCommand.WDS_CarData, r.Header.Cmd);
                r.ReadUInt32();
                Assert.Equal(car.Id, r.ReadUInt16());
            }
            using (var r = ReadPacket(stream, WDSCommand.WDS_LapData))
            {
                r.ReadUInt32();
                Assert.Equal(car.Id, r.ReadUInt16());
                r.ReadUInt16();
                // This field is the ended lap's number, 1.
                Assert.Equal(1, r.ReadUInt16());
            }

            // Repeat data 1..3 comes over TCP
            stream.Write(Packet(w => new tRepeatData { CarId = car.Id, CarDataIndexStart = 1, CarDataIndexEnd = 3 }.Write(w)));
            var indexes = new List<uint>();
            // The three repeated records may arrive in several CarData packets. Each record is
            // parsed as 9 bytes, a UInt16 data length, the UInt32 index, then 8 + dataLen bytes.
            while (indexes.Count < 3)
            {
                using var r = ReadPacket(stream, WDSCommand.WDS_CarData);
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadBytes(9);
                    var dataLen = r.ReadUInt16();
                    indexes.Add(r.ReadUInt32());
                    r.ReadBytes(8 + dataLen);
                }
            }
            Assert.Equal([1u, 2u, 3u], indexes);

            // Channel data page: samples 1..3 of speed
            var speed = carStream.Channels.Keys.First(k => k.StartsWith("speed"));
            stream.Write(Packet(w =>
            {
                w.WriteHeader(WDSCommand.WDS_ChannelDataPage, 1);
                w.Write(0u);
                w.Write(car.Id);
                // Start 1 and count 3, then the channel key as Latin-1 ending in NUL.
                w.Write(1);
                w.Write(3);
                w.Write(Encoding.Latin1.GetBytes(speed + "\0"));
            }));
            using (var r = ReadPacket(stream, WDSCommand.WDS_ChannelDataPage))
            {
                r.ReadBytes(14);
                r.Read(out string channel);
                Assert.Equal(speed, channel);
                // Speeds were sent as 100+i, so samples 1 to 3 read 101, 102 and 103.
                Assert.Equal([101, 102, 103], Enumerable.Range(0, 3).Select(_ => (int)r.ReadUInt16()));
            }

            // The 5 s broadcast pings the streaming session
            using (var r = ReadPacket(stream, WDSCommand.WDS_CarMsg))
            {
                // ReadPacket skips unrelated packets until the CarMsg, and the 10 s ReceiveTimeout
                // covers the wait for it.
                r.ReadBytes(6);
                Assert.Equal(eCarMsg.WDS_CARMSG_PING, (eCarMsg)r.ReadUInt16());
            }

            tcp.Close();
            WaitFor(() => service.ClientSessions.Count == 0 && host.ClientSessions.Count == 0);
            (ClientHost.OfflineAfter, ClientHost.RemoveAfter) = (TimeSpan.Zero, TimeSpan.Zero);
            ClientHost.Cleanup();
            Assert.DoesNotContain(host, ClientHost.ClientHosts);
        }
        finally
        {
            (ClientHost.OfflineAfter, ClientHost.RemoveAfter) = (TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(5));
            service.Stop();
        }
    }

    [Fact]
    public void AProtectedCarIsStreamedOnlyWithItsSignature()
    {
        var globalProtection = AppSettings.Default.Protection;
        var protection = new AppSettings.Signature(true, "global", "global password");
        // Global protection must be set before the Service starts; replies to the client are then
        // read with it.
        AppSettings.Default.Protection = protection;
        var serverPort = FreePort();
        SelectLoopback(true);
        AppSettings.Default.ServerPort = serverPort;
        var service = new Service();
        var car = AddExtCar(service, "Secured");
        car.Protection = new AppSettings.Signature(true, "car", "car password");
        service.Start();
        using var tcp = new TcpClient();
        try
        {
            tcp.Connect(IPAddress.Loopback, serverPort);
            tcp.ReceiveTimeout = 10000;
            var stream = tcp.GetStream();
            stream.Write(ClientInfo(0, 0));

            // Sends a subscribe message followed by a signature with an Int32 length, and returns
            // the server's answer.
            eCarMsg Subscribe(byte[] signature)
            {
                stream.Write(Packet(w =>
                {
                    new tCarMsg { CarId = car.Id, Msg = eCarMsg.Subscribe }.Write(w);
                    w.Write(signature.Length);
                    w.Write(signature);
                }));
                using var r = ReadPacket(stream, WDSCommand.WDS_CarMsg, protection);
                r.ReadBytes(6);
                return (eCarMsg)r.ReadUInt16();
            }
            // A signature of the right length but not the car's own data is rejected, and the
            // session gets no car.
            Assert.Equal(eCarMsg.SignatureRejected, Subscribe(new byte[car.ActualProtection.Data.Length]));
            Assert.Null(service.ClientSessions.Single().Car);
            Assert.Equal(eCarMsg.SignatureAccepted, Subscribe(car.ActualProtection.Data));
            // After acceptance the car's data is read with the car's actual protection.
            using (var r = ReadPacket(stream, WDSCommand.WDS_DCPInfo, car.ActualProtection))
            {
                r.ReadUInt32();
                Assert.Equal(car.Id, r.ReadUInt16());
            }
            Assert.Same(car, service.ClientSessions.Single().Car);
        }
        finally
        {
            AppSettings.Default.Protection = globalProtection;
            service.Stop();
        }
    }

    [Fact]
    public void ServerPortChangeRebindsAndStopEndsTheSockets()
    {
        var oldPort = FreePort();
        var service = StartService(oldPort);
        var newPort = FreePort();
        try
        {
            Assert.NotNull(Discover(oldPort));
            AppSettings.Default.ServerPort = newPort;
            byte[] answer = null;
            // Polls with 500 ms tries until the rebound socket answers on the new port.
            WaitFor(() => (answer = Discover(newPort, 500)) != null);
            Assert.Equal(newPort, ReadServerInfo(answer).ServerPort);
            using (var tcp = new TcpClient())
                tcp.Connect(IPAddress.Loopback, newPort);
            // Once rebound, the old port no longer answers discovery.
            Assert.Null(Discover(oldPort, 500));
        }
        finally
        {
            service.Stop();
        }
        Assert.Null(Discover(newPort, 500));
        // After Stop, neither the UDP nor the TCP socket is left on the new port; the connect is
        // refused.
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, newPort));
    }
}
