using System.Net.NetworkInformation;

namespace SelveVio.Models
{
    /// <summary>
    /// Pings AppSettings.ConnectivityTestHost on Program.TimerElapsed and keeps the round trip times
    /// (null when unanswered) for the connectivity status in the layout.
    /// </summary>
    public class ConnectivityTestProvider
    {
        private readonly List<double?> RoundTripTimes = [];
        private int Running;

        public bool InternetOk { get; private set; }
        public event EventHandler DataChanged;

        public ConnectivityTestProvider()
        {
            Program.TimerElapsed += (s, e) => _ = TestAsync();
        }

        internal async Task TestAsync()
        {
            // One ping at a time; a tick during a running ping is skipped.
            if (Interlocked.Exchange(ref Running, 1) == 1) return;
            double? roundTripTime = null;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(AppSettings.Default.ConnectivityTestHost, 1000);
                if (reply.Status == IPStatus.Success) roundTripTime = reply.RoundtripTime;
            }
            catch (Exception)
            {
            }
            finally
            {
                Running = 0;
            }
            lock (RoundTripTimes)
            {
                RoundTripTimes.Add(roundTripTime);
                if (RoundTripTimes.Count > CarDataRateProvider.MaxSamples)
                    RoundTripTimes.RemoveAt(0);
            }
            InternetOk = roundTripTime.HasValue;
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The newest count round trip times in ms, oldest first, padded with null at the front.</summary>
        public List<double?> GetRoundTripTimes(int count)
        {
            lock (RoundTripTimes)
            {
                var values = RoundTripTimes.TakeLast(count).ToList();
                values.InsertRange(0, Enumerable.Repeat((double?)null, count - values.Count));
                return values;
            }
        }
    }
}
