/*
 * Shows a live line chart of each car's data rate in KB/s over a selectable window of 61 or 301
 * one-second samples. OnInitialized builds the chart data and options, seeds one dataset per
 * existing car by replaying an Add event, then subscribes to the provider's collection and data
 * events. The chart itself is only initialized after the first render. CarDataRates maps each car
 * to its color and dataset and is locked by the provider handlers and the timer handler, and every
 * change ends in Refresh, which pushes data and options to the chart once it exists. Dispose
 * unsubscribes and replays a Remove for every tracked car.
 */
using Microsoft.AspNetCore.Components;
using BlazorBootstrap;
using System.Drawing;
using SelveVio.Models;
using SelveVio.Shared;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace SelveVio.Pages
{
  public partial class MonitorDataRate : ComponentBase, IDisposable
  {
    [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = null!;
    [Inject] private CarDataRateProvider DataRateProvider { get; set; } = null!;

    /// <summary>
    /// Pairs a car's palette color with its chart dataset; Visible maps onto the dataset's Hidden
    /// flag, so DataSet must be set before Visible is used.
    /// </summary>
    private class CarDataRate
    {
      public string Color = null!;
      public LineChartDataset DataSet = null!;
      public bool Visible { get => !(DataSet.Hidden); set => DataSet.Hidden = !value; }
    }

    private Dictionary<ICar, CarDataRate> CarDataRates = new();
    /// <summary>
    /// Window length in samples, one per second; NumberSamples60 and NumberSamples300 give label
    /// steps 5 and 30, and any other value falls back to 5.
    /// </summary>
    private int TimeRangeSeconds = 61;

    public class MyLineChartOptions : LineChartOptions
    {
      /// <summary>
      /// OnInitialized sets this to 0.
      /// </summary>
      public int Animation { get; set; }
    }

    // Called when a ICar is added or removed
    void OnCarsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
      // Set only when a dataset is really added or removed, so Refresh is skipped for duplicate or
      // unknown cars.
      bool changed = false;
      lock (CarDataRates)
      {
        switch (args.Action)
        {
          case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
            foreach (ICar car in args.NewItems!.Cast<ICar>())
            {
              // Already tracked cars are skipped, so a repeated Add never creates a second
              // dataset.
              if (!CarDataRates.TryGetValue(car, out var carDataRate))
              {
                // Allocate a new color
                // Pick the color with the minimum use count
                string newColor = (from c in (from c in ColorUtility.CategoricalTwelveColors
                                              select new
                                              {
                                                Color = c,
                                                Count = (from dr in CarDataRates.Values where dr.Color == c select dr).Count()
                                              })
                                   orderby c.Count
                                   select c).FirstOrDefault()!.Color;

                // Ties in the color use count go to the earliest palette color because orderby is
                // stable, so the first twelve cars get distinct colors and a thirteenth reuses the
                // first. Initial data comes from the provider for the current window, scaled by
                // 0.001 to KB/s.
                carDataRate = new()
                {
                  Color = newColor,
                  DataSet = new LineChartDataset()
                  {
                    Label = car.Name,
                    Data = DataRateProvider.GetValues( car, TimeRangeSeconds, 0.001 ),
                    BackgroundColor = newColor.ToColor().ToRgbString(),
                    BorderColor = newColor.ToColor().ToRgbString(),
                    BorderWidth = 2,
                    HoverBorderWidth = 4,
                    PointRadius = new List<double>() { 1 }
                  }
                };
                // The dataset is added to chartData.Datasets and CarDataRates together, and Remove
                // below undoes both, keeping the two in step.
                chartData.Datasets.Add(carDataRate.DataSet);
                CarDataRates.Add(car, carDataRate);
                changed = true;
              }
            }
            break;
          case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
            foreach (ICar car in args.OldItems!.Cast<ICar>())
            {
              if (CarDataRates.TryGetValue(car, out var carDataRate))
              {
                chartData.Datasets.Remove(carDataRate.DataSet);
                CarDataRates.Remove(car);
                changed = true;
              }
            }
            break;
          default: break;
        }
      }
      if (changed)
      {
        Refresh();
      }
    }

    void OnCarDataUpdated(object? sender, EventArgs e)
    {
      lock (CarDataRates)
      {
        foreach( var kvp in CarDataRates )
        {
          // Replaces each whole series with a fresh one from the provider, rather than shifting it
          // as OnTimer does.
          kvp.Value.DataSet.Data = DataRateProvider.GetValues(kvp.Key, TimeRangeSeconds, 0.001);
        }
      }
      Refresh();
    }

    /// <summary>
    /// Returns one label per sample, ending in "now", with earlier entries in seconds before now
    /// and only multiples of labelStepWidth printed. Example: 61 labels with step 5 give -60, four
    /// blanks, -55, ..., -5, four blanks, "now".
    /// </summary>
    List<string> GetxAxisLabels( int numberOfLabels, int labelStepWidth )
    {
      List<string> labels = new();

      for (int i = -numberOfLabels + 1; i < 0; i++)
      {
        labels.Add( i % labelStepWidth == 0 ? $"{i}" : string.Empty);
      }
      labels.Add("now");

      return labels;
    }


    DateTime LastSampleTimeUtc = DateTime.MinValue;
    void OnTimer(object? sender, EventArgs args)
    {
      // Samples at most once per second however often the timer fires, so each point stands for
      // one second and matches the axis labels.
      if( (DateTime.UtcNow - LastSampleTimeUtc).TotalSeconds < 1.0)
      {
        return;
      }
      LastSampleTimeUtc = DateTime.UtcNow;


      lock (CarDataRates)
      {
        foreach (var kvp in CarDataRates)
        {
          // Dropping the first point and appending one keeps each series at its current length; a
          // car that is not started gets null, which leaves a gap in its line.
          var carDataRate = kvp.Value;
          var car = kvp.Key;

          // Remove oldest value
          carDataRate.DataSet.Data.RemoveAt(0);

          // Add newest value, in KB/s like the provider's samples
          kvp.Value.DataSet.Data.Add(car.IsStarted ? (double?)car.BytesPerSecond * 0.001 : null);
        }
      }

      Refresh();
    }

    private BlazorBootstrap.LineChart? lineChart;
    private MyLineChartOptions? lineChartOptions;
    private BlazorBootstrap.ChartData? chartData;

    /// <summary>
    /// Does nothing until the chart component reference exists; the update is started without
    /// awaiting it.
    /// </summary>
    void Refresh()
    {
      if (lineChart != null)
      {
        lineChart.UpdateAsync(chartData, lineChartOptions);
      }
    }


    // Dispose
    public void Dispose()
    {
      DataRateProvider.CollectionChanged -= OnCarsChanged;
      DataRateProvider.DataUpdated -= OnCarDataUpdated;
      // The key list is copied first because OnCarsChanged removes entries from CarDataRates while
      // walking the items.
      OnCarsChanged(null, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, CarDataRates.Keys.ToList()));
    }

    void OnShowHideClicked( CarDataRate carDataRate )
    {
      carDataRate.Visible = !carDataRate.Visible;

      Refresh();
    }

    protected override void OnInitialized()
    {
      // Labels and an empty dataset list must exist before the seeding Add below appends to
      // chartData.Datasets.
      chartData = new ChartData
      {
        Labels = GetxAxisLabels(TimeRangeSeconds, GetTimeRangeLabelStepWidth( TimeRangeSeconds)),
        Datasets = new List<IChartDataset>()
      };

      lineChartOptions = new MyLineChartOptions
      {
        Animation = 0,
        Responsive = true,
        Interaction = new Interaction { Mode = InteractionMode.Index },
        MaintainAspectRatio = false,
      };

      string tickColor = "#404040";
      string gridColor = "#C0C0C0";

      lineChartOptions.Scales.X.Ticks = new ChartAxesTicks() { Color = tickColor, TicksAlignment = TicksAlignment.Center };
      lineChartOptions.Scales.X.Grid = new ChartAxesGrid() { Color = gridColor };

      lineChartOptions.Scales.Y.Ticks = new ChartAxesTicks() { Color = tickColor };
      lineChartOptions.Scales.Y.Grid = new ChartAxesGrid() { Color = gridColor };
      lineChartOptions.Scales.Y.Title = new ChartAxesTitle() { Text = "KB/s", Color = tickColor, Display = true };

      lineChartOptions.Plugins.Legend.Display = false;

      // Existing cars go through the same Add path as later ones, and this happens before
      // subscribing.
      OnCarsChanged(null, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, DataRateProvider.Cars.ToList()));

      DataRateProvider.CollectionChanged += OnCarsChanged;
      DataRateProvider.DataUpdated += OnCarDataUpdated;
    }

    private CollapsibleCard CollapsibleCard = null!;
    private Microsoft.AspNetCore.Components.Forms.EditForm EditForm = null!;

    bool NotRange60
    {
      get => (TimeRangeSeconds != NumberSamples60);
    }

    bool NotRange300
    {
      get => (TimeRangeSeconds != NumberSamples300);
    }



    /// <summary>
    /// One extra sample so the window covers both ends, for example -60 through now.
    /// </summary>
    const int NumberSamples60 = 60 + 1;
    const int NumberSamples300 = 5 * 60 + 1;


    int GetTimeRangeLabelStepWidth(int timeRangeSeconds)
    {
      return timeRangeSeconds switch
      {
        NumberSamples60 => 5,
        NumberSamples300 => 30,
        _ => 5,
      };
    }

    /// <summary>
    /// Resizes every series at its oldest end. Example: going from 61 to 301 inserts 240 nulls at
    /// the start, and going back removes the first 240, keeping the newest 61 samples. It then
    /// redraws and stores the choice in protected session storage without awaiting the write.
    /// </summary>
    void SetTimeRange( int timeRangeSeconds )
    {
      TimeRangeSeconds = timeRangeSeconds;

      chartData.Labels = GetxAxisLabels(TimeRangeSeconds, GetTimeRangeLabelStepWidth(TimeRangeSeconds));
      foreach (var carDataRate in CarDataRates.Values)
      {
        int delta = (TimeRangeSeconds - carDataRate.DataSet.Data.Count);
        if( delta > 0 )
        {
          carDataRate.DataSet.Data.InsertRange( 0, Enumerable.Range(0, (TimeRangeSeconds - carDataRate.DataSet.Data.Count)).Select<int, double?>(i => null ));
        }
        else if (delta < 0 )
        {
          carDataRate.DataSet.Data.RemoveRange(0, -delta);
        }
      }
      Refresh();

      // Save value to session
      ProtectedSessionStore.SetAsync("DataRates.TimeSpan", TimeRangeSeconds);
    }


    /// <summary>
    /// Session storage and chart initialization run only after the first render; the stored range
    /// is applied before InitializeAsync so the chart starts with that window's labels and data.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if (firstRender)
      {
        // Load the time range from session
        var collapsedResult = await ProtectedSessionStore.GetAsync<int>("DataRates.TimeSpan");
        if (collapsedResult.Success)
        {
          SetTimeRange(collapsedResult.Value);
        }

        await lineChart!.InitializeAsync(chartData, lineChartOptions);
        StateHasChanged();
      }
      await base.OnAfterRenderAsync(firstRender);
    }
  }
}
