/*
 * Tests the DirectLink WebSocket client and the service against a DirectLinkCloudStandIn, which
 * each test instance creates and Dispose shuts down. Messages are queued or sent per token, and
 * every test uses a new random token so connections don't mix. The tests cover receiving car
 * descriptions and reconnecting after an abort, a token that is already in use, and the service
 * adding, saving, decoding and removing the cars that appear on a connection. Waiting is done by
 * polling through WaitFor from TelemetryTests.
 */
using System.Net.WebSockets;
using Ixdalin.Tools;
using System.Text;
using SelveVio.DirectLink;
using SelveVio.DirectLink.LTE65;
using SelveVio.DirectLink.TELLEZA;
using SelveVio.TELLEZA;
using SelveVio.Telemetry;
using Stubs;
using Xunit;
using static SelveVio.Tests.TelemetryTests;

namespace SelveVio.Tests
{
    /// <summary>
    /// Tests in the Telemetry collection don't run in parallel with each other.
    /// </summary>
    [Collection("Telemetry")]
    public class DirectLinkTests : IDisposable
    {
        readonly DirectLinkCloudStandIn Cloud = new();
        readonly string Token = "token" + Guid.NewGuid().ToString("N");

        public void Dispose() => Cloud.Dispose();

        [Fact]
        public void ClientConnectsFillsCarDictionaryAndReconnects()
        {
            // Both messages are queued before the client starts, so they reach it once it
            // connects: one LTE65 car with an INI and one TELLEZA car with a DCP config stored for
            // 0x1234.
            Cloud.AddMessages(Token, DirectLinkCloudStandIn.IniFileTransfer("L1", Ini), DirectLinkCloudStandIn.TELLEZADcpConfig("T1", 0x1234, [1, 2, 3]));
            var client = WebSocketClient.Start(Cloud.Url, Token);
            // AddRef holds the client during the test, and ReleaseRef in finally lets it go even
            // when an assertion fails.
            client.AddRef();
            try
            {
                Assert.True(WaitFor(() => client.State == WebSocketClient.eState.Connected && client.CarDictionary.Count == 2));
                Assert.Equal(Encoding.ASCII.GetBytes(Ini), client.CarDictionary.OfType<LTE65CarInfo>().Single(c => c.Name == "L1").IniFileContent);
                Assert.Equal(new byte[] { 1, 2, 3 }, client.CarDictionary.OfType<TELLEZACarInfo>().Single(c => c.Name == "T1").GetDcpConfig(0x1234));

                // Aborting the connection on the server side must take the client to Disconnected;
                // the client then reconnects by itself within 8 seconds, and the cloud counts two
                // connections.
                Cloud.Abort(Token);
                Assert.True(WaitFor(() => client.State == WebSocketClient.eState.Disconnected, 3000));
                Assert.True(WaitFor(() => client.State == WebSocketClient.eState.Connected, 8000));
                Assert.Equal(2, Cloud.ConnectCount);
            }
            finally { client.ReleaseRef(); }
        }

        [Fact]
        public void SecondConnectionWithTheSameTokenShowsTokenInUse()
        {
            using var other = new ClientWebSocket();
            // A plain ClientWebSocket takes the token first, so the client started next finds it
            // in use.
            other.ConnectAsync(new Uri($"{Cloud.Url}/api/{Token}/client_connect"), default).Wait(3000);
            Assert.True(WaitFor(() => Cloud.IsConnected(Token)));
            var client = WebSocketClient.Start(Cloud.Url, Token);
            client.AddRef();
            try { Assert.True(WaitFor(() => client.State == WebSocketClient.eState.TokenInUse)); }
            finally { client.ReleaseRef(); }
        }

        [Fact]
        public void ServiceAddsNewCarsSavesThemDecodesTheirDataAndRemovesCarsThatLeave()
        {
            var service = new Service();
            var folder = Directory.CreateTempSubdirectory("directlink").FullName;
            var configFile = Path.Combine(folder, "SelveVio.config");
            service.LoadConfiguration(configFile).Wait(10000);
            try
            {
                using var car = new CarStandIn(Ini, 0x1234, 1, 0);
                Cloud.AddMessages(Token, DirectLinkCloudStandIn.IniFileTransfer("A", Ini));
                // Only car A is configured here, so cars B and T must be added by the service from
                // messages on the same token.
                var carA = service.Config.AddCar(new FM40Car { Name = "A", ProjectKey = "1234", XmlDataSources = [new DataSourceWebSocket { Region = Cloud.Url, Token = Token, Name = "A" }] });
                carA.Start();
                Assert.True(WaitFor(() => carA.IniFileContent?.Length > 0));

                Cloud.SendAsync(Token, DirectLinkCloudStandIn.IniFileTransfer("B", Ini)).Wait();
                Cloud.SendAsync(Token, DirectLinkCloudStandIn.TELLEZADcpConfig("T", 0x42, [1])).Wait();
                var values = new Dictionary<string, double> { ["speed"] = 55.5, ["rpm"] = 4000, ["lapno"] = 1 };
                for (uint i = 0; i < 5; i++)
                    Cloud.SendAsync(Token, DirectLinkCloudStandIn.TelemetryStreamingData("A", car.BuildFrame(100 + i * 10, 0, values))).Wait();

                Assert.True(WaitFor(() => FindChannel(carA, "speed", out _) != null && Value(carA, "speed") == 55.5 && Value(carA, "rpm") == 4000));
                FM40Car carB = null;
                // carB is assigned inside the predicate, so when the wait ends it holds the car
                // that was found.
                Assert.True(WaitFor(() => (carB = service.Config.Cars.OfType<FM40Car>().FirstOrDefault(c => c.Name == "B")) != null));
                Assert.Equal(Token, ((DataSourceWebSocket)carB.XmlDataSources.Single()).Token);
                Assert.True(WaitFor(() => service.Config.Cars.OfType<TELLEZACar>().Any(c => c.DirectLinkName == "T" && c.DirectLinkToken == Token)));

                // The cars the service added are saved with their connection.
                ServiceConfig saved = null;
                // (a file read while it is being written throws and is read again)
                Assert.True(WaitFor(() => { try { return (saved = XmlHelper.Deserialize<ServiceConfig>(configFile)).Cars.Count == 3; } catch { return false; } }, 3000));
                var savedB = (DataSourceWebSocket)saved.Cars.OfType<FM40Car>().Single(c => c.Name == "B").XmlDataSources.Single();
                Assert.Equal((Cloud.Url, Token), (savedB.Region, savedB.Token));
                Assert.Contains(saved.Cars.OfType<TELLEZACar>(), c => c.DirectLinkName == "T" && c.DirectLinkRegion == Cloud.Url && c.DirectLinkToken == Token);

                // Car B takes its project key from the INI it received, and its data is decoded.
                carB.Start();
                Assert.Equal("1234", carB.ProjectKey);
                Cloud.SendAsync(Token, DirectLinkCloudStandIn.TelemetryStreamingData("B", car.BuildFrame(200, 0, values))).Wait();
                Assert.True(WaitFor(() => FindChannel(carB, "speed", out _) != null && Value(carB, "speed") == 55.5));

                // Car B leaves the connection as an LTE65 (it comes back as a TELLEZA car).
                Cloud.SendAsync(Token, DirectLinkCloudStandIn.TELLEZAStreamData("B", [0])).Wait();
                // After 500 ms car B must still be listed, so its removal is not immediate; the
                // wait that follows expects it to be gone within 3 seconds.
                Thread.Sleep(500);
                Assert.Contains(carB, service.Config.Cars);
                Assert.True(WaitFor(() => !service.Config.Cars.Contains(carB), 3000));
            }
            finally
            {
                // Every car is removed, including those the service added, before the folder is
                // deleted.
                foreach (var c in service.Config.Cars.ToArray())
                    service.Config.RemoveCar(c);
                Directory.Delete(folder, true);
            }
        }
    }
}
