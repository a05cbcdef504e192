/*
 * Charts each car's data rate in KB/s as a line over a sliding window of 61 or 301 one-second
 * samples. Setup builds the axis labels and chart options, creates a dataset for every car the
 * provider already has, and subscribes to the provider's collection and data events. After the
 * first render, the saved time range is restored from protected session storage and the chart is
 * initialized. Each car maps to a CarDataRate that pairs a palette color with its dataset, and the
 * event handlers lock that map while changing it. Changes end in Refresh, which pushes chartData
 * to the chart.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System.Collections.Specialized;
using SelveVio.Components.Shared;
using SelveVio.Models;

namespace SelveVio.Components.Pages.Monitor
{
    public partial class MonitorDataRate : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplies the cars, each car's window of past values, and the events this component
        /// follows.
        /// </summary>
        [Inject] private SelveVio.Models.CarDataRateProvider DataRateProvider { get; set; } = null!;
        [Inject] private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; } = null!;

        private CollapsibleCard CollapsibleCard = default!;
        private EditForm EditForm = default!;
        private LineChart lineChart = default!;

        /// <summary>
        /// Adds an integer Animation property to the library's line chart options; OnInitialized
        /// sets it to 0.
        /// </summary>
        public class MyLineChartOptions : LineChartOptions
        {
            public int Animation { get; set; }
        }

        private MyLineChartOptions lineChartOptions = new MyLineChartOptions();
        private ChartData chartData = new ChartData();

        /// <summary>
        /// Visible is the inverse of the dataset's Hidden flag, so flipping it shows or hides that
        /// car's line. Color is kept so new cars can be given the palette colors used least.
        /// </summary>
        private class CarDataRate(string color, LineChartDataset dataSet)
        {
            public string Color = color;
            public LineChartDataset DataSet = dataSet;
            public bool Visible { get => !DataSet.Hidden; set => DataSet.Hidden = !value; }
        }

        /// <summary>
        /// Keyed by car, and also the lock object shared by the handlers that change datasets.
        /// </summary>
        private Dictionary<ICar, CarDataRate> CarDataRates = [];

        /// <summary>
        /// The window is 61 samples, for seconds -60 through "now". 301 gives the five-minute
        /// window.
        /// </summary>
        private int TimeRangeSeconds = 61;

        /// <summary>
        /// MinValue lets the first OnTimer call take a sample at once.
        /// </summary>
        private DateTime LastSampleTimeUtc = DateTime.MinValue;

        protected override void OnInitialized()
        {
            // The step of 5 matches what SetTimeRange uses for the default 61-second range.
            chartData = new ChartData
            {
                Labels = GetxAxisLabels(TimeRangeSeconds, 5),
                Datasets = []
            };

            lineChartOptions = new MyLineChartOptions()
            {
                Responsive = true,
                Animation = 0,
                Interaction = new Interaction { Mode = InteractionMode.Index },
                MaintainAspectRatio = false,
            };

            var tickColor = "#404040";
            var gridColor = "#C0C0C0";

            lineChartOptions.Scales.X.Ticks = new ChartAxesTicks { Color = tickColor, TicksAlignment = TicksAlignment.Center };
            lineChartOptions.Scales.X.Grid = new ChartAxesGrid { Color = gridColor };

            lineChartOptions.Scales.Y.Ticks = new ChartAxesTicks { Color = tickColor };
            lineChartOptions.Scales.Y.Grid = new ChartAxesGrid { Color = gridColor };
            lineChartOptions.Scales.Y.Title = new ChartAxesTitle { Text = "KB/s", Color = tickColor, Display = true };

            lineChartOptions.Plugins.Legend.Display = false;

            // The cars that already exist are replayed as an Add before subscribing, so each gets
            // a dataset.
            OnCarsChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, DataRateProvider.Cars.ToList()));
            DataRateProvider.CollectionChanged += OnCarsChanged;
            DataRateProvider.DataUpdated += OnCarDataUpdated;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Get value from browser session and apply it or stay at the default value
                var result = await ProtectedSessionStore.GetAsync<int>("DataRates.TimeSpan");
                if (result.Success)
                    SetTimeRange(result.Value);

                // Runs only after the first render because lineChart is a component reference.
                // SetTimeRange runs first, so the chart starts with the restored range.
                await lineChart.InitializeAsync(chartData, lineChartOptions);
                StateHasChanged();
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// These compare against the sample counts 61 and 301, because each window includes the
        /// "now" sample.
        /// </summary>
        private bool NotRange60 => TimeRangeSeconds != 61;
        private bool NotRange300 => TimeRangeSeconds != 301;

        private void SetTimeRange(int timeRangeSeconds)
        {
            // With 301 samples, a label appears every 30 seconds. Any range not listed gets a
            // label every 5 seconds.
            int tickSteps = timeRangeSeconds switch
            {
                61 => 5,    // One minute
                301 => 30,  // Five minutes
                _ => 5
            };

            TimeRangeSeconds = timeRangeSeconds;
            chartData.Labels = GetxAxisLabels(TimeRangeSeconds, tickSteps);
            foreach (var carDataRate in CarDataRates.Values)
            {
                // Going from 61 to 301 gives 240 missing samples, and 240 nulls are prepended as
                // blank history. Going from 301 back to 61 gives -240, and the 240 oldest samples
                // are removed.
                var missingSamples = TimeRangeSeconds - carDataRate.DataSet.Data.Count;
                if (missingSamples > 0)
                {
                    // Insert missing values or remove overhead at the beginnging of the data set
                    carDataRate.DataSet.Data.InsertRange(0, Enumerable
                        .Range(0, TimeRangeSeconds - carDataRate.DataSet.Data.Count)
                        .Select(i => (double?)null));
                }
                else if (missingSamples < 0)
                {
                    carDataRate.DataSet.Data.RemoveRange(0, -missingSamples);
                }
            }
            Refresh();

            // The save is not awaited. OnAfterRenderAsync reads this key on the first render.
            _ = ProtectedSessionStore.SetAsync("DataRates.TimeSpan", TimeRangeSeconds);
        }

        private void OnShowHideClicked(CarDataRate carDataRate)
        {
            carDataRate.Visible = !carDataRate.Visible;
            Refresh();
        }

        /// <summary>
        /// Refresh runs only if a dataset was added or removed, and it runs after the lock is
        /// released.
        /// </summary>
        private void OnCarsChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            var changed = false;
            lock (CarDataRates)
            {
                switch (args.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (ICar car in (args.NewItems?.Cast<ICar>() ?? Enumerable.Empty<ICar>()))
                        {
                            if (!CarDataRates.ContainsKey(car))
                            {
                                // Counts how many existing cars use each palette color and takes
                                // the least-used one. Because OrderBy is stable, ties go to the
                                // earliest palette entry. For example, a 13th car gets the first
                                // color again.
                                var color = ColorUtility.CategoricalTwelveColors
                                    .Select(c => new { Color = c, Count = CarDataRates.Values.Count(dr => dr.Color == c) })
                                    .OrderBy(a => a.Count)
                                    .First().Color;
                                var carDataRate = new CarDataRate(
                                    color,
                                    new LineChartDataset
                                    {
                                        Label = car.Name,
                                        Data = DataRateProvider.GetValues(car, TimeRangeSeconds, 0.001),
                                        BackgroundColor = color.ToColor().ToRgbString(),
                                        BorderColor = color.ToColor().ToRgbString(),
                                        BorderWidth = 2,
                                        HoverBorderWidth = 4,
                                        PointRadius = [1],
                                    }
                                );
                                chartData.Datasets.Add(carDataRate.DataSet);
                                CarDataRates.Add(car, carDataRate);
                                changed = true;
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Cars that have no entry are ignored. Otherwise the dataset leaves both
                        // the chart and the map.
                        foreach (ICar car in (args.OldItems?.Cast<ICar>() ?? Enumerable.Empty<ICar>()))
                        {
                            if (CarDataRates.TryGetValue(car, out var carDataRate))
                            {
                                chartData.Datasets.Remove(carDataRate!.DataSet);
                                CarDataRates.Remove(car);
                                changed = true;
                            }
                        }
                        break;
                }
            }
            if (changed) Refresh();
        }

        private void OnCarDataUpdated(object? sender, EventArgs e)
        {
            lock (CarDataRates)
            {
                foreach (var carDataRate in CarDataRates)
                {
                    // Each dataset's list is replaced with the provider's current window rather
                    // than shifted in place.
                    carDataRate.Value.DataSet.Data = DataRateProvider.GetValues(carDataRate.Key, TimeRangeSeconds, 0.001);
                }
            }
            Refresh();
        }

        /// <summary>
        /// For 61 labels with a step of 5, i runs from -60 to -1, giving "-60", blanks, "-55" and
        /// so on up to "-5", and then "now" is added, for 61 entries. A negative multiple of the
        /// step has remainder 0, so it gets a label.
        /// </summary>
        private List<string> GetxAxisLabels(int numberOfLabels, int labelStepWidth)
        {
            List<string> result = [];
            for (var i = -numberOfLabels + 1; i < 0; i++)
            {
                result.Add((i % labelStepWidth == 0) ? $"{i}" : string.Empty);
            }
            result.Add("now");
            return result;
        }

        /// <summary>
        /// Calls that come less than one second after the last sample do nothing.
        /// </summary>
        private void OnTimer(object? sender, EventArgs args)
        {
            // Limit sampling
            if ((DateTime.UtcNow - LastSampleTimeUtc).TotalSeconds < 1)
                return;
            LastSampleTimeUtc = DateTime.UtcNow;

            lock (CarDataRates)
            {
                foreach (var entry in CarDataRates)
                {
                    var car = entry.Key;
                    // Dropping the oldest sample and adding one keeps the count equal to the label
                    // count; a stopped car adds null, which leaves a gap in its line. Samples are
                    // in KB/s, like the provider's.
                    entry.Value.DataSet.Data.RemoveAt(0);
                    entry.Value.DataSet.Data.Add(car.IsStarted ? car.BytesPerSecond * 0.001 : null);
                }
            }
            Refresh();
        }

        /// <summary>
        /// lineChart?. skips the update while the reference is still null, before the first render.
        /// </summary>
        private void Refresh()
        {
            try
            {
                lineChart?.UpdateAsync(chartData, lineChartOptions);
            }
            catch
            {
                // Skip if updatig chart in progress
            }
        }

        /// <summary>
        /// Unsubscribes first so no events arrive during teardown, then replays every car as a
        /// Remove. ToList copies the keys because the handler removes entries from the map.
        /// </summary>
        public void Dispose()
        {
            DataRateProvider.CollectionChanged -= OnCarsChanged;
            DataRateProvider.DataUpdated -= OnCarDataUpdated;
            OnCarsChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, CarDataRates.Keys.ToList()));
        }
    }
}
