/*
 * Tests that a TELLEZACar receives a logger stream over loopback UDP or through a
 * DirectLinkCloudStandIn and decodes it into WdsCarStream channels, laps, status properties,
 * statistics and a raw logging file. DcpInfo builds the compressed DCP config that
 * DlsLoggerStandIn sends. StartWithDcp brings the car to the DcpLoaded state, and SendLaps feeds
 * it timed records. The helpers Channel, Samples and Values read the decoded data back. Each test
 * starts its own car on a new port, and Dispose removes the cars, the logger and the temp folder
 * again. WaitFor is imported from TelemetryTests, so every check polls until the background
 * decoder catches up.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Serialization;
using AttributeSerializer;
using Ixdalin.Types.DCP;
using SelveVio.DLS;
using SelveVio.TELLEZA;
using Stubs;
using Xunit;
using static SelveVio.Tests.TelemetryTests;

namespace SelveVio.Tests
{
    [Collection("TELLEZA")]
    public class TELLEZATests : IDisposable
    {
        /// <summary>
        /// The identity that the logger sends with the DCP info. Test 1 expects the embedded DCP to
        /// be saved under its hex digits as "ABC1.bmsdcp".
        /// </summary>
        const ulong DcpIdent = 0xABC1;
        /// <summary>
        /// A new temp directory per test instance, used as the default UserConfigFolder and deleted
        /// recursively in Dispose.
        /// </summary>
        readonly string Folder = Directory.CreateTempSubdirectory("telleza").FullName;
        readonly Service Service = new();
        DlsLoggerStandIn Logger;
        TELLEZACar Car;

        public void Dispose()
        {
            // The cars are copied with ToArray first because RemoveCar changes the collection that
            // is being iterated.
            foreach (var car in Service.Config.Cars.ToArray())
                Service.Config.RemoveCar(car);
            Logger?.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// The logger's DCP info (zlib): 1 ms time, PID block 0 (id 1) with speed (0.1 km/h) and rpm,
        /// status PID block 1 (id 2) with fuel (0.01 l) at state offset 0, a group of all channels.
        /// A measDcpBlockId other than 1 names a DCP block that isn't defined.
        /// </summary>
        static byte[] DcpInfo(uint measDcpBlockId = 1)
        {
            var dcp = new DcpConfig();
            // The only DCP block has id 1. The failing variant points PID block 0 at id 2, which
            // is not defined.
            dcp.DCPBlockDefinitions.Add(new sDCPBlockDefinition { DcpBlockId = 1, MeasRaster = RasterKind.R10ms, MeasFactor = 1 });
            dcp.PIDBlockDefinitions.Add(new sPIDBlockDefinition { PidBlockNr = 0, DcpBlockId = measDcpBlockId });
            dcp.PIDBlockDefinitions.Add(new sPIDBlockDefinition { PidBlockNr = 1, DcpBlockId = 1, StatusDataOffset = 0, StatusDataSize = 2 });
            uint id = 1;
            // Record writes the 32-bit timestamp at offset 0, so the 16-bit values follow at
            // offsets 4 and 6. Speed and rpm sit in PID block 0 and fuel in PID block 1. The time
            // channel uses uint.MaxValue as its block number, and ids run from 1 to 4 in this
            // order.
            foreach (var (name, block, offset, bits, gain) in new[] { ("time", uint.MaxValue, 0u, 32u, 0.001), ("speed", 0u, 4u, 16u, 0.1), ("rpm", 0u, 6u, 16u, 1.0), ("fuel", 1u, 4u, 16u, 0.01) })
                dcp.Channels.Add(new sChannelDefinition { Id = id++, Name = name, DataType = DarabDataType.Unsigned, BitCount = bits, RecordingPidBlockNr = block, RecordingOffset = offset, Gain = gain, ArrayElementSize = 2, ViewMax = 1000 });
            // The group lists all four ids, including time. The export test expects the exported
            // group to drop time.
            dcp.ChannelGroups.Add(new sChannelGroup { Name = "all", ChannelIds = [1, 2, 3, 4] });
            var raw = new MemoryStream();
            using (var writer = new Writer(raw)) writer.Serialize(dcp);
            var zlib = new MemoryStream();
            // The ZLibStream is closed before ToArray so the compressed data is complete. Closing
            // it leaves the MemoryStream's buffer still readable.
            using (var z = new ZLibStream(zlib, CompressionLevel.Optimal)) z.Write(raw.ToArray());
            return zlib.ToArray();
        }

        /// <summary>
        /// A record is a big-endian uint32 timestamp followed by big-endian uint16 values. For
        /// example, Record(1000, 1000, 8000) is 8 bytes: 00 00 03 E8, then 03 E8, then 1F 40.
        /// </summary>
        static byte[] Record(uint ts, params ushort[] values)
        {
            var r = new byte[4 + 2 * values.Length];
            BinaryPrimitives.WriteUInt32BigEndian(r, ts);
            for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(4 + 2 * i), values[i]);
            return r;
        }

        /// <summary>
        /// Throws if the car's current stream is not a WdsCarStream. The helpers below use ?. only
        /// for a null stream.
        /// </summary>
        WdsCarStream CarStream => (WdsCarStream)((ICar)Car).CurrentStream;

        /// <summary>
        /// Reaches through the private CarImpl field of TELLEZACar and the non-public CurrentStream
        /// property of Decoder. Renaming either member makes GetProperty or GetField return null,
        /// and this line then throws.
        /// </summary>
        DLSStream DecodedStream => (DLSStream)typeof(Decoder).GetProperty("CurrentStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(typeof(TELLEZACar).GetField("CarImpl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Car));

        /// <summary>
        /// Returns null when there is no stream yet, the channel map is not filled, or the name is
        /// unknown. WaitFor conditions can therefore poll it safely.
        /// </summary>
        TELLEZAChannel Channel(string name) => CarStream?.Channels?.TryGetValue(name, out var c) == true ? (TELLEZAChannel)c : null;

        /// <summary>
        /// Reports 0 for a channel that does not exist yet, so a sample-count wait simply keeps
        /// polling.
        /// </summary>
        long Samples(string name) => Channel(name)?.ChannelDef.Samples ?? 0;

        /// <summary>
        /// Reads every stored sample of a channel as a physical value. Unlike Samples, this throws
        /// on an unknown channel.
        /// </summary>
        double[] Values(string name)
        {
            var channel = Channel(name);
            var values = new List<double>();
            ((IWdsChannel)channel).CopyDataTo(0, (int)channel.ChannelDef.Samples, (first, count, data) =>
            {
                // The channel buffer holds little-endian uint16 values, unlike the big-endian wire
                // records. Each raw value is scaled by the channel gain, so raw 1000 for speed
                // becomes 100.0.
                for (int i = 0; i < count; i++) values.Add(BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2 * i)) * channel.ChannelDef.Gain);
            });
            return values.ToArray();
        }

        /// <summary>
        /// A TELLEZACar listening on a free loopback port, and a logger that has sent it the DCP info;
        /// a failingDcp is sent first, and the DCP info once the load may be tried again.
        /// </summary>
        void StartWithDcp(string userConfigFolder = null, byte[] failingDcp = null)
        {
            int port;
            // Binding port 0 lets the OS pick a free port. The socket is closed right away, so the
            // car can bind the same port next.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            Car = Service.Config.AddCar(new TELLEZACar { Name = "Logger" + port, ListenOnIP = "127.0.0.1", ListenOnPort = (ushort)port, UserConfigFolder = userConfigFolder ?? Folder });
            ((ICar)Car).Start();
            Assert.Equal(DecoderState.Idle, Car.StreamState);
            // The timestamp 1000 matches the first record timestamp that SendLaps uses.
            Logger = new DlsLoggerStandIn(port, DcpIdent) { TimeStamp = 1000 };
            if (failingDcp != null)
            {
                Logger.SendDcp(failingDcp);
                Assert.True(WaitFor(() => Car.StreamState == DecoderState.DcpNotAvailable), "DCP load failed");
                // This sleep follows the DcpNotAvailable state and must last long enough for the
                // car to accept a new DCP load. If it is too short, the second DcpInfo may be
                // ignored and the wait below times out.
                Thread.Sleep(1100);
            }
            Logger.SendDcp(DcpInfo());
            // Waits for the channel map as well as for the state, because the helpers read
            // CarStream.Channels right after this returns.
            Assert.True(WaitFor(() => Car.StreamState == DecoderState.DcpLoaded && CarStream?.Channels != null), "DCP loaded, recording");
        }

        /// <summary>
        /// 20 records of 10 ms in simple frames, each chunk also with the status block; lap 2 starts
        /// at record 10, or 5 ms before it from an embedded type 4 block when the chunk has no
        /// trigger time.
        /// </summary>
        void SendLaps(bool embeddedTrigger = false)
        {
            for (ushort i = 0; i < 20; i++)
            {
                // The timestamps run 1000, 1010, …, 1190, one per 10 ms of a 1 ms clock.
                uint ts = 1000 + 10u * i;
                // Without the embedded trigger, the chunk's own LapTriggerTime marks lap 2 at
                // 1100. A value of 0 leaves the lap start to the embedded block.
                if (i == 10) { Logger.Lap = Logger.AbsoluteLap = 2; Logger.LapTriggerTime = embeddedTrigger ? 0 : ts; }
                Logger.TimeStamp = ts;
                // Block 1 carries speed 1000+i and a fixed rpm of 8000. Block 2 carries the status
                // fuel value 500+i.
                byte[][] blocks = [DlsLoggerStandIn.Block(1, Record(ts, (ushort)(1000 + i), 8000)), DlsLoggerStandIn.Block(2, Record(ts, (ushort)(500 + i)))];
                // The type 4 block is placed ahead of the data blocks and holds only the timestamp
                // 1095.
                if (embeddedTrigger && i == 10)
                    blocks = [DlsLoggerStandIn.Embedded(4, Record(ts - 5)), .. blocks];
                Logger.SendSimple(blocks);
                // The short pause between datagrams spreads the packets out for the per-second
                // rate check in the first test.
                Thread.Sleep(2);
            }
            // All 20 speed samples must be in before the callers check laps and values.
            Assert.True(WaitFor(() => Samples("speed") == 20), "20 speed samples");
        }

        [Fact]
        public void LoggerStreamIsDecodedWithTheEmbeddedDcpIntoChannelsStatusAndLaps()
        {
            // No DCP folder entered: the embedded DCP is kept in the temp folder's StreamConfigs
            var start = DateTime.UtcNow.AddSeconds(-1);
            // An empty string, unlike null, skips the `?? Folder` fallback, so the car has no DCP
            // folder.
            StartWithDcp("");
            // The start time is taken one second back, so a file written at any point during this
            // test counts as new.
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(Path.GetTempPath(), "StreamConfigs", "ABC1.bmsdcp")) > start);
            Assert.Equal(DcpIdent, Car.StreamDcpIdent);

            SendLaps();
            Assert.Equal(DecoderState.Data, Car.StreamState);
            // Compares with a tolerance because 0.1 gains give inexact doubles. For example, raw
            // 1005 gives 100.5.
            Assert.Equal(Enumerable.Range(0, 20).Select(i => (1000 + i) * 0.1), Values("speed"), (a, b) => Math.Abs(a - b) < 1e-6);
            Assert.All(Values("rpm"), v => Assert.Equal(8000, v));
            Assert.Equal(2, CarStream.Laps.Count);

            var fuel = DecodedStream.Properties.First(p => p.Name == "StateDataDynamicCurrent").Children.First(p => p.Name == "fuel");
            // The last status record sent has fuel 500+19 = 519. The property data keeps the
            // wire's big-endian byte order.
            Assert.Equal(519, BinaryPrimitives.ReadUInt16BigEndian(fuel.Data));

            Thread.Sleep(300);
            ((IWdsCar)Car).UpdateStatistics();
            Assert.True(Car.BytesPerSecond > 0);
            // After 300 ms, the statistics must show a packet rate between 20 and 40 for the 20
            // chunks sent.
            Assert.InRange(Car.PacketsPerSecond, 20, 40);
        }

        [Fact]
        public void LapStartsAtTheTriggerTimeOfAnEmbeddedBlockWhenTheChunkHasNone()
        {
            StartWithDcp();
            SendLaps(embeddedTrigger: true);
            Assert.Equal(2, CarStream.Laps.Count);
            // The embedded block's timestamp is 1095, 5 ms before the chunk at 1100, and lap 2 is
            // expected to start at 95 ticks of 0.001 s.
            Assert.Equal(new tTimestamp(95, 0.001).Time, CarStream.Laps[1].TimeStart);
        }

        [Fact]
        public void DcpLoadAfterAFailedOneListsEachPropertyOnce()
        {
            StartWithDcp(failingDcp: DcpInfo(measDcpBlockId: 2));
            // The check compares the full ordered list. A property that the retried load adds
            // again makes the sequence longer and fails the test.
            Assert.Equal(["StateDataStaticPrevious", "StateDataStaticCurrent", "StateDataDynamicPrevious", "StateDataDynamicCurrent", "CarInfo"], DecodedStream.Properties.Select(p => p.Name));
        }

        [Fact]
        public void ExportedDcpConfigIsTheWrittenDataAndItsGroupLeavesOutTheTimeChannel()
        {
            StartWithDcp();
            // Reads the config back the way the stream exports it, then parses it with the same
            // DcpConfig type.
            var data = CarStream.GetSerializedDcpConfig();
            var dcp = new DcpConfig();
            dcp.Deserialize(data);
            // Channels.find returns null for an id that is not present, which ?. turns into a null
            // name. The group loses id 1 (time) and keeps 2, 3 and 4.
            Assert.Equal(["speed", "rpm", "fuel"], dcp.ChannelGroups.Single().ChannelIds.Select(id => dcp.Channels.find(id)?.Name));
            var written = new MemoryStream();
            // A Writer without default values must produce exactly the exported bytes, so the
            // export equals the written data and not a re-encoding with defaults.
            using (var writer = new Writer(written, serializeDefaults: false)) writer.Serialize(dcp);
            Assert.Equal(written.ToArray(), data);
        }

        [Fact]
        public void StaticFieldWithoutGainHasGainOne()
        {
            // The XML gives no gain attribute, so QuantisationGain must default to 1.0 and not to
            // 0.
            var root = (DLSStream.DLSStaticPropertiesRoot)new XmlSerializer(typeof(DLSStream.DLSStaticPropertiesRoot)).Deserialize(new StringReader("<StaticFields><StaticField Name=\"fuel\" /></StaticFields>"));
            Assert.Equal(1.0, root[0].QuantisationGain);
        }

        [Fact]
        public void ChangedListenIPIsTakenByTheRunningStream()
        {
            StartWithDcp();
            // The clone keeps the name and port, and adding it replaces the running car's settings
            // with the new listen IP.
            var car = Car.Clone();
            car.ListenOnIP = "127.0.0.2";
            Service.Config.AddCar(car);
            // The receiver has left 127.0.0.1 for the new address
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Car.ListenOnPort));
        }

        [Fact]
        public void PartitionedFrameOutOfOrderIsReassembledAndALostPartDropsOnlyThatFrame()
        {
            StartWithDcp();
            // Each block carries three records at 1000, 1010 and 1020 with the same speed and rpm
            // values 1, 2 and 3.
            byte[] Block(ushort speed) => DlsLoggerStandIn.Block(1, Record(1000, speed, 1), Record(1010, speed, 2), Record(1020, speed, 3));
            // Only parts 0 and 2 are sent, so this frame can never be completed and must yield no
            // samples.
            Logger.SendPartitioned(Block(111), 10, [0, 2]);
            // Parts arrive in the order 2, 0, 1 and must be put back together before decoding.
            Logger.SendPartitioned(Block(222), 10, [2, 0, 1]);

            Assert.True(WaitFor(() => Samples("speed") == 3), "3 speed samples");
            Thread.Sleep(100);
            // The 100 ms pause gives a wrongly decoded first frame time to show up. Exactly three
            // samples of raw 222 × 0.1 = 22.2 prove that only the second frame was decoded.
            Assert.Equal([22.2, 22.2, 22.2], Values("speed"), (a, b) => Math.Abs(a - b) < 1e-6);
            Assert.Equal([1.0, 2, 3], Values("rpm"));
        }

        [Fact]
        public void DirectLinkChunksAreDecodedWithTheDcpConfigOfTheLink()
        {
            using var cloud = new DirectLinkCloudStandIn();
            const string token = "telleza-token";
            cloud.AddMessages(token, DirectLinkCloudStandIn.TELLEZADcpConfig("T", DcpIdent, DcpInfo()));
            // The car has no listen address. It gets both its DCP config and its chunks from the
            // cloud under the token.
            Car = Service.Config.AddCar(new TELLEZACar { Name = "T", DirectLinkName = "T", DirectLinkRegion = cloud.Url, DirectLinkToken = token, UserConfigFolder = Folder });
            ((ICar)Car).Start();
            Assert.True(WaitFor(() => cloud.IsConnected(token)), "connected");
            // (the chunks are sent once the link has passed on the DCP config, which the cloud sends first)
            Assert.True(WaitFor(() => SelveVio.DirectLink.WebSocketClient.Start(cloud.Url, token).CarDictionary.OfType<SelveVio.DirectLink.TELLEZA.TELLEZACarInfo>().Any(c => c.GetDcpConfig(DcpIdent) != null)), "DCP config");
            // Port 0 and the Output delegate send each built chunk to the cloud as TELLEZA stream
            // data instead of over UDP.
            Logger = new DlsLoggerStandIn(0, DcpIdent) { TimeStamp = 1000, Output = chunk => cloud.SendAsync(token, DirectLinkCloudStandIn.TELLEZAStreamData("T", chunk)).Wait() };
            Logger.SendSimple(DlsLoggerStandIn.Block(1, Record(1000, 1234, 1)));
            Assert.True(WaitFor(() => Samples("speed") == 1), "speed sample");
            // Raw 1234 × 0.1 = 123.4 is checked to 6 decimal places.
            Assert.Equal(123.4, Values("speed")[0], 6);
            Assert.Equal(DecoderState.Data, Car.StreamState);
        }

        [Fact]
        public void RawLoggingStreamStatisticsAndLapBlocksReachWdsCarStream()
        {
            StartWithDcp();
            SendLaps();
            ((IWdsCar)Car).UpdateStatistics();
            // The statistics block adds a "quality" channel with one sample after the
            // UpdateStatistics call.
            Assert.True(WaitFor(() => Samples("quality") == 1), "statistic block");
            Assert.True(Samples("laptrig") >= 3, "lap block: first lap and the pulse of lap 2");
            Assert.True(CarStream.RawDataCount >= 23);

            // The raw logging file name is derived from the stream's FilePathBase. It is read only
            // after Stop, once the stream has closed it.
            var path = CarStream.FilePathBase + "_LoggingStream.tmp";
            ((ICar)Car).Stop().Wait(5000);
            var file = File.ReadAllBytes(path);
            Assert.True(file.AsSpan().IndexOf("LoggingStream"u8) >= 0);
            // The first chunk (ts 1000, speed 1000) and the last (ts 1190, speed 1019) are
            // searched for as byte sequences. This shows the raw chunks are written unchanged, in
            // big-endian order.
            Assert.True(file.AsSpan().IndexOf(Record(1000, 1000, 8000)) > 0 && file.AsSpan().IndexOf(Record(1190, 1019, 8000)) > 0, "raw chunks");
        }
    }
}
