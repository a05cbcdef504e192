// Stand-in for the NuGet package Blazor.Bootstrap (not served here): LineChart draws its datasets with chart.js
// (wwwroot/blazor.bootstrap.js, chart.js from npm), plus the colour helpers the SelveVio UI uses.
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BlazorBootstrap;

public interface IChartDataset { }

public class ChartData
{
    public List<string> Labels { get; set; }
    public List<IChartDataset> Datasets { get; set; }
}

public class LineChartDataset : IChartDataset
{
    public string Label { get; set; }
    public List<double?> Data { get; set; }
    public string BackgroundColor { get; set; }
    public string BorderColor { get; set; }
    public double? BorderWidth { get; set; }
    public double? HoverBorderWidth { get; set; }
    public List<double> PointRadius { get; set; }
    public bool Hidden { get; set; }
}

public enum InteractionMode { Index }
public enum TicksAlignment { Center, Start }

public class Interaction { public InteractionMode Mode { get; set; } }

public class ChartAxesTicks
{
    public string Color { get; set; }
    [JsonPropertyName("align")] public TicksAlignment? TicksAlignment { get; set; }
    public bool? Display { get; set; }
}

public class ChartAxesGrid
{
    public string Color { get; set; }
    public bool? Display { get; set; }
}

public class ChartAxesTitle
{
    public string Text { get; set; }
    public string Color { get; set; }
    public bool Display { get; set; }
}

public class ChartAxes
{
    public ChartAxesTicks Ticks { get; set; }
    public ChartAxesGrid Grid { get; set; }
    public ChartAxesTitle Title { get; set; }
}

public class Scales
{
    public ChartAxes X { get; set; } = new();
    public ChartAxes Y { get; set; } = new();
}

public class ChartLegend { public bool Display { get; set; } = true; }
public class ChartPlugins { public ChartLegend Legend { get; set; } = new(); }

public class LineChartOptions
{
    public bool Responsive { get; set; }
    public bool MaintainAspectRatio { get; set; } = true;
    public Interaction Interaction { get; set; }
    public Scales Scales { get; set; } = new();
    public ChartPlugins Plugins { get; set; } = new();
}

public class LineChart : BlazorBootstrapComponentBase
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    [Inject] private IJSRuntime JS { get; set; }
    /// <summary>Height in pixels.</summary>
    [Parameter] public int? Height { get; set; }
    private bool Initialized;

    protected override void OnInitialized() => Id ??= "chart-" + Guid.NewGuid().ToString("N")[..8];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", Class);
        builder.AddAttribute(3, "style", Height == null ? Style : $"position:relative;height:{Height}px;{Style}");
        builder.OpenElement(4, "canvas");
        builder.AddAttribute(5, "id", Id);
        builder.CloseElement();
        builder.CloseElement();
    }

    public Task InitializeAsync(ChartData chartData, LineChartOptions chartOptions)
    {
        Initialized = true;
        return DrawAsync("blazorBootstrapChart.initialize", chartData, chartOptions);
    }

    /// <summary>Redraws the chart; ignored before InitializeAsync. May be called from any thread.</summary>
    public Task UpdateAsync(ChartData chartData, LineChartOptions chartOptions) =>
        Initialized ? DrawAsync("blazorBootstrapChart.update", chartData, chartOptions) : Task.CompletedTask;

    private Task DrawAsync(string function, ChartData chartData, LineChartOptions chartOptions) => InvokeAsync(async () =>
    {
        // Datasets are serialized by their runtime type (the list is typed by the interface).
        var data = JsonSerializer.Serialize(new { labels = chartData.Labels, datasets = chartData.Datasets?.Cast<object>().ToList() }, JsonOptions);
        var options = JsonSerializer.Serialize<object>(chartOptions, JsonOptions);
        await JS.InvokeVoidAsync(function, Id, "line", data, options);
    });
}

public static class ColorUtility
{
    public static readonly string[] CategoricalTwelveColors =
        ["#0fb5ae", "#4046ca", "#f68511", "#de3d82", "#7e84fa", "#72e06a", "#147af3", "#7326d3", "#e8c600", "#cb5d00", "#008f5d", "#bce931"];
}

public static class ColorExtensions
{
    /// <summary>"#RRGGBB" or a colour name.</summary>
    public static Color ToColor(this string color) => ColorTranslator.FromHtml(color);
    public static string ToRgbString(this Color color) => $"rgb({color.R}, {color.G}, {color.B})";
}
