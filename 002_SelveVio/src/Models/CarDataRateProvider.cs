/*
 * Once a second, records every configured car's data rate into a bounded history per car and
 * raises DataUpdated, and readers fetch scaled, front-padded windows of that history. Sample and
 * GetValues use Samples only under one lock, shared between the timer thread and the UI readers.
 */
using System.Collections.Specialized;

namespace SelveVio.Models
{
    /// <summary>
    /// Keeps each configured car's received bytes per second, sampled on Program.TimerElapsed (null while
    /// the car is stopped), for the data-rate chart.
    /// </summary>
    public class CarDataRateProvider
    {
        /// <summary>
        /// 301 samples at one per timer tick cover 300 intervals plus the newest point;
        /// ConnectivityTestProvider uses the same bound.
        /// </summary>
        internal const int MaxSamples = 301;
        private readonly Service Service;
        private readonly Dictionary<ICar, List<double?>> Samples = [];

        public IEnumerable<ICar> Cars => Service.Config.CarsSafe;
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add => Service.Config.Cars.CollectionChanged += value;
            remove => Service.Config.Cars.CollectionChanged -= value;
        }
        public event EventHandler DataUpdated;

        public CarDataRateProvider(Service service)
        {
            Service = service;
            Program.TimerElapsed += (s, e) => Sample();
        }

        internal void Sample()
        {
            var cars = Service.Config.CarsSafe;
            lock (Samples)
            {
                // Drops the histories of cars no longer configured, so a car that is removed and
                // added again starts empty.
                foreach (var car in Samples.Keys.Except(cars).ToArray())
                    Samples.Remove(car);
                foreach (var car in cars)
                {
                    if (!Samples.TryGetValue(car, out var values))
                        Samples[car] = values = [];
                    // A stopped car records null, which shows as a gap rather than a zero.
                    values.Add(car.IsStarted ? car.BytesPerSecond : null);
                    if (values.Count > MaxSamples)
                        values.RemoveAt(0);
                }
            }
            DataUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The newest count samples times scale, oldest first, padded with null at the front.</summary>
        public List<double?> GetValues(ICar car, int count, double scale)
        {
            lock (Samples)
            {
                var values = Samples.TryGetValue(car, out var list) ? list.TakeLast(count).Select(v => v * scale).ToList() : [];
                // Example: count 5 with 3 stored samples inserts 2 nulls, giving [null, null, s1,
                // s2, s3]; a car with no history gets count nulls.
                values.InsertRange(0, Enumerable.Repeat((double?)null, count - values.Count));
                return values;
            }
        }
    }
}
