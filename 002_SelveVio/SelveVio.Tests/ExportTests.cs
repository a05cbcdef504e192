/*
 * Tests that an external telemetry car, fed over loopback by an ExtSender, records into temp files
 * and writes .bmsbin exports named from a template that points into a per-test directory. The
 * constructor redirects the global export template and adds a car with a unique name. Dispose
 * restores the changed settings, stops the car and deletes the directory. StartRecording must run
 * before Feed, because Feed sends through the Sender it creates and waits on the stream it
 * returns. Files are read back with DarabFileTests.Read and compared with speed runs built by
 * Speeds.
 */
using SelveVio.Export;
using SelveVio.Telemetry;
using Stubs;
using Xunit;
using static SelveVio.Tests.ServerPortTests;
using ExtCar = SelveVio.ExternalTelemetry.Car;

namespace SelveVio.Tests;

// Recording of an external telemetry car (fed by the ExT stand-in) to temp files and its file exports.
[Collection("H4 server port")]
public class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own export directory.
    /// </summary>
    readonly string Dir = Directory.CreateTempSubdirectory("h4-export-").FullName;
    /// <summary>
    /// "Exp" plus the first 9 hex digits of a new Guid. The car name also prefixes its temp files,
    /// so the "{Name}-*" patterns below count only this test's files.
    /// </summary>
    readonly string Name = $"Exp{Guid.NewGuid():N}"[..12];
    /// <summary>
    /// The original global values, kept so Dispose can put them back for later tests.
    /// </summary>
    readonly string OldTemplate = AppSettings.Default.Export.DefaultTemplate;
    readonly TimeSpan OldLapTimeLimit = AppSettings.Default.Export.LapTimeLimit;
    readonly Service Service = new();
    readonly ExtCar Car;
    /// <summary>
    /// Stays null in tests that never call StartRecording, hence the null check in Dispose.
    /// </summary>
    ExtSender Sender;

    public ExportTests()
    {
        // ExpectedPath mirrors this template. For car ExpXXXXXXXXX, lap 2, fragment 1 and n 2 the
        // export is Dir/ExpXXXXXXXXX_2_1_2.bmsbin.
        AppSettings.Default.Export.DefaultTemplate = Path.Combine(Dir, "[Car]_[lap]_[fragment]_[n]");
        Car = AddExtCar(Service, Name);
    }

    public void Dispose()
    {
        AppSettings.Default.Export.DefaultTemplate = OldTemplate;
        AppSettings.Default.Export.LapTimeLimit = OldLapTimeLimit;
        Sender?.Dispose();
        // Stopping the recording can still write a last lap export into Dir, so the stop is waited
        // for before the directory is deleted.
        Car.Stop().Wait();
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Sends DcpJson over UDP, which declares speed and lap channels with lap as the lap number. It
    /// returns once the car has opened a stream for that configuration.
    /// </summary>
    WdsCarStream StartRecording()
    {
        Car.Start();
        Sender = new ExtSender(Car.ListenOnPort, false);
        Sender.SendDcpConfig(DcpJson);
        WaitFor(() => ((ICar)Car).CurrentStream != null);
        return (WdsCarStream)((ICar)Car).CurrentStream;
    }

    /// <summary>
    /// Sample i gets timestamp i*100, speed 100+i and lap lap(i). With lap = i / 10 + 1, samples
    /// 0-9 fall in lap 1, 10-19 in lap 2 and 20-29 in lap 3.
    /// </summary>
    void Feed(WdsCarStream stream, int from, int to, Func<int, int> lap)
    {
        for (int i = from; i < to; i++)
            Sender.SendSampleGroup(0, Sample((uint)i * 100, (ushort)(100 + i), (ushort)lap(i)));
        // The count is cumulative, so a second Feed from 15 to 27 waits for 27 samples in total.
        WaitFor(() => stream.GetCurrentPidBlockSamples()[0] == to);
    }

    string ExpectedPath(int lap, int fragment, int n, string name = null) => Path.Combine(Dir, $"{name ?? Name}_{lap}_{fragment}_{n}.bmsbin");

    /// <summary>The speed samples of a data file, read with the library's reading code, its channels and whether it is protected.</summary>
    static (double[] Speed, string[] Channels, bool Protected) ReadBack(string path)
    {
        var channels = DarabFileTests.Read(path, out _, out var isProtected);
        return (channels["speed"], channels.Keys.ToArray(), isProtected);
    }

    /// <summary>
    /// Speeds(10, 20) gives 110..119, the speeds Feed sent for samples 10 to 19.
    /// </summary>
    static double[] Speeds(int from, int to) => Enumerable.Range(100 + from, to - from).Select(v => (double)v).ToArray();

    [Fact]
    public void RecordsToTempFilesAndExportsLapsAndRanges()
    {
        // Car protection applies when global protection is on as well (at the car's start)
        var oldTemp = Path.Combine(AppSettings.Default.TempFolder, $"{Name}-old.tmp");
        File.WriteAllText(oldTemp, "");
        // Dated one hour beyond DeleteFilesAfter, so the cleanup at the end of the recording must
        // remove it.
        File.SetLastWriteTimeUtc(oldTemp, DateTime.UtcNow - AppSettings.Default.DeleteFilesAfter - TimeSpan.FromHours(1));
        var globalProtection = AppSettings.Default.Protection;
        Car.Protection = new AppSettings.Signature(true, "car", "car password");
        // Global protection is on only while the car starts. The Protected check below shows the
        // car stays protected after it is switched off again.
        AppSettings.Default.Protection = new AppSettings.Signature(true, "global", "global password");
        WdsCarStream stream;
        try { stream = StartRecording(); }
        finally { AppSettings.Default.Protection = globalProtection; }

        foreach (var kind in new[] { "_Data.tmp", "_Index.tmp", "_Page.tmp" })
            Assert.Single(Directory.GetFiles(AppSettings.Default.TempFolder, $"{Name}-*{kind}"));

        Feed(stream, 0, 30, i => i / 10 + 1);
        Assert.Equal(3, stream.Laps.Count);

        // Automatic export at the end of laps 1 and 2
        WaitFor(() => File.Exists(ExpectedPath(1, 1, 1)) && File.Exists(ExpectedPath(2, 1, 1)));
        var lap1 = ReadBack(ExpectedPath(1, 1, 1));
        Assert.Equal(Speeds(0, 10), lap1.Speed);
        Assert.Contains("lap", lap1.Channels);
        Assert.Contains("Time-1", lap1.Channels);
        Assert.True(lap1.Protected);

        // Each range gets a new export object from the current stream.
        IExportFile Export(Action<IExportFile> setRange)
        {
            var export = ((ICar)Car).CurrentStream.CreateFileExport();
            setRange(export);
            return export;
        }
        var previous = Export(e => e.SetRangeToPreviousLap()).Export();
        Assert.True(previous.Success, previous.Exception?.ToString());
        // The automatic export already wrote lap 2 as n 1, so the manual export of the same lap
        // gets n 2.
        Assert.Equal(ExpectedPath(2, 1, 2), previous.FilePath);
        Assert.Equal(Speeds(10, 20), ReadBack(previous.FilePath).Speed);

        var current = Export(e => e.SetRangeToCurrentLap()).Export();
        Assert.Equal(ExpectedPath(3, 1, 1), current.FilePath);
        Assert.Equal(Speeds(20, 30), ReadBack(current.FilePath).Speed);

        var all = Export(e => e.SetRangeToAll()).Export();
        // The whole range is named with lap 1, and n 2 follows the automatic lap 1 file.
        Assert.Equal(ExpectedPath(1, 1, 2), all.FilePath);
        Assert.Equal(Speeds(0, 30), ReadBack(all.FilePath).Speed);

        // The end of the recording exports the last lap, then deletes its index and page files and
        // *.tmp files older than DeleteFilesAfter
        Car.Stop().Wait();
        // Lap 3 was exported manually as n 1 earlier, so the export at the end of the recording
        // takes n 2.
        WaitFor(() => File.Exists(ExpectedPath(3, 1, 2)) && !File.Exists(oldTemp) && Directory.GetFiles(AppSettings.Default.TempFolder, $"{Name}-*_Page.tmp").Length == 0);
    }

    // An LTE65 car: its first lap number starts lap 1, each lap holds exactly its samples, and a
    // range inside a page already on disk (16-bit speed: 2048 samples a page) ends at its end.
    [Fact]
    public void Lte65CarExportsLapOneAndExactLapsAlsoFromDisk()
    {
        // The car reads its ini files from this folder; the ini text is the same one the frame
        // sender below is built from.
        var iniFolder = Directory.CreateDirectory(Path.Combine(Dir, "ini")).FullName;
        File.WriteAllText(Path.Combine(iniFolder, "dcp_1234_01.ini"), TelemetryTests.Ini);
        int port = TelemetryTests.FreeUdpPort();
        // A second name, so this car does not clash with the car the constructor already added to
        // Service.
        var name = Name + "L";
        var car = Service.Config.AddCar(new FM40Car { Name = name, ProjectKey = "1234", IniFolder = iniFolder,
            XmlDataSources = [new DataSourceUdp { Port = (ushort)port, LocalAddr = "127.0.0.1" }] });
        car.Start();
        try
        {
            using var sender = new CarStandIn(TelemetryTests.Ini, 0x1234, 1, port);
            using var udp = new System.Net.Sockets.UdpClient();
            // 42 datagrams of 50 frames, with frame j stamped j*20 and a short pause between
            // sends.
            for (int i = 0; i < 2100; i += 50)
            {
                // 50 frames a datagram: lap 1 is samples 0-999, lap 2 1000-1499, lap 3 from 1500
                var frames = Enumerable.Range(i, 50).SelectMany(j => sender.BuildFrame((uint)j * 20, 1,
                    new Dictionary<string, double> { ["speed"] = j * 0.1, ["lapno"] = j < 1000 ? 1 : j < 1500 ? 2 : 3 })).ToArray();
                udp.Send(frames, frames.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port));
                Thread.Sleep(5);
            }
            // 2100 samples exceed one 2048-sample page, so lap 2 lies in a page that is already
            // written when the export runs.
            WaitFor(() => TelemetryTests.FindChannel(car, "speed", out _)?.ChannelDef.Samples == 2100);

            double[] Raw(int from, int to) => Enumerable.Range(from, to - from).Select(v => (double)v).ToArray();
            WaitFor(() => File.Exists(ExpectedPath(1, 1, 1, name)) && File.Exists(ExpectedPath(2, 1, 1, name)));
            Assert.Equal(Raw(0, 1000), ReadBack(ExpectedPath(1, 1, 1, name)).Speed);
            Assert.Equal(Raw(1000, 1500), ReadBack(ExpectedPath(2, 1, 1, name)).Speed);

            var export = ((ICar)car).CurrentStream.CreateFileExport();
            export.SetRangeToPreviousLap();
            var previous = export.Export();
            Assert.True(previous.Success, previous.Exception?.ToString());
            // The previous lap is lap 2, which holds exactly samples 1000 to 1499 as expected.
            Assert.Equal(Raw(1000, 1500), ReadBack(previous.FilePath).Speed);

            // The end of the recording exports lap 3
            ((ICar)car).Stop().Wait();
            WaitFor(() => File.Exists(ExpectedPath(3, 1, 1, name)));
        }
        finally
        {
            ((ICar)car).Stop().Wait();
        }
    }

    [Fact]
    public void ExportsAFragmentEveryLapTimeLimit()
    {
        // Samples are 100 timestamp units apart, so 15 samples span 0 to 1400 and the next 12 span
        // 1500 to 2600. Each batch ends with an UpdateStatistics call and becomes one fragment of
        // lap 1.
        AppSettings.Default.Export.LapTimeLimit = TimeSpan.FromSeconds(1);
        var stream = StartRecording();
        Feed(stream, 0, 15, _ => 1);
        ((ICarStream)stream).UpdateStatistics();
        Feed(stream, 15, 27, _ => 1);
        ((ICarStream)stream).UpdateStatistics();
        ((ICarStream)stream).UpdateStatistics(); // within the limit: no fragment

        WaitFor(() => File.Exists(ExpectedPath(1, 1, 1)) && File.Exists(ExpectedPath(1, 2, 1)));
        // Gives a possible third fragment time to appear before the exact file count is checked.
        Thread.Sleep(200);
        Assert.Equal(2, Directory.GetFiles(Dir, "*.bmsbin").Length);
        Assert.Equal(Speeds(0, 15), ReadBack(ExpectedPath(1, 1, 1)).Speed);
        Assert.Equal(Speeds(15, 27), ReadBack(ExpectedPath(1, 2, 1)).Speed);
    }

    [Fact]
    public void ExportWithNothingRecordedReturnsTheException()
    {
        var stream = StartRecording();
        var export = ((ICarStream)stream).CreateFileExport();
        export.SetRangeToAll();
        // The stream exists but holds no samples, so the export fails, returns its exception and
        // writes no file.
        var result = export.Export();
        Assert.False(result.Success);
        Assert.NotNull(result.Exception);
        Assert.Empty(Directory.GetFiles(Dir));
    }
}
