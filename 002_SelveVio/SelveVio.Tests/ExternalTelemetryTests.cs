/*
 * Tests the external telemetry cars. An ExT car gets a DCP JSON configuration and then binary
 * sample groups over UDP or TCP, and the tests check which groups it records. Other tests cover
 * the DCP configuration's name links and sample group layout, and a WinTax car that reads channels
 * from TelDSTDataFlow10Class. StartExtCar gives each car its own Service and a free loopback port.
 * Sample packs records in the layout of DcpJson, and Values reads a channel's recorded floats
 * back. Every test stops its car in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SelveVio;
using SelveVio.ExternalTelemetry;
using SelveVio.ExternalTelemetry.WinTax;
using Stubs;
using TelDSTClient4.Net;
using Xunit;

namespace SelveVio.Tests;

public class ExternalTelemetryTests
{
    // As a sender writes it: every list present (missing members read as their defaults, lists as null).
    const string DcpJson = "{\"ToolInfo\":{},\"SampleGroups\":[{\"Id\":0,\"Timestamp\":{\"Type\":\"UInt32\",\"Resolution\":1000},\"Channels\":[{\"Name\":\"speed\",\"Type\":\"Single\",\"Format\":{}},{\"Name\":\"gear\",\"Type\":\"UInt8\",\"Format\":{}}]}],\"CompuMethods\":[],\"VTabs\":[],\"ChannelGroups\":[]}";

    /// <summary>
    /// Port 0 lets the OS pick a free port. The socket closes on return, so the car can bind that
    /// port next.
    /// </summary>
    static int FreePort(bool tcp)
    {
        using var socket = tcp ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint).Port;
    }

    static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test after 10 s; otherwise the condition is polled every 20 ms.
            Assert.True(watch.ElapsedMilliseconds < 10000, "timeout");
            Thread.Sleep(20);
        }
    }

    /// <summary>Recorded values of the stream channel whose name starts with name.</summary>
    static float[] Values(ICarStream carStream, string name)
    {
        var stream = (WdsCarStream)carStream;
        // Returns an empty array for a missing stream or channel, so WaitFor can poll before
        // recording has begun.
        if (stream == null) return [];
        // Matched by prefix because recorded channel keys can carry more than the DCP channel
        // name, as the gear check below shows.
        var channel = stream.Channels.FirstOrDefault(c => c.Key.StartsWith(name)).Value;
        if (channel == null) return [];
        var values = new List<float>();
        // Copies all recorded samples chunk by chunk and reads each chunk's bytes as 4-byte
        // floats. It suits only channels stored as floats.
        channel.CopyDataTo(0, (int)((SelveVio.Telemetry.Channel)channel).ChannelDef.Samples, (first, count, data) => values.AddRange(MemoryMarshal.Cast<byte, float>(data).ToArray()));
        return [.. values];
    }

    /// <summary>
    /// Builds the 9-byte record of DcpJson's group 0: a 4-byte timestamp, a 4-byte float speed and
    /// a 1-byte gear. BitConverter writes in machine order. For bigEndian, each multi-byte field is
    /// reversed; the single gear byte needs no swap.
    /// </summary>
    static byte[] Sample(uint timestamp, float speed, byte gear, bool bigEndian = false)
    {
        byte[] t = BitConverter.GetBytes(timestamp), s = BitConverter.GetBytes(speed);
        if (bigEndian) { Array.Reverse(t); Array.Reverse(s); }
        return [.. t, .. s, gear];
    }

    static Car StartExtCar(bool tcp)
    {
        var service = new Service();
        int port = FreePort(tcp);
        // The name holds the protocol and port, so every car started here has its own name.
        var car = service.Config.AddCar(new Car { Name = $"ExT-{(tcp ? "tcp" : "udp")}-{port}", ListenOnIP = "127.0.0.1", ListenOnPort = (ushort)port, UseTCP = tcp });
        car.Start();
        return car;
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)] // big-endian sender: every field is swapped
    public void ExtCarRecordsTheSampleGroupsOfItsDcpConfig(bool tcp, bool bigEndian)
    {
        var car = StartExtCar(tcp);
        try
        {
            using var sender = new ExtSender(car.ListenOnPort, tcp);
            // DcpJson[1..] drops the opening brace, so ByteOrder becomes the first member of the
            // same object.
            sender.SendDcpConfig(bigEndian ? "{\"ByteOrder\":\"BigEndian\"," + DcpJson[1..] : DcpJson);
            WaitFor(() => ((ICar)car).CurrentStream != null);
            // Sends speeds 10.5 to 14.5 and gears 0 to 4, with timestamps 100 apart.
            for (uint i = 0; i < 5; i++)
                sender.SendSampleGroup(0, Sample(i * 100, 10.5f + i, (byte)i, bigEndian));

            var stream = ((ICar)car).CurrentStream;
            WaitFor(() => Values(stream, "speed").Length == 5);
            Assert.Equal([10.5f, 11.5f, 12.5f, 13.5f, 14.5f], Values(stream, "speed"));
            Assert.Contains(((WdsCarStream)stream).Channels.Keys, name => name.StartsWith("gear"));
        }
        finally
        {
            car.Stop().Wait();
        }
    }

    [Fact]
    public void ExtCarSkipsMalformedSampleGroupsAndPlacesTheQualityBlockAfterAFirstRecordAtZero()
    {
        var car = StartExtCar(false);
        try
        {
            using var sender = new ExtSender(car.ListenOnPort, false);
            sender.SendDcpConfig(DcpJson);
            WaitFor(() => ((ICar)car).CurrentStream != null);
            sender.SendSampleGroup(0, Sample(0, 1, 0));
            // The first record has timestamp 0. After a statistics update, CurrentTimestamp must
            // lie between 0 and 60.
            WaitFor(() => car.CurrentStream.PacketCount == 1);
            ((IWdsCar)car).UpdateStatistics();
            Assert.InRange((double)((ICar)car).CurrentTimestamp, 0, 60);
            sender.SendSampleGroup(7, Sample(100, 2, 0));              // unknown group
            sender.SendSampleGroup(0, [.. Sample(200, 3, 0), 0]);      // size mismatch
            sender.SendSampleGroup(0, Sample(300, 4, 0), endMark: 0x00); // end mark missing
            sender.Send([0x01, 0x02, 0x03]);                          // no command
            // Of the six sends only the two well-formed group 0 records (speeds 1 and 5) may be
            // recorded.
            sender.SendSampleGroup(0, Sample(400, 5, 0));

            var stream = ((ICar)car).CurrentStream;
            WaitFor(() => Values(stream, "speed").Length == 2);
            // Waits a little more after two values arrive, so a wrongly accepted record would also
            // show up in the exact comparison.
            Thread.Sleep(200);
            Assert.Equal([1f, 5f], Values(stream, "speed"));
        }
        finally
        {
            car.Stop().Wait();
        }
    }

    [Fact]
    public void DcpConfigLinksCompuMethodsAndVTabsByNameAndWritesTheTimestampInItsType()
    {
        // Conversion methods and value tables with a Name but no Id are found by that name
        const string json = "{\"SampleGroups\":[{\"Id\":0,\"Timestamp\":{\"Type\":\"UInt32\",\"Resolution\":1000},\"Channels\":[{\"Name\":\"speed\",\"Type\":\"UInt16\",\"Format\":{},\"CompuMethodId\":\"kmh\"},{\"Name\":\"gear\",\"Type\":\"UInt8\",\"Format\":{},\"CompuMethodId\":\"one\",\"VTabId\":\"gears\"}]}],\"CompuMethods\":[{\"Name\":\"kmh\",\"Method\":\"Linear\",\"Parameters\":[0,2]},{\"Name\":\"one\",\"Method\":\"Linear\",\"Parameters\":[0,1]}],\"VTabs\":[{\"Name\":\"gears\",\"Entries\":[{\"Value\":0,\"Text\":\"N\"}]}],\"ChannelGroups\":[]}";
        // The channels refer to "kmh", "one" and "gears", which appear only as Name. After
        // conversion, each channel must carry the numeric Id assigned to that table.
        var config = SelveVio.ExternalTelemetry.DcpConfigEx.Deserialize(new Car { Name = "Json" }, System.Text.Encoding.UTF8.GetBytes(json)).ToDcpConfig();
        Assert.Equal(config.CompuTabs.Single(t => t.Name == "kmh").Id, config.Channels.Single(c => c.Name == "speed").CompuMethodId);
        Assert.Equal(config.CompuTabs.Single(t => t.Name == "one").Id, config.Channels.Single(c => c.Name == "gear").CompuMethodId);
        Assert.Equal(config.VTabs.Single().Id, config.Channels.Single(c => c.Name == "gear").VTabId);

        // A 16-bit timestamp leaves the channel after it alone
        var group = new SelveVio.ExternalTelemetry.SampleGroup { Timestamp = new() { Type = typeof(ushort) },
            Channels = [new SelveVio.ExternalTelemetry.ChannelDefinition { Name = "a", Type = typeof(byte) }, new SelveVio.ExternalTelemetry.ChannelDefinition { Name = "b", Type = typeof(byte) }] };
        // Layout: the 2-byte timestamp at 0-1, a at 2 and b at 3, four bytes in all.
        group.CalculateBinaryDataLayout();
        group.Data[2] = 7;
        group.SetTimestamp(1.0);
        // E8 03 is 1000 in little-endian. The timestamp fills only bytes 0 and 1, so a keeps 7 and
        // b stays 0.
        Assert.Equal([0xE8, 0x03, 7, 0], group.Data);
    }

    [Fact]
    public void WinTaxCarForwardsTheTelDSTChannelsSplitsSubStreamsAndEndsLaps()
    {
        // The TelDST stand-in plays the installed acquisition driver.
        typeof(WinTaxCar).GetProperty(nameof(WinTaxCar.IsSupported)).SetValue(null, true);
        var speed = new TelDSTDataFlow10Class.Channel { Name = "Speed", Units = "km/h", SampleRate = 20 };
        var rpm = new TelDSTDataFlow10Class.Channel { Name = "Car7_7_Rpm", SampleRate = 20 };
        var gear = new TelDSTDataFlow10Class.Channel { Name = "Car7_7_Gear", SampleRate = 20, EnumConfiguration = new() { EnumConfigurations = [new() { Value = 0, Text = "N" }] } };
        for (int i = 0; i < 40; i++)
        {
            speed.Samples.Add(i);
            // Rpm sample 5 is NaN, so the sub-stream has a gap to fill.
            rpm.Samples.Add(i == 5 ? float.NaN : 1000 + i);
            gear.Samples.Add(0);
        }
        TelDSTDataFlow10Class.SetTable(speed, rpm, gear);
        // 20 frames at 20 Hz per channel; the first checks expect exactly these 20 samples.
        TelDSTDataFlow10Class.AddFrames(20); // 1 s: 20 samples per channel

        var service = new Service();
        // Names matching the pattern, such as Car7_7_Rpm, go to a sub-stream named by the car
        // group ("Car7"), under the channel group ("Rpm"). Speed does not match and stays in the
        // main stream.
        var car = service.Config.AddCar(new WinTaxCar { Name = "WinTax", BackFillDelay = 0, SubStreamRegExString = @"^(?<car>Car\d+)_(?<carno>\d+)_(?<channel>.+)$" });
        car.Start();
        try
        {
            WaitFor(() => Values(((ICar)car).CurrentStream, "Speed").Length == 20);
            Assert.Equal(Enumerable.Range(0, 20).Select(i => (float)i), Values(((ICar)car).CurrentStream, "Speed"));
            Assert.Contains(car.DcpGeneric.DcpConfig.Channels, c => c.Name == "Speed" && c.Unit == "km/h");

            var subStream = Assert.Single(car.SubStreamsSafe);
            Assert.Equal("Car7", subStream.Name);
            WaitFor(() => Values(((ICar)subStream).CurrentStream, "Rpm").Length == 20);
            var subValues = Values(((ICar)subStream).CurrentStream, "Rpm");
            // 1005 lies halfway between the neighbours 1004 and 1006.
            Assert.Equal(1005f, subValues[5]); // the missing sample is interpolated
            Assert.Equal(1019f, subValues[19]);
            // The sub-stream also gets the main stream's Speed channel, with the same 20 samples.
            Assert.Equal(20, Values(((ICar)subStream).CurrentStream, "Speed").Length);
            // The sub-stream keeps the value table of its enum channel
            Assert.NotEqual(0u, subStream.DcpGeneric.DcpConfig.Channels.Single(c => c.Name == "Gear").VTabId);

            // A lap trigger ahead of the samples forwarded so far (BackFillDelay holds them back)
            // ends the lap once the samples reach it
            var stream = (WdsCarStream)((ICar)car).CurrentStream;
            int laps = stream.Laps.Count;
            car.BackFillDelay = 0.5;
            TelDSTDataFlow10Class.AddFrames(10);
            TelDSTDataFlow10Class.TriggerLap();
            TelDSTDataFlow10Class.AddFrames(10);
            // 40 frames exist, but 0.5 s at 20 Hz holds back 10, so only 30 Speed values are
            // forwarded. The trigger came after frame 30, so the lap cannot end yet.
            WaitFor(() => Values(stream, "Speed").Length == 30);
            Assert.Equal(laps, stream.Laps.Count);
            car.BackFillDelay = 0;
            // With no delay the held samples are forwarded, reach the trigger, and the lap ends.
            WaitFor(() => stream.Laps.Count == laps + 1);
        }
        finally
        {
            car.Stop().Wait();
            typeof(WinTaxCar).GetProperty(nameof(WinTaxCar.IsSupported)).SetValue(null, false);
        }
    }
}
