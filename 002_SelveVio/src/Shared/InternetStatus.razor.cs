/*
 * Shows a line chart of round-trip times from the injected connectivity provider, plus a coloured
 * status indicator. The component subscribes to the provider's DataChanged event in OnInitialized
 * and unsubscribes in Dispose. On the first render it restores the selected time range from
 * protected session storage and then initializes the chart. Each DataChanged call pulls the
 * samples for the current range, reduces longer ranges to 61 points, pushes them to the chart and
 * re-renders only when the provider's InternetOk value has changed.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using System.Runtime.Versioning;
using SelveVio.Models;

namespace SelveVio.Shared
{
	public partial class InternetStatus : ComponentBase, IDisposable
	{
		// Private fields

		private BlazorBootstrap.LineChart? lineChart;
		public class MyLineChartOptions : BlazorBootstrap.LineChartOptions
		{
			public int Animation { get; set; } = 0;
		}
		MyLineChartOptions lineChartOptions = default!;
		BlazorBootstrap.ChartData chartData = default!;

		/// <summary>
		/// Attributes
		/// </summary>
		[Parameter] public string? Class { get; set; }
		[Inject] private ConnectivityTestProvider INetTestService { get; set; } = default!;
		[Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;

		// Private properties
		private bool InternetOk = true;
		/// <summary>
		/// Number of samples requested from the provider; 61 is the unreduced one-minute view and
		/// the default.
		/// </summary>
		private int TimeRangeSeconds = 61;




		protected override void OnInitialized()
		{
			// Sixty-one empty labels give the X axis a fixed number of points whose ticks are
			// hidden.
			chartData = new BlazorBootstrap.ChartData
			{
				Labels = Enumerable.Range(0, 61).Select(i => string.Empty).ToList(),
				Datasets = new(),
			};

			lineChartOptions = new MyLineChartOptions
			{
				Responsive = true,
				Interaction = new() { Mode = BlazorBootstrap.InteractionMode.Index },
				MaintainAspectRatio = false
			};

			string chartFontColor = "#C0C0C0";
			string gridColor = "#404040";
			lineChartOptions.Scales.X!.Ticks = new BlazorBootstrap.ChartAxesTicks { Color = chartFontColor, TicksAlignment = BlazorBootstrap.TicksAlignment.Center, Display = false };
			lineChartOptions.Scales.X!.Grid = new BlazorBootstrap.ChartAxesGrid { Color = gridColor, Display = false };
			lineChartOptions.Scales.Y!.Ticks = new BlazorBootstrap.ChartAxesTicks { Color = chartFontColor };
			lineChartOptions.Scales.Y!.Title = new BlazorBootstrap.ChartAxesTitle { Text = "[ms]", Display = true, Color = chartFontColor };
			lineChartOptions.Scales.Y!.Grid = new BlazorBootstrap.ChartAxesGrid { Color = gridColor, Display = false };
			lineChartOptions.Plugins.Legend.Display = false;

			// Only one dataset exists; OnDataChanged reads it back as Datasets[0].
			chartData.Datasets.Add(new BlazorBootstrap.LineChartDataset
			{
				Label = "Internet",
				Data = Enumerable.Range(0, TimeRangeSeconds).Select(i => (double?)null).ToList(),
				BackgroundColor = chartFontColor.ToColor().ToRgbString(),
				BorderColor = chartFontColor.ToColor().ToRgbString(),
				BorderWidth = 2,
				HoverBorderWidth = 4,
				PointRadius = new() { 0 },
			});
			// Dispose removes this handler again.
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
				// Protected browser storage works through JS interop, so it is read after the
				// first render rather than in OnInitialized.
				var result = await ProtectedSessionStore.GetAsync<int>("InternetStatus.TimeSpan");
				if (result.Success)
				{
					// The stored range is applied before the chart is initialized, so the first
					// drawing uses that range's data.
					this.SetTimeRange(result.Value);
				}

				await lineChart!.InitializeAsync(chartData, lineChartOptions);
				StateHasChanged();
			}

			await base.OnAfterRenderAsync(firstRender);
		}
		private void OnDataChanged(object? sender, EventArgs? e)
		{
			BlazorBootstrap.LineChartDataset dataSet = (BlazorBootstrap.LineChartDataset)chartData.Datasets[0];

			var data = this.INetTestService.GetRoundTripTimes(TimeRangeSeconds);
			// Longer ranges become 60 bucket averages plus the newest sample. For 301, partSize is
			// 5, bucket i covers samples 5i to 5i+4, and the result has 61 values. A bucket that
			// contains any null stays null and shows as a gap.
			if (TimeRangeSeconds != 61)
			{
				int partSize = (TimeRangeSeconds - 1) / 60;
				data = Enumerable
					.Range(0, 60)
					.Select(
						i =>
						{
							var d = data.Skip(i * (TimeRangeSeconds - 1) / 60).Take(partSize).ToArray();
							if (!d.Any(v => v == null))
								return d.Average();
							return null;
						})
					.Append(data.Last())
					.ToList();
			}

			dataSet.Data = data;
			if (lineChart is not null)
			{
				// The update is started without being awaited.
				_ = lineChart.UpdateAsync(chartData, lineChartOptions);
			}
			if (InternetOk != this.INetTestService.InternetOk)
			{
				InternetOk = this.INetTestService.InternetOk;
				// InvokeAsync runs StateHasChanged on the component's dispatcher because this
				// method also runs from the provider's event.
				InvokeAsync(() => StateHasChanged());
			}
		}
		/// <summary>
		/// Recomputes the chart for the new range at once and saves the range for the session
		/// without awaiting the write.
		/// </summary>
		private void SetTimeRange(int timeRangeSeconds)
		{
			TimeRangeSeconds = timeRangeSeconds;
			OnDataChanged(null, null);
			_ = ProtectedSessionStore.SetAsync("InternetStatus.TimeSpan", TimeRangeSeconds);
		}
		public string InternetStatusStyle
		{
			get
			{
				if (this.InternetOk)
					return "background-color:#00FF00;color:#004000";
				return "background-color:#FF0000;color:#400000";
			}
		}
		/// <summary>
		/// These are true when the one-minute or five-minute range is not the one selected.
		/// </summary>
		private bool NotRange60 => TimeRangeSeconds != 61;
		private bool NotRange300 => TimeRangeSeconds != 301;
	}
}
