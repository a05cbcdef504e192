/*
 * Provides the application name and version, plus shortcuts to the telemetry and proxy settings.
 * The static constructor reads the version from the assembly once, on first access to the class.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveVio
{
    public static class Global
    {
        static Global()
        {
            // Takes the first three numbers of the assembly version from the assembly's full name
            // and parses each as uint.
            var version = System.Text.RegularExpressions.Regex.Match(typeof(Global).Assembly.FullName, @"Version=(?<Version>\d*.\d*.\d*)").Groups["Version"].Value.Split('.').Select(v => uint.Parse(v)).ToArray();
            // Packs major, minor and build into the three high bytes and leaves the low byte zero.
            // For example, 2.5.13 gives 0x02050D00, and the next line formats it as "2.05.013".
            AppVersion = (version[0] << 24) | (version[1] << 16) | (version[2] << 8);
            AppVersionString = $"{version[0]}.{version[1]:00}.{version[2]:000}";
        }

        public static string AppName { get { return "SelveVio.Net"; } }
        public static uint AppVersion { get; private set; }
        public static string AppVersionString { get; private set; }
        public static SelveVio.Settings.TelemetrySettings Telemetry { get { return AppSettings.Factory.Telemetry; } }
        public static SelveVio.Settings.ProxySettings Proxy { get { return AppSettings.Default.Proxy; } }
    }
}
