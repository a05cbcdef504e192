using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using SelveVio.Components;
using SelveVio.Models;

namespace SelveVio;

/// <summary>
/// Starts the Service with the cars configuration that AppSettings names and serves the web UI.
/// </summary>
public static class Program
{
    /// <summary>Raised about once a second on a timer thread; the screens refresh on it.</summary>
    public static event EventHandler TimerElapsed;
    internal static Service Service { get; set; }

    /// <summary>Writes the cars configuration; without noDelay it waits 500 ms for further changes.</summary>
    public static void SaveConfiguration(bool noDelay) => Service?.SaveConfiguration(noDelay);

    public static async Task Main(string[] args)
    {
        Logging.Log += Logging.LogToConsole;
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseStaticWebAssets();
        var services = builder.Services;
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddRazorPages();
        services.AddCascadingAuthenticationState();
        services.AddSingleton<IUserStore<IdentityUser>, MemoryUserStore>();
        services.AddDefaultIdentity<IdentityUser>(options =>
        {
            // The configured login (default admin/password) is taken as it is.
            options.Password.RequireDigit = options.Password.RequireLowercase = false;
            options.Password.RequireUppercase = options.Password.RequireNonAlphanumeric = false;
            options.Password.RequiredLength = 1;
        });
        services.Configure<MvcOptions>(options => options.ModelMetadataDetailsProviders.Add(new LoginNameMetadataProvider()));
        services.AddSingleton(Service = new Service());
        services.AddSingleton<SelveVioModel>();
        services.AddSingleton<CarDataRateProvider>();
        services.AddSingleton<ConnectivityTestProvider>();

        var app = builder.Build();
        app.UseStaticFiles();
        // bootstrap, bootstrap-icons, open-iconic and chart.js from npm (npm ci in this folder)
        var nodeModules = Path.Combine(app.Environment.ContentRootPath, "node_modules");
        if (Directory.Exists(nodeModules))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(nodeModules), RequestPath = "/lib" });
        else
            Logging.Write($"{nodeModules} is missing (npm ci): the pages will lack their styles and charts", ConsoleColor.Yellow);
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        app.MapRazorPages();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

        // The users live in memory, seeded from the settings; ConfigureLogin changes them.
        using (var scope = app.Services.CreateScope())
        {
            var credentials = AppSettings.Default.LoginCredentials;
            await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>()
                .CreateAsync(new IdentityUser(credentials.Username) { EmailConfirmed = true }, credentials.Password);
        }

        // Created now, so that the UI log holds the start's own messages and the rates are sampled.
        app.Services.GetRequiredService<SelveVioModel>();
        app.Services.GetRequiredService<CarDataRateProvider>();
        app.Services.GetRequiredService<ConnectivityTestProvider>();

        await Service.LoadConfiguration(AppSettings.Default.ConfigurationFilePath);
        Service.Start();
        app.Lifetime.ApplicationStopping.Register(Service.Stop);
        using var timer = new Timer(_ => TimerElapsed?.Invoke(null, EventArgs.Empty), null, 1000, 1000);
        await app.RunAsync();
    }
}
