/*
 * Shows internet connectivity as a red or green status style plus a line chart of round-trip times
 * in milliseconds, fed by the injected ConnectivityTestProvider's DataChanged event. OnInitialized
 * configures the chart and a 61-slot dataset and subscribes to the event, which Dispose removes
 * again. After the first render the saved time range is restored from protected session storage
 * and the chart is initialized. On each DataChanged the round-trip times for the current range are
 * fetched and condensed to 61 points when needed. They are then pushed to the chart, and the
 * component re-renders only when the online state flips.
 */
#pragma warning disable BL0006

using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;
using SelveVio.Models;

namespace SelveVio.Components.Shared
{
    public partial class InternetStatus : ComponentBase, IDisposable
    {
        [Inject] private ConnectivityTestProvider INetTestService { get; set; }
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Parameter] public string Class { get; set; }
       
        private bool InternetOk = true;
        /// <summary>
        /// Number of round-trip samples requested from the provider. 61 is plotted as-is, and any
        /// other value is averaged down to 61 points. It is kept per session under
        /// "InternetStatus.TimeSpan".
        /// </summary>
        private int TimeRangeSeconds = 61;
        private LineChart? lineChart;
        public class MyLineChartOptions : LineChartOptions
        {
            public int Animation { get; set; }
        }
        MyLineChartOptions lineChartOptions = new()
        {
            Animation = 0,
            Responsive = true,
            Interaction = new Interaction { Mode = InteractionMode.Index },
            MaintainAspectRatio = false
        };
        private List<IChartDataset> ChartDatasets = new List<IChartDataset>();
        private ChartData chartData = new ChartData();

        /// <summary>
        /// Each is false only while its matching range, 61 or 301, is active.
        /// </summary>
        private bool NotRange60 { get => TimeRangeSeconds != 61; }
        private bool NotRange300 { get => TimeRangeSeconds != 301; }


        protected override void OnInitialized()
        {
            const string foreColor = "#C0C0C0";
            const string gridColor = "#404040";

            lineChartOptions.Scales.X.Ticks = new ChartAxesTicks { Color = foreColor, TicksAlignment = TicksAlignment.Start, Display=false };
            lineChartOptions.Scales.X.Grid = new ChartAxesGrid { Color = gridColor ,Display=false};
            lineChartOptions.Scales.Y.Ticks = new ChartAxesTicks { Color = foreColor };
            lineChartOptions.Scales.Y.Title = new ChartAxesTitle { Text = "[ms]", Display = true, Color = foreColor };
            lineChartOptions.Scales.Y.Grid = new ChartAxesGrid { Color = gridColor , Display = false};
            lineChartOptions.Plugins.Legend.Display = false;
            // 61 empty labels fix the x-axis at 61 slots without visible text, and every range is
            // mapped onto this count.
            chartData.Labels = new List<string>(Enumerable.Range(0, 61).Select(i => String.Empty));
            chartData.Datasets = ChartDatasets;
            ChartDatasets.Add(new LineChartDataset
            {
                Label = "Internet",
                Data = new List<double?>(Enumerable.Range(0, TimeRangeSeconds).Select(i => (double?)null)),
                BackgroundColor = foreColor.ToColor().ToRgbString(),
                BorderColor = foreColor.ToColor().ToRgbString(),
                BorderWidth = 2,
                HoverBorderWidth = 4,
                PointRadius = new List<double> { 0 }
            });

            INetTestService.DataChanged += OnDataChanged;

        }
        void IDisposable.Dispose()
        {
            INetTestService.DataChanged -= OnDataChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Protected session storage needs JS interop, so the saved range is read only
                // after the first render, when the lineChart reference has also been assigned.
                var result = await ProtectedSessionStore.GetAsync<int>("InternetStatus.TimeSpan");
                if (result.Success)
                {
                    SetTimeRange(result.Value);
                }

                await lineChart.InitializeAsync(chartData, lineChartOptions);
                StateHasChanged();
            }
            await base.OnAfterRenderAsync(firstRender);
        }


        private void OnDataChanged(object sender, EventArgs e)
        {
            var ds = (LineChartDataset)ChartDatasets[0];
            // Read once, so a range switched on the render thread meanwhile cannot mix two ranges.
            var timeRange = TimeRangeSeconds;
            var data = INetTestService.GetRoundTripTimes(timeRange);
            if (timeRange != 61)
            {
                // For 301 samples, partSize is 300 / 60 = 5 and bucket i starts at i * 300 / 60 =
                // 5i. Each of the 60 buckets averages 5 values, or becomes null if any value in it
                // is missing. The newest sample is appended unaveraged, giving 61 points.
                var partSize = (timeRange - 1) / 60;
                data = Enumerable.Range(0, 60).
                    Select(i =>
                    {
                        var part = data.Skip(i * (timeRange - 1) / 60).Take(partSize).ToArray();
                        return part.Any(v => !v.HasValue) ? null : part.Average();
                    }).Append(data.Last()).ToList();
            }

            ds.Data = data;
            if (lineChart is not null)
                lineChart.UpdateAsync(chartData, lineChartOptions).GetAwaiter();
            // StateHasChanged is requested only when the online state changes. InvokeAsync runs it
            // on the component's dispatcher, since the event can arrive from elsewhere.
            if (InternetOk != INetTestService.InternetOk)
            {
                InternetOk = INetTestService.InternetOk;
                InvokeAsync(() => StateHasChanged()).GetAwaiter();
            }
        }

        private void SetTimeRange(int timeRangeSeconds)
        {
            TimeRangeSeconds = timeRangeSeconds;

            // Rebuilds the data right away so the new range shows before the next DataChanged,
            // then stores the range for later renders in this session.
            OnDataChanged(null, EventArgs.Empty);
            ProtectedSessionStore.SetAsync("InternetStatus.TimeSpan", TimeRangeSeconds).GetAwaiter();
        }

        public string InternetStatusStyle
        {
            get => !InternetOk ?
                "background-color:#FF0000;color:#400000" :
                "background-color:#00FF00;color:#004000";
        }
    }
}
