/*
 * Defines the contract for a car data source: its service link, id, name and type, a start/stop
 * lifecycle, live packet and byte rates, and the current stream and timestamp. Default members
 * return a fixed memory version and no direct-link source. An extension method chooses which
 * protection signature applies.
 */
namespace SelveVio
{
    using System.Threading.Tasks;


    public interface ICar : System.ICloneable
    {
        Service Service { get; set; }
        ushort Id { get; set; }
        string Name { get; }
        CarType Type { get; }

        bool IsStarted { get; }
        int PacketsPerSecond { get; }
        int BytesPerSecond { get; }
        int SkippedPacketsPerSecond { get; }
        ICarStream CurrentStream { get; }
        tTimestamp CurrentTimestamp { get; }
        AppSettings.Signature Protection { get; set; }
        void Start();
        Task Stop();
        Ixdalin.DFA.DarabFile.MemoryVersion MemoryVersion { get { return Ixdalin.DFA.DarabFile.MemoryVersion.MEMORY_TELEMETRIE; } }
        DirectLink.IDirectLinkDataSource DirectLinkDataSource { get { return null; } }
    }

    internal static class WdsCarExtensions
    {
        /// <summary>
        /// The car's own signature is used only when both the global protection and the car's
        /// protection are enabled; in every other case the global default is returned.
        /// </summary>
        internal static AppSettings.Signature SelectActualProtection(this IWdsCar car)
        {
            if (!AppSettings.Default.Protection.Enabled || !car.Protection.Enabled)
            {
                return AppSettings.Default.Protection;
            }
            return car.Protection;
        }
    }
}
