/*
 * Sends stream bytes as UDP datagrams to each destination in the car's ForwardTo setting, given as
 * comma-separated host:port entries. Each entry is resolved to an IPv4 endpoint once, when the
 * analyzer is built. A background loop owns one ephemeral-port socket at a time: it publishes the
 * socket under lock(this), receives and discards replies, and replaces the socket after an error.
 * AppendBytes sends through that shared socket under the same lock. Dispose cancels the loop and
 * waits for it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelveVio.DirectLink;

namespace SelveVio.Telemetry
{
    class UdpProxyAnalyzer : IStreamAnalyzer
    {
        /// <summary>
        /// Holds one destination entry. A parse failure is stored in ParseException instead of
        /// being thrown, and Endpoint stays null when the host has no IPv4 address.
        /// </summary>
        public struct sDestination
        {
            public readonly string? Destination;
            public readonly IPEndPoint? Endpoint;
            public readonly Exception? ParseException;

            public sDestination(string destination)
            {
                Endpoint = null;
                ParseException = null;
                Destination = destination;
                try
                {
                    var match = RegExHostPort.Match(Destination);
                    if (!match.Success)
                        throw new FormatException("Invalid destination format: " + Destination);

                    var hostname = match.Groups["hostname"].Value;
                    // A port that fits the five-digit pattern can still be out of range: "h:99999"
                    // parses here, but the IPEndPoint constructor then throws, and the exception
                    // ends up in ParseException.
                    var port = int.Parse(match.Groups["port"].Value);

                    // Catch exceptions here, since a wrong input should be simply be ignored
                    var address = Dns.GetHostAddresses(hostname).FirstOrDefault(addr => (addr.AddressFamily == AddressFamily.InterNetwork));
                    if (address != null)
                        Endpoint = new IPEndPoint(address, port);
                }
                catch (Exception e)
                {
                    ParseException = e;
                }
            }

            public static sDestination[] Parse(string destinations, string carName)
            {
                return destinations.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                   .Select(d => new sDestination(d))
                                   .Where(d => {
                                       // With an empty carName every entry is kept, unresolved
                                       // ones included, and nothing is logged; otherwise only
                                       // entries with an endpoint are kept.
                                       if (CommonExtensions.IsEmpty(carName))
                                           return true;
                                       if (d.ParseException != null)
                                           System.Logging.Write($"UDP Proxy {carName} - Invalid destination '{d.Destination}': {d.ParseException.Message}");
                                       return d.Endpoint != null;
                                   })
                                   .ToArray();
            }

            private static Regex RegExHostPort = new Regex(@"^(?<hostname>[^:]*):(?<port>\d{1,5})$");
        };

        private CarImpl CarImpl;
        private UdpClient? UdpClient;
        private CancellationTokenSource CancelSource = new CancellationTokenSource();
        private Task ReceiveTask;
        private sDestination[] Destinations;

        public UdpProxyAnalyzer(CarImpl carImpl)
        {
            CarImpl = carImpl;
            Destinations = sDestination.Parse(CarImpl.ForwardTo, CarImpl.Name);
            // With no destinations no loop starts; AppendBytes then loops over an empty array and
            // sends nothing.
            if (Destinations.Length == 0)
                System.Logging.Write($"UDP Proxy {CarImpl.Name} - No valid UDP destinations found: {CarImpl.IniFolder}");
            else
                ReceiveTask = ReceiveLoop(CancelSource.Token);
        }

        public void Dispose()
        {
            CancelSource.Cancel();
            ReceiveTask?.Wait();
        }

        private async Task ReceiveLoop(CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                // Port 0 lets the system choose the local port. The socket is disposed at the end
                // of each pass, after the finally block has cleared the field.
                using var udpClient = new UdpClient(0);
                try
                {
                    udpClient.IgnoreConnectionReset();

                    lock (this)
                        UdpClient = udpClient;

                    while (!cancelToken.IsCancellationRequested)
                    {
                        await udpClient.ReceiveAsync(cancelToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation goes back to the outer while, whose check then ends the loop.
                    continue;
                }
                catch (Exception e)
                {
                    System.Logging.Write(e);
                }
                finally
                {
                    // The field is cleared under the lock before disposal, so AppendBytes, which
                    // sends under the same lock, never uses a socket the loop has released.
                    lock (this)
                        UdpClient = null;
                }
            }
        }

        // this function is only defined for an emty interface reason, because we get appended bytes via NetServer's thread
        void IStreamAnalyzer.Reset() { }

        public void AppendBytes(Span<byte> bytes)
        {
            try
            {
                // One array copy serves all destinations, since UdpClient.Send takes a byte array.
                var data = bytes.ToArray();
                lock (this)
                {
                    foreach (var destination in Destinations)
                        UdpClient.Send(data, data.Length, destination.Endpoint);
                }
            }
            catch (Exception e)
            {
                // A send attempted while no socket is installed fails on the null field and is not
                // logged, so those bytes are dropped silently.
                if (UdpClient != null)
                    System.Logging.Write(e);
            }
        }
    }
}
