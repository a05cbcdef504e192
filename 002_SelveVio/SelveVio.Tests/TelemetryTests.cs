/*
 * Tests that an FM40Car reads a telemetry config from an ini file and decodes UDP frames sent by
 * CarStandIn into block channels. Further tests cover resyncing after junk bytes, counting bad
 * frames, lap triggers, the LTE65 keep-alive, the UDP proxy, a TCP ini folder, and starting and
 * stopping data sources. AddCar builds a started car with one UDP source on a port chosen by
 * FreeUdpPort. FindChannel and Value read decoded values back, and WaitFor polls until the
 * background receiver has caught up. TELLEZATests imports these static helpers. Each instance has
 * its own ini folder, and Dispose removes all cars before deleting it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelveVio;
using SelveVio.Telemetry;
using Stubs;
using Xunit;

namespace SelveVio.Tests
{
    // Not in parallel with other tests: every Service reacts to the (static) DirectLink client events, and port 4010 is fixed.
    [CollectionDefinition("Telemetry", DisableParallelization = true)]
    public class TelemetryCollection { }

    [Collection("Telemetry")]
    public class TelemetryTests : IDisposable
    {
        /// <summary>
        /// The telemetry config shared by the car and CarStandIn. ProjectKey 1234 matches the file
        /// name dcp_1234_01.ini and the sender key 0x1234. The Settings section names xtime as the
        /// time channel, lapno as the lap number and fuel as lap fuel, in LSB byte order. Removing
        /// every line that contains "xtime" drops both the channel and its Time setting.
        /// </summary>
        internal const string Ini = """
            [Global]
            ProjectKey=1234
            [Blocks.01]
            Block0=6
            Block1=4
            [Channels.01]
            xtime=s, 0, 0, Unsigned, 32, 0, 0, 0.001, 0, 9.3, 0, 0
            speed=km/h, 0, 0, Unsigned, 16, 0, 0, 0.1, 0, 5.1, 0, 400
            rpm=1/min, 0, 2, Unsigned, 16, 0, 0, 1, 0, 5.0, 0, 20000
            lapno=-, 0, 4, Unsigned, 16, 0, 0, 1, 0, 5.0, 0, 1000
            oil=C, 1, 0, Signed, 16, 0, -40, 0.5, 0, 5.1, -40, 200
            fuel=l, 1, 2, Unsigned, 16, 0, 0, 0.01, 0, 5.2, 0, 100
            [Settings.01]
            Time=xtime
            LapNo=lapno
            LapFuel=fuel
            ByteOrder=LSB
            """;

        readonly string IniFolder = Directory.CreateTempSubdirectory("ini").FullName;
        readonly Service Service = new();

        public void Dispose()
        {
            foreach (var car in Service.Config.Cars.ToArray())
                Service.Config.RemoveCar(car);
            Directory.Delete(IniFolder, true);
        }

        /// <summary>
        /// The OS assigns a free port to port 0, and disposing the socket frees it again. The
        /// caller then binds the same number, which another process could take in between.
        /// </summary>
        internal static int FreeUdpPort()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Polls every 20 ms and returns false once the timeout has passed without the condition
        /// holding. The condition is not checked again after the deadline. With the default 5000
        /// ms, that is about 250 checks.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Returns the first channel with the given name in any block, together with that block.
        /// Returns null and a null block while the stream or its blocks are not there yet.
        /// </summary>
        internal static IChannel FindChannel(FM40Car car, string name, out IBlock block)
        {
            block = null;
            var stream = (IWdsCarStream)car.CurrentCarStream;
            if (stream?.Blocks == null) return null;
            // The blocks are filled in while the configuration loads.
            foreach (var b in stream.Blocks.OfType<IBlock>())
                foreach (var channel in b.Channels)
                    if (channel.ChannelDef.Name == name) { block = b; return channel; }
            return null;
        }

        internal static double Value(FM40Car car, string name)
        {
            var channel = FindChannel(car, name, out var block);
            // The value is converted from the block's current buffer while holding a lock on the
            // block. The channel must exist: with a null block, lock throws ArgumentNullException.
            lock (block) return channel.ChannelDef.GetPhysicalValue(block.ReadOnlyBuffer);
        }

        /// <summary>
        /// Every car has ProjectKey "1234" and a single UDP source on 127.0.0.1. A keepAliveIp sets
        /// the LTE65 keep-alive target, and an empty forwardTo leaves the proxy target unset.
        /// </summary>
        FM40Car AddCar(int port, StreamType streamType = StreamType.IxdalinDataStream, string iniFolder = null, string forwardTo = "", string keepAliveIp = null)
        {
            var car = Service.Config.AddCar(new FM40Car
            {
                Name = "Car" + port,
                ProjectKey = "1234",
                StreamType = streamType,
                IniFolder = iniFolder ?? IniFolder,
                ForwardTo = forwardTo,
                XmlDataSources = [new DataSourceUdp { Port = (ushort)port, LocalAddr = "127.0.0.1", LTE65 = { IP = keepAliveIp } }],
            });
            // Started before it is returned, so callers can send data at once.
            car.Start();
            return car;
        }

        [Fact]
        public void UdpBlocksAreDecodedCountedAndEndLaps()
        {
            File.WriteAllText(Path.Combine(IniFolder, "dcp_1234_01.ini"), Ini);
            int port = FreeUdpPort();
            var car = AddCar(port);
            using var sender = new CarStandIn(Ini, 0x1234, 1, port);
            var values = new Dictionary<string, double> { ["speed"] = 123.4, ["rpm"] = 8000, ["lapno"] = 1, ["oil"] = 90.5, ["fuel"] = 12.34 };
            // The rates are counted per statistics window of at least a second; this one starts here.
            Thread.Sleep(1000);
            ((IWdsCar)car).UpdateStatistics();
            // The rate window opens here, right after the UpdateStatistics that closed the
            // previous one.
            var windowStart = DateTime.UtcNow;
            for (uint i = 0; i < 20; i++)
            {
                // The lap number changes from 1 to 2 at frame 10, which ends lap 1.
                if (i == 10) values["lapno"] = 2;
                sender.Send(1000 + i * 10, 1, values);
                Thread.Sleep(5);
            }
            // These two frames fail their CRC and must be counted as skipped, not decoded.
            sender.Send(1300, 1, values, badCrc: true);
            sender.Send(1310, 1, values, badCrc: true);

            // The first lap number starts lap 1, its change to 2 ends it: two trigger pulses
            Assert.True(WaitFor(() => FindChannel(car, "laptrig", out var b) != null && (int)b.Samples >= 4), "lap trigger");
            // Value gives the latest physical value, so lapno reads 2 after the change. The 0.1
            // and 0.5 gains need a 3-decimal comparison.
            Assert.Equal(123.4, Value(car, "speed"), 3);
            Assert.Equal(8000, Value(car, "rpm"));
            Assert.Equal(2, Value(car, "lapno"));
            Assert.Equal(90.5, Value(car, "oil"), 3);
            Assert.Equal(12.34, Value(car, "fuel"), 3);

            // Makes the window last at least 1050 ms. For example, if sending took 150 ms, the
            // test sleeps 900 ms. With no time left, Math.Max keeps the sleep at 0.
            Thread.Sleep(Math.Max(0, 1050 - (int)(DateTime.UtcNow - windowStart).TotalMilliseconds));
            ((IWdsCar)car).UpdateStatistics();
            Assert.InRange(car.PacketsPerSecond, 1, 20);
            Assert.True(car.BytesPerSecond > 0);
            // The two bad-CRC frames sent above give a skipped rate of 1 or 2 per second.
            Assert.InRange(car.SkippedPacketsPerSecond, 1, 2);
        }

        [Fact]
        public void WithoutTimeChannelTheDefaultGainTimesBlocksAndStatistics()
        {
            // The ini is filtered line by line, so both the xtime channel line and "Time=xtime"
            // are removed.
            File.WriteAllText(Path.Combine(IniFolder, "dcp_1234_01.ini"), string.Join("\n", Ini.Split('\n').Where(l => !l.Contains("xtime"))));
            int port = FreeUdpPort();
            var car = AddCar(port);
            using var sender = new CarStandIn(Ini, 0x1234, 1, port);
            sender.Send(1500, 1, new Dictionary<string, double> { ["speed"] = 10 });
            // 1500 ticks of 0.001 s
            Assert.True(WaitFor(() => ((ICar)car).CurrentTimestamp.Time == 15_000_000), "current timestamp");
            // The one-second pause lets the next UpdateStatistics close a window, which writes one
            // "quality" sample.
            Thread.Sleep(1000);
            sender.Send(1510, 1, new Dictionary<string, double> { ["speed"] = 10 });
            Assert.True(WaitFor(() => FindChannel(car, "speed", out _)?.ChannelDef.Samples == 2));
            ((IWdsCar)car).UpdateStatistics();
            Assert.Equal(1, (int)FindChannel(car, "quality", out _).ChannelDef.Samples);
        }

        [Fact]
        public void FrameAfterBytesThatLookLikeAFrameStartIsFound()
        {
            File.WriteAllText(Path.Combine(IniFolder, "dcp_1234_01.ini"), Ini);
            int port = FreeUdpPort();
            var car = AddCar(port);
            using var sender = new CarStandIn(Ini, 0x1234, 1, port);
            using var udp = new UdpClient();
            var values = new Dictionary<string, double> { ["speed"] = 10 };
            // Two bytes like a ProjectKey, then a frame, in one datagram: the analyzer must resync to the frame.
            udp.Send([0x34, 0x12, .. sender.BuildFrame(100, 0, values)], new IPEndPoint(IPAddress.Loopback, port));
            sender.Send(110, 0, values);
            Assert.True(WaitFor(() => FindChannel(car, "speed", out _)?.ChannelDef.Samples == 2));
            // A frame claiming 40 bytes fails its CRC; on the replay a frame start inside it claims 18 bytes and
            // fails too, and the real frame that starts 2 bytes after that one must still be found.
            udp.Send([0x34, 0x12, 1, 40, 0, 0, 0, 0, 0, 0, 0x34, 0x12, .. sender.BuildFrame(120, 0, values), .. new byte[22]], new IPEndPoint(IPAddress.Loopback, port));
            sender.Send(130, 0, values);
            // Four samples means both the frame after the false starts and the following plain
            // frame were decoded.
            Assert.True(WaitFor(() => FindChannel(car, "speed", out _)?.ChannelDef.Samples == 4));
        }

        [Fact]
        public void Lte65KeepAliveGoesToIpPort4010EachSecond()
        {
            UdpClient listener = null;
            // Port 4010 is fixed: wait while another test run holds it.
            Assert.True(WaitFor(() => { try { listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4010)); return true; } catch (SocketException) { return false; } }, 10000));
            using var _ = listener;
            int port = FreeUdpPort();
            AddCar(port, keepAliveIp: "127.0.0.1");
            var received = new List<DateTime>();
            // If fewer than two keep-alives arrive within 3.5 s, the token cancels ReceiveAsync
            // and .Result throws, which fails the test.
            var cts = new CancellationTokenSource(3500);
            while (received.Count < 2)
            {
                var result = listener.ReceiveAsync(cts.Token).AsTask().Result;
                // The keep-alive must come from the car's UDP data port, not from some other
                // socket.
                Assert.Equal(port, result.RemoteEndPoint.Port);
                Assert.StartsWith(Global.AppName + " v", Encoding.Default.GetString(result.Buffer));
                received.Add(DateTime.UtcNow);
            }
            // Two keep-alives must arrive about a second apart, between 700 and 1500 ms.
            Assert.InRange((received[1] - received[0]).TotalMilliseconds, 700, 1500);
        }

        [Fact]
        public void UdpProxyForwardsToForwardTo()
        {
            using var target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = FreeUdpPort();
            AddCar(port, StreamType.UDPProxy, forwardTo: "127.0.0.1:" + ((IPEndPoint)target.Client.LocalEndPoint).Port);
            // Gives the proxy time to bind its port before the first datagram is sent.
            Thread.Sleep(200);
            using var sender = new UdpClient();
            sender.Send([1, 2, 3, 4], 4, new IPEndPoint(IPAddress.Loopback, port));
            var result = target.ReceiveAsync(new CancellationTokenSource(3000).Token).AsTask().Result;
            // The proxy forwards the datagram bytes unchanged.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, result.Buffer);
        }

        [Fact]
        public void TcpIniFolderIsServedWithTheReceivedData()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = FreeUdpPort();
            AddCar(port, StreamType.UDPProxy, iniFolder: "tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            using var tcp = listener.AcceptTcpClientAsync(new CancellationTokenSource(3000).Token).AsTask().Result;
            using var sender = new UdpClient();
            // Sent again until it arrives, as the UDP source may still be binding its port.
            Assert.True(WaitFor(() => { sender.Send([5, 6, 7], 3, new IPEndPoint(IPAddress.Loopback, port)); Thread.Sleep(50); return tcp.Available >= 3; }));
            var buffer = new byte[3];
            tcp.GetStream().ReadTimeout = 3000;
            // Only the first 3 bytes are read and compared. Repeated sends may leave more bytes in
            // the stream.
            tcp.GetStream().ReadExactly(buffer);
            Assert.Equal(new byte[] { 5, 6, 7 }, buffer);
            listener.Stop();
        }

        [Fact]
        public void CarStartAndStopStartAndStopItsDataSources()
        {
            int port = FreeUdpPort();
            var car = AddCar(port);
            // The data source object is kept so its state can be checked after Stop and Start.
            var dataSource = (IFM40DataSource)car.XmlDataSources[0];
            Assert.True(dataSource.IsStarted);
            ((ICar)car).Stop().Wait();
            Assert.False(dataSource.IsStarted);
            Assert.False(car.IsStarted);
            ((ICar)car).Start();
            Assert.True(dataSource.IsStarted);
        }
    }
}
