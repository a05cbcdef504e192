/*
 * Tests the service configuration file and the application settings. It loads an XML file with one
 * car of each kind, saves and reloads it, and picks up a change on disk. A broken file must fall
 * back to an empty configuration, and saved user settings must not hold secrets as plain text.
 * Each test works in its own temporary folder, which Dispose deletes. Smaller tests cover subnet
 * filtering, creating the temp folder, proxy bypass and a data-stream packet that is both
 * protected and compressed.
 */
using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Tools;
using SelveVio.Settings;
using SelveVio.Telemetry;
using SelveVio.TELLEZA;
using Xunit;
using ExtCar = SelveVio.ExternalTelemetry.Car;

namespace SelveVio.Tests;

// Shares the collection of the other tests that write the settings file beside the assembly.
[Collection("AppSettings file")]
public class ConfigurationTests : IDisposable
{
    /// <summary>
    /// There are three cars: an FM40 car with a UDP source and a WebSocket source, a TELLEZA car,
    /// and an external-telemetry car over TCP; each xsi:type selects the class its element is
    /// deserialized into.
    /// </summary>
    const string ConfigXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <ServiceConfig xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
          <Car xsi:type="FM40Car" Id="1" Name="LTE Car" ProjectKey="12AB">
            <DataSource xsi:type="UDPPort" Id="11" Port="45101" LocalAddr="127.0.0.1" />
            <DataSource xsi:type="WebSocket" Id="12" Region="ws://127.0.0.1:45102" Token="token-1" Name="LTE Car" />
          </Car>
          <Car xsi:type="TELLEZACar" Id="2" Name="TELLEZA Car" IP="127.0.0.1" Port="45103" />
          <Car xsi:type="ExternalTelemetry" Id="3" Name="ExT Car" ListenOnIP="127.0.0.1" ListenOnPort="45104" UseTCP="true" />
        </ServiceConfig>
        """;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and no files
    /// are shared.
    /// </summary>
    readonly string TempDir = Directory.CreateTempSubdirectory("SelveVioConfigTests").FullName;
    string ConfigPath => Path.Combine(TempDir, "SelveVio.config");

    public void Dispose() => Directory.Delete(TempDir, true);

    /// <summary>
    /// WaitAsync throws a TimeoutException after ten seconds, so a load that hangs fails the test
    /// instead of blocking it.
    /// </summary>
    static async Task<Service> LoadAsync(string path)
    {
        var service = new Service();
        await service.LoadConfiguration(path).WaitAsync(TimeSpan.FromSeconds(10));
        return service;
    }

    [Fact]
    public async Task LoadConfiguration_GivesOneCarOfEachKindWithItsSettings()
    {
        File.WriteAllText(ConfigPath, ConfigXml);
        var service = await LoadAsync(ConfigPath);

        Assert.Equal(3, service.Config.Cars.Count);
        // Cars are looked up by the Name attribute from the XML and returned as the requested car
        // type.
        Assert.True(service.Config.Cars.GetCar("LTE Car", out FM40Car fm40));
        Assert.Equal("12AB", fm40.ProjectKey);
        var sources = fm40.XmlDataSources;
        Assert.Equal(2, sources.Length);
        Assert.Equal(45101, Assert.IsType<DataSourceUdp>(sources[0]).Port);
        var webSocket = Assert.IsType<DataSourceWebSocket>(sources[1]);
        Assert.Equal(("ws://127.0.0.1:45102", "token-1"), (webSocket.Region, webSocket.Token));
        Assert.True(service.Config.Cars.GetCar("TELLEZA Car", out TELLEZACar telleza));
        // The TELLEZA car's IP and Port attributes come back as ListenOnIP and ListenOnPort, with
        // the port as a ushort.
        Assert.Equal(("127.0.0.1", (ushort)45103), (telleza.ListenOnIP, telleza.ListenOnPort));
        Assert.True(service.Config.Cars.GetCar("ExT Car", out ExtCar ext));
        Assert.Equal(((ushort)45104, true), (ext.ListenOnPort, ext.UseTCP));
    }

    [Fact]
    public async Task SaveConfiguration_WritesAFileThatLoadsBackEqual()
    {
        File.WriteAllText(ConfigPath, ConfigXml);
        var service = await LoadAsync(ConfigPath);
        // noDelay makes the save happen at once, so the read that follows sees the saved text.
        service.SaveConfiguration(noDelay: true);
        var saved = File.ReadAllText(ConfigPath);

        var copyPath = Path.Combine(TempDir, "copy.config");
        File.WriteAllText(copyPath, saved);
        var reloaded = await LoadAsync(copyPath);
        var resavedPath = Path.Combine(TempDir, "resaved.config");
        // Serializing the reloaded config to a third file and comparing its text shows that saving
        // and loading keep every setting, not only the car types and names.
        XmlHelper.Serialize(reloaded.Config, resavedPath);

        Assert.Equal(service.Config.Cars.Select(c => (c.GetType(), c.Name)), reloaded.Config.Cars.Select(c => (c.GetType(), c.Name)));
        Assert.Equal(saved, File.ReadAllText(resavedPath));
    }

    [Fact]
    public async Task ChangingTheFileOnDisk_ReloadsIt()
    {
        File.WriteAllText(ConfigPath, ConfigXml);
        var service = await LoadAsync(ConfigPath);

        // Replaced as a whole (as editors save), so the watcher never sees a half-written file.
        var changedPath = Path.Combine(TempDir, "changed.tmp");
        // Only the external car's name changes, so the car count must stay at 3 after the reload.
        File.WriteAllText(changedPath, ConfigXml.Replace("Name=\"ExT Car\"", "Name=\"Renamed Car\""));
        File.Move(changedPath, ConfigPath, true);

        var until = DateTime.UtcNow.AddSeconds(10);
        // The reload happens without any call from the test, so the test polls every 50 ms for up
        // to 10 seconds.
        while (!service.Config.CarsSafe.Any(c => c.Name == "Renamed Car") && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.Contains(service.Config.CarsSafe, c => c.Name == "Renamed Car" && c is ExtCar);
        Assert.Equal(3, service.Config.CarsSafe.Length);
    }

    [Fact]
    public async Task BrokenFile_LoadsEmptyConfigurationAndLogsWhy()
    {
        // The first 200 characters stop the XML partway through, leaving its elements unclosed, so
        // deserialization fails.
        File.WriteAllText(ConfigPath, ConfigXml[..200]);
        var log = new List<string>();
        // The handler locks the list because log lines may arrive from other threads; the
        // assertions take the same lock.
        Logging.LogDelegate handler = (text, color) => { lock (log) log.Add(text); };
        Logging.Log += handler;
        try
        {
            var service = await LoadAsync(ConfigPath);
            Assert.Empty(service.Config.Cars);
        }
        finally
        {
            // Removing the handler in finally keeps a failed assertion from leaving it attached to
            // the static Log event.
            Logging.Log -= handler;
        }
        lock (log)
        {
            Assert.Contains(log, l => l.Contains($"configuration file failed: {ConfigPath}") && l.Contains("Exception"));
            Assert.Contains(log, l => l.Contains("Loading empty configuration"));
        }
    }

    [Fact]
    public void AppSettingsSave_WritesUserSettingsThatANewAppSettingsReadsBack()
    {
        // The settings file lives beside the assembly: keep whatever is there and put it back.
        var path = Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location)!, "SelveVio.Settings.config");
        var backup = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // The protection, login and proxy settings each hold a value containing "secret", so the
        // single DoesNotContain check at the end covers all three.
        var settings = new AppSettings { ServerPort = 6123, Protection = new AppSettings.Signature(null, "stream hint", "stream-secret") };
        settings.LoginCredentials.Username = "operator";
        settings.LoginCredentials.Password = "login-secret";
        settings.Proxy.Username = "proxy-user";
        settings.Proxy.Password = "proxy-secret";
        settings.Network.UseSelectedInterfaces = true;
        settings.Network.RefreshNetworkAdapters();
        // Only loopback adapters are selected, so the result does not depend on the host's other
        // adapters.
        settings.Network.Interfaces.ForEach(i => i.Selected = i.InterfaceType == NetworkInterfaceType.Loopback);
        // Builds the serializer first, so Default is swapped only for the write itself.
        XmlHelper.Serialize(settings, Path.Combine(TempDir, "warmup.config"));

        // Save writes the static AppSettings.Default, so the test swaps its own settings in, and
        // finally restores the original even if a step throws.
        var original = AppSettings.Default;
        string text;
        AppSettings loaded;
        try
        {
            AppSettings.Default = settings;
            AppSettings.Save();
            AppSettings.Default = original;
            text = File.ReadAllText(path);
            loaded = XmlHelper.Deserialize<AppSettings>(path);
        }
        finally
        {
            AppSettings.Default = original;
            if (backup != null) File.WriteAllBytes(path, backup);
            else File.Delete(path);
        }

        // The secrets must not be in the file as plain text, yet the deserialized copy must give
        // them back.
        Assert.DoesNotContain("secret", text);
        Assert.Equal(6123, loaded.ServerPort);
        Assert.Equal(("operator", "login-secret"), (loaded.LoginCredentials.Username, loaded.LoginCredentials.Password));
        Assert.Equal(("proxy-user", "proxy-secret"), (loaded.Proxy.Username, loaded.Proxy.Password));
        Assert.True(loaded.Protection.Enabled);
        Assert.Equal(("stream hint", "stream-secret"), (loaded.Protection.Hint, loaded.Protection.Password));
        // Only loopback interfaces were selected, so every interface that is active after
        // reloading must be a loopback one.
        var active = loaded.Network.Interfaces.Where(i => i.Active).ToArray();
        Assert.NotEmpty(active);
        Assert.All(active, i => Assert.Equal(NetworkInterfaceType.Loopback, i.InterfaceType));
    }

    [Fact]
    public void GrantedSubnets_KeepOnlyIPv4SubnetsInsideAPrivateRange()
    {
        var network = new AppSettings.NetworkSettings { XmlGrantedSubnets = "192.168.1.10/32, 172.0.0.0/11, 10.1.0.0/16, fe80::/10" };

        Assert.Equal("192.168.1.10/32, 10.1.0.0/16", network.XmlGrantedSubnets);
        Assert.True(network.IsGrantedSubnet(IPAddress.Parse("192.168.1.10")));
        // A /32 grants exactly one address, so the neighbouring .11 is refused.
        Assert.False(network.IsGrantedSubnet(IPAddress.Parse("192.168.1.11")));
    }

    [Fact]
    public void DeleteTempFiles_CreatesAMissingTempFolder()
    {
        var settings = new AppSettings { TempFolder = Path.Combine(TempDir, "missing") };
        settings.DeleteTempFiles();
        Assert.True(Directory.Exists(settings.TempFolder));
    }

    [Fact]
    public void ManualProxy_IsBypassedForAListedHost()
    {
        var proxy = new ProxySettings { UseSystemProxy = false, Url = "http://127.0.0.1:3128", BypassLocal = false, Bypass = ["bypassed\\.test"] };

        // A host that matches a Bypass entry gets no proxy (null); any other host gets a proxy
        // that resolves to the configured URL.
        Assert.Null(proxy.GetProxy(new Uri("wss://bypassed.test/api")));
        Assert.Equal(new Uri("http://127.0.0.1:3128"), proxy.GetProxy(new Uri("wss://other.test/api")).GetProxy(new Uri("https://other.test/api")));
    }

    [Fact]
    public void DataStreamPacket_WithProtectionAndCompression_IsReadBack()
    {
        var protection = new AppSettings.Signature(true, "hint", "packet-secret");
        // The 600 bytes come in runs of 50 equal values, which compress well, so the packet ends
        // up smaller than the raw data.
        var data = Enumerable.Range(0, 600).Select(i => (byte)(i / 50)).ToArray();
        using var writer = new DataStreamWriter(protection, compress: true);
        writer.WriteHeader(WDSCommand.WDS_CarDataCompressedEncrypted, 2);
        writer.Write(0xC0FFEEu);
        writer.Write((ushort)7);
        writer.Write("Speed");
        writer.Write(data);

        // The same 6 is passed to the reader below.
        var packet = writer.GetBuffer(6);

        // Bytes 4 to 7 of the packet hold its total length, read here as an Int32 with
        // BitConverter.
        Assert.Equal(packet.Length, BitConverter.ToInt32(packet, 4));
        Assert.True(packet.Length < data.Length);
        // Encryption keeps the text "Speed" from appearing in the packet.
        Assert.Equal(-1, packet.AsSpan().IndexOf("Speed"u8));
        using var reader = new DataStreamReader(packet, protection, 6);
        Assert.Equal(WDSCommand.WDS_CarDataCompressedEncrypted, reader.Header.Cmd);
        Assert.Equal(2, reader.Header.Version);
        reader.Read(out uint serverId);
        reader.Read(out ushort carId);
        reader.Read(out string name);
        Assert.Equal((0xC0FFEEu, (ushort)7, "Speed"), (serverId, carId, name));
        // Asking for up to 1000 bytes returns exactly the 600 that were written.
        Assert.Equal(data, reader.ReadBytes(1000));
    }
}
