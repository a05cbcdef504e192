/*
 * Renders the web UI's pages and dialogs with bUnit against a real Service and SelveVioModel,
 * registered as singletons. Each test drives forms through Change, Click and Submit. It then
 * checks the model's cars, the car objects, the saved config and settings files, or the rendered
 * markup. WaitForAssertion covers updates that arrive on other threads. Tests that change the
 * process-wide AppSettings.Default or the static ClientHost list put them back in finally blocks.
 * The "AppSettings file" collection groups this class with other tests that use that file.
 */
using System.Net;
using Bunit;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using SelveVio.Components.Pages;
using SelveVio.Components.Pages.CarSettings;
using SelveVio.Components.Pages.Settings;
using SelveVio.Components.Shared;
using SelveVio.Models;
using SelveVio.Sessions;
using SelveVio.TELLEZA;
using SelveVio.Telemetry;
using Stubs;
using Xunit;

namespace SelveVio.Tests;

/// <summary>The web UI's screens, rendered through bUnit with the real Service and model.</summary>
[Collection("AppSettings file")]
public class UiTests : BunitContext
{
    /// <summary>
    /// One Service per test, shared by the model, the rate provider and the rendered components
    /// through DI.
    /// </summary>
    private readonly Service Service = new();
    private readonly SelveVioModel Model;
    private readonly string TempDir = Directory.CreateTempSubdirectory("ui").FullName;

    public UiTests()
    {
        Model = new SelveVioModel(Service);
        Services.AddSingleton(Service);
        Services.AddSingleton(Model);
        // CarDataRateProvider is built on the same Service, so pages that show rates see the
        // test's cars.
        Services.AddSingleton(new CarDataRateProvider(Service));
        Services.AddDataProtection();
        Services.AddScoped<ProtectedSessionStorage>();
        // In Loose mode, JavaScript calls without a setup return default values instead of failing
        // the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Authorizes the rendered pages as a signed-in "admin" user.
        AddAuthorization().SetAuthorized("admin");
    }

    protected override void Dispose(bool disposing)
    {
        // The bUnit context is disposed first, then the temp directory with any files the tests
        // wrote.
        base.Dispose(disposing);
        Directory.Delete(TempDir, true);
    }

    [Fact]
    public void Dashboard_ShowsCarsRatesAndLog()
    {
        Model.Config.AddCar(new FM40Car { Name = "UiCar" });
        // Logging.Write runs after the render, so the wait below retries for up to 5 s until the
        // log line appears in the re-rendered markup.
        var cut = Render<SelveVio.Pages.Monitor>();
        Logging.Write("UiTest log line");

        cut.WaitForAssertion(() => Assert.Contains("UiTest log line", cut.Markup), TimeSpan.FromSeconds(5));
        // An FM40Car is listed with the "(LTE65)" label after its name.
        Assert.Contains("UiCar (LTE65)", cut.Find(".card").TextContent);
        Assert.Contains("Client Sessions", cut.Markup);
        Assert.Contains("Data Rate Graph", cut.Markup);
    }

    [Fact]
    public async Task Configure_AddsEditsAndDeletesAStream_AndTheFileFollows()
    {
        var file = Path.Combine(TempDir, "cars.config");
        // Loading from a path in the temp directory makes the Configure page save its changes to
        // this file.
        await Service.LoadConfiguration(file);
        Program.Service = Service;
        var cut = Render<Configure>();

        // The new stream is created from the "External Telemetry" menu entry, and submitting it
        // writes the file.
        cut.FindAll("a.dropdown-item").Single(a => a.TextContent == "External Telemetry").Click();
        cut.Find("#name").Change("ExtUi1");
        cut.Find("#listenOnPort").Change("20001");
        cut.Find("form.modal-dialog").Submit();
        Assert.Contains("ExtUi1", File.ReadAllText(file));

        // The cog button opens the same dialog for editing. After the rename, only one car remains
        // and the old name is gone from the file.
        cut.Find("button.oi-cog").Click();
        cut.Find("#name").Change("ExtUi2");
        cut.Find("form.modal-dialog").Submit();
        Assert.Single(Model.Config.CarsSafe);
        Assert.Contains("ExtUi2", File.ReadAllText(file));
        Assert.DoesNotContain("ExtUi1", File.ReadAllText(file));

        // The trash button removes the car from the model and from the saved file.
        cut.Find("button.oi-trash").Click();
        Assert.Empty(Model.Config.CarsSafe);
        Assert.DoesNotContain("ExtUi2", File.ReadAllText(file));
    }

    [Fact]
    public void DeleteButton_IsHiddenWhenNotVisible()
    {
        var cut = Render<DeleteButton>(p => p.Add(b => b.Visible, false));
        // An invisible button is still rendered but carries the d-none class.
        Assert.Contains("d-none", cut.Find("button.oi-trash").ClassList);
    }

    [Fact]
    public async Task FileExport_WritesTheRecordingToTheGivenFile()
    {
        // ServerPortTests.AddExtCar supplies the car, the DCP JSON and the sample helper.
        var car = ServerPortTests.AddExtCar(Service, "UiExport");
        var file = Path.Combine(TempDir, "ui.bmsbin");
        car.Start();
        try
        {
            using var sender = new ExtSender(car.ListenOnPort, false);
            sender.SendDcpConfig(ServerPortTests.DcpJson);
            ServerPortTests.WaitFor(() => ((ICar)car).CurrentStream != null);
            for (uint i = 0; i < 20; i++)
                sender.SendSampleGroup(0, ServerPortTests.Sample(i * 100, (ushort)(100 + i), 1));
            ServerPortTests.WaitFor(() => ((ICar)car).CurrentStream.CanExport);
            var cut = Render<FileExportDlg>(p => p.Add(d => d.Car, car));

            cut.Find("#fileName").Change(file);
            cut.Find("form.modal-dialog").Submit();

            // Export runs in the background, so the test waits up to 10 s for the completion
            // message.
            cut.WaitForAssertion(() => Assert.Contains("Export has completed.", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.True(new FileInfo(file).Length > 0);
        }
        finally
        {
            // Stopping in finally frees the car's port even when an assertion fails.
            await car.Stop();
        }
    }

    [Fact]
    public void ClientMonitor_ListsClientHosts()
    {
        var cut = Render<SelveVio.Pages.ClientMonitor>();
        // ClientHost.Seen adds the host to the static ClientHosts list, which the page renders.
        var host = ClientHost.Seen(new tClientInfo { ClientName = "UiTestHost", AppName = "WinDarab" }, new IPEndPoint(IPAddress.Loopback, 6001), true);
        try
        {
            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), row => row.TextContent.Contains("UiTestHost") && row.TextContent.Contains("WinDarab")), TimeSpan.FromSeconds(5));
        }
        finally
        {
            // The host is removed under the same lock on the static list, so it does not stay
            // around for other tests.
            lock (ClientHost.ClientHosts)
                ClientHost.ClientHosts.Remove(host);
        }
    }

    [Fact]
    public void WinTaxDialog_AddsTheCar()
    {
        var cut = Render<WinTaxCarSettings>(p => p.Add(d => d.Car, new SelveVio.ExternalTelemetry.WinTax.WinTaxCar()));
        // The inputs are picked by index. The assert below shows that index 0 is the name and
        // index 2 the multicast port.
        cut.FindAll("input.form-control")[0].Change("WinTaxUi");
        cut.FindAll("input.form-control")[2].Change("20005");
        cut.Find("form.modal-dialog").Submit();

        // Submitting a new car adds it to the model, so exactly one WinTaxCar is expected.
        var car = Assert.IsType<SelveVio.ExternalTelemetry.WinTax.WinTaxCar>(Assert.Single(Model.Config.CarsSafe));
        Assert.Equal(("WinTaxUi", 20005), (car.Name, car.MCastPort));
    }

    [Fact]
    public void Lte65Dialog_SavesANewUdpProxyWithItsPort()
    {
        var cut = Render<FM40CarSettings>(p => p.Add(d => d.Car, new FM40Car()));
        cut.Find("#carName").Change("ProxyUi");
        // Choosing "UDP Proxy" shows the #udpPort and #forwardTo fields.
        cut.FindAll("a.dropdown-item").Single(a => a.TextContent == "UDP Proxy").Click();
        cut.Find("#udpPort").Change("20503");
        cut.Find("#forwardTo").Change("127.0.0.1:20504");
        cut.Find("form.modal-dialog").Submit();

        var car = Assert.IsType<FM40Car>(Assert.Single(Model.Config.CarsSafe));
        // The proxy must be saved with a single UDP data source that uses the port entered.
        Assert.Equal(20503, Assert.IsType<DataSourceUdp>(Assert.Single(car.XmlDataSources)).Port);
    }

    [Fact]
    public void Lte65Dialog_OpensAWebsocketCarThatWasAProxy_WithTheIniCheckbox()
    {
        // A car with a WebSocket source first and a UDP source second must still open with the
        // #AutoIniEnabled checkbox.
        var car = new FM40Car { Name = "WsUi", XmlDataSources = [new DataSourceWebSocket { Region = "ws://127.0.0.1:9", Token = "t", Name = "WsUi" }, new DataSourceUdp { Port = 20505 }] };
        var cut = Render<FM40CarSettings>(p => p.Add(d => d.Car, car));
        Assert.NotNull(cut.Find("#AutoIniEnabled"));
    }

    [Fact]
    public void LoggingStreamDialog_CancelLeavesTheCarUntouched()
    {
        var car = Model.Config.AddCar(new TELLEZACar { Name = "LogUi", ListenOnIP = "127.0.0.1", ListenOnPort = 20506, DistSources = { new DistSource { DistSourceKind = DistSourceKind.Speed, Name = "vCar" } } });
        var cut = Render<TELLEZACarSettings>(p => p.Add(d => d.Car, car));
        cut.Find("#listenOnIP").Change("127.0.0.9");
        cut.Find("table input").Change("vWheel");
        cut.FindAll("button").Single(b => b.TextContent == "Cancel").Click();

        // Cancel must leave both the listen IP and the distance source name as they were before
        // the edits.
        Assert.Equal("127.0.0.1", car.ListenOnIP);
        Assert.Equal("vCar", Assert.Single(car.DistSources).Name);
    }

    [Fact]
    public void CarDialogs_SaveTheCarsOwnProtection()
    {
        // Global protection off: an untouched ExT car keeps its own protection.
        var extCar = Model.Config.AddCar(new SelveVio.ExternalTelemetry.Car { Name = "ExtProt", ListenOnPort = 20507, Protection = new AppSettings.Signature(true, "chint", "cpw") });
        // Submitting the dialog without changes must keep the ExT car's own enabled protection.
        Render<ExTCarSettings>(p => p.Add(d => d.Car, extCar)).Find("form.modal-dialog").Submit();
        Assert.True(extCar.Protection.Enabled);

        // Global protection on: a logging stream saves the protection entered.
        AppSettings.Default.Protection = new AppSettings.Signature(true, "ghint", "gpw");
        try
        {
            var car = Model.Config.AddCar(new TELLEZACar { Name = "LogProt", ListenOnPort = 20508 });
            var cut = Render<TELLEZACarSettings>(p => p.Add(d => d.Car, car));
            // With global protection on, the dialog's protection fields are enabled and filled
            // here. After Submit, the car must hold this hint and password.
            cut.Find("#btnEnableProtection").Change(true);
            cut.Find("#edSignatureHint").Change("thint");
            cut.Find("#edSignaturePwd").Change("tpw");
            cut.Find("form.modal-dialog").Submit();
            Assert.Equal(("thint", "tpw"), (car.Protection.Hint, car.Protection.Password));
        }
        finally
        {
            // Global protection is reset in finally, so it does not stay on for other tests.
            AppSettings.Default.Protection = AppSettings.Signature.Empty;
        }
    }

    [Fact]
    public async Task Settings_PageFormsSave_AndTheLoginChangeTakesEffect()
    {
        // A memory user store and a policy without digit, uppercase or symbol rules let "secret2"
        // pass. Identity's default minimum length of 6 still rejects "abc".
        Services.AddSingleton<IUserStore<IdentityUser>, MemoryUserStore>();
        Services.AddIdentityCore<IdentityUser>(o => o.Password.RequireDigit = o.Password.RequireUppercase = o.Password.RequireNonAlphanumeric = false);
        var users = Services.GetRequiredService<UserManager<IdentityUser>>();
        var credentials = AppSettings.Default.LoginCredentials;
        var (name, password) = (credentials.Username, credentials.Password);
        // ConfigureLogin saves the settings file beside the assembly: keep whatever is there and put it back.
        var path = Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "SelveVio.Settings.config");
        // The settings file is backed up, or deleted afterwards if there was none, because the
        // page saves it.
        var backup = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // Creates the current login's user so the page can replace it.
        await users.CreateAsync(new IdentityUser(name), password);
        try
        {
            var cut = Render<SettingsPage>();
            cut.Find("#ProxyUrl").Change("http://127.0.0.1:3128");
            cut.FindComponent<ConfigureProxy>().Find("form").Submit();
            Assert.Contains("http://127.0.0.1:3128", File.ReadAllText(path));
            cut.Find("#adminUsername").Change("uiadmin");
            cut.Find("#adminPassword").Change("secret2");
            cut.FindComponent<ConfigureLogin>().Find("form").Submit();

            var user = await users.FindByNameAsync("uiadmin");
            Assert.True(await users.CheckPasswordAsync(user, "secret2"));
            // Changing the login to a new name must remove the previous user.
            Assert.Null(await users.FindByNameAsync(name));
            // A new user or a new password that the password policy rejects keeps the current login.
            foreach (var newName in new[] { "uiadmin2", "uiadmin" })
            {
                cut.Find("#adminUsername").Change(newName);
                cut.Find("#adminPassword").Change("abc");
                cut.FindComponent<ConfigureLogin>().Find("form").Submit();
                Assert.True(await users.CheckPasswordAsync(await users.FindByNameAsync("uiadmin"), "secret2"));
                Assert.Equal(("uiadmin", "secret2"), (credentials.Username, credentials.Password));
            }

            var signature = cut.FindComponent<Signature>();
            signature.Find("#btnEnableProtection").Change(true);
            signature.Find("#edSignatureHint").Change("hint1");
            signature.Find("#edSignaturePwd").Change("pw1");
            // The first Submit saves hint1. Then hint2 is both typed and changed before the second
            // Submit, and the file must hold hint2.
            signature.Find("form").Submit();
            signature.Find("#edSignatureHint").Input("hint2");
            signature.Find("#edSignatureHint").Change("hint2");
            signature.Find("form").Submit();
            Assert.Contains("Hint=\"hint2\"", File.ReadAllText(path));
        }
        finally
        {
            // Restores protection, credentials, proxy URL and the settings file, which are all
            // shared by the process and the disk.
            AppSettings.Default.Protection = AppSettings.Signature.Empty;
            (credentials.Username, credentials.Password) = (name, password);
            AppSettings.Default.Proxy.Url = "";
            if (backup != null) File.WriteAllBytes(path, backup);
            else File.Delete(path);
        }
    }

    [Fact]
    public async Task InternetStatus_ShowsTheRoundTripOfTheConfiguredHost()
    {
        var provider = new ConnectivityTestProvider();
        Services.AddSingleton(provider);
        // Records the chart updates. The matcher accepts every argument list.
        var update = JSInterop.SetupVoid("blazorBootstrapChart.update", _ => true);
        AppSettings.Default.ConnectivityTestHost = "127.0.0.1";
        var cut = Render<InternetStatus>();

        // Runs one connectivity test against the local host set above.
        await provider.TestAsync();

        Assert.True(provider.InternetOk);
        // The third argument is the chart JSON. Its data array must be empty points (null) ending
        // with a numeric round trip.
        Assert.Matches("\"data\":\\[null(,null)*,\\d+\\]", (string)update.Invocations.Last().Arguments[2]);
        // The green color marks a working connection.
        Assert.Contains("#00FF00", cut.Markup);
    }
}
