// Stand-in for the NuGet package Blazor.Bootstrap (not served here): a table grid whose rows come from Data or a
// data provider, sorted by a column's PropertyName and paged through GridDataProviderRequest.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BlazorBootstrap;

public enum SortDirection { None, Ascending, Descending }

public delegate Task<GridDataProviderResult<TItem>> GridDataProviderDelegate<TItem>(GridDataProviderRequest<TItem> request);

public class GridDataProviderResult<TItem>
{
    public IEnumerable<TItem> Data { get; set; }
    public int? TotalCount { get; set; }
}

public class GridDataProviderRequest<TItem>
{
    /// <summary>1-based; PageSize 0 means all rows.</summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; }
    public string SortString { get; set; }
    public SortDirection SortDirection { get; set; }

    public GridDataProviderResult<TItem> ApplyTo(IEnumerable<TItem> data)
    {
        var property = string.IsNullOrEmpty(SortString) || SortDirection == SortDirection.None ? null : typeof(TItem).GetProperty(SortString);
        if (property != null)
            data = SortDirection == SortDirection.Ascending ? data.OrderBy(i => property.GetValue(i)) : data.OrderByDescending(i => property.GetValue(i));
        var list = data.ToList();
        var page = PageSize > 0 ? list.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToList() : list;
        return new GridDataProviderResult<TItem> { Data = page, TotalCount = list.Count };
    }
}

public class GridColumn<TItem> : ComponentBase, IDisposable
{
    [CascadingParameter] public Grid<TItem> Grid { get; set; }
    [Parameter] public string HeaderText { get; set; }
    [Parameter] public string PropertyName { get; set; }
    [Parameter] public Func<TItem, string> ColumnClass { get; set; }
    [Parameter] public bool TextNoWrap { get; set; }
    [Parameter] public RenderFragment<TItem> ChildContent { get; set; }

    protected override void OnInitialized() => Grid?.AddColumn(this);
    public void Dispose() => Grid?.RemoveColumn(this);
    protected override void BuildRenderTree(RenderTreeBuilder builder) { }
}

public class Grid<TItem> : BlazorBootstrapComponentBase
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public GridDataProviderDelegate<TItem> DataProvider { get; set; }
    [Parameter] public string HeaderRowCssClass { get; set; }
    [Parameter] public bool FixedHeader { get; set; }
    [Parameter] public string Height { get; set; } = "320px";
    [Parameter] public bool Responsive { get; set; }
    [Parameter] public bool AllowSorting { get; set; }
    [Parameter] public bool AllowPaging { get; set; }
    [Parameter] public int PageSize { get; set; } = 10;
    [Parameter] public string EmptyText { get; set; } = "No records to display";
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public RenderFragment GridColumns { get; set; }

    private readonly List<GridColumn<TItem>> Columns = [];
    private List<TItem> Items = [];
    private int TotalCount, PageNumber = 1;
    private string SortString;
    private SortDirection SortDirection;

    internal void AddColumn(GridColumn<TItem> column)
    {
        Columns.Add(column);
        StateHasChanged();
    }

    internal void RemoveColumn(GridColumn<TItem> column) => Columns.Remove(column);

    protected override void OnInitialized() => Id ??= "grid-" + Guid.NewGuid().ToString("N")[..8];

    protected override Task OnParametersSetAsync() => LoadAsync();

    /// <summary>Reloads the rows; may be called from any thread.</summary>
    public Task RefreshDataAsync() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    private async Task LoadAsync()
    {
        var request = new GridDataProviderRequest<TItem> { PageNumber = PageNumber, PageSize = AllowPaging ? PageSize : 0, SortString = SortString, SortDirection = SortDirection };
        var result = DataProvider != null ? await DataProvider(request) : request.ApplyTo((Data ?? []).ToArray());
        Items = result.Data?.ToList() ?? [];
        TotalCount = result.TotalCount ?? Items.Count;
    }

    private async Task SortAsync(GridColumn<TItem> column)
    {
        SortDirection = SortString == column.PropertyName && SortDirection == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending;
        SortString = column.PropertyName;
        await LoadAsync();
    }

    private async Task GotoPageAsync(int page)
    {
        PageNumber = page;
        await LoadAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<Grid<TItem>>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, ChildContent);
            b.AddContent(1, GridColumns);
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", Responsive ? "table-responsive" : null);
        builder.AddAttribute(6, "style", FixedHeader ? $"height:{Height};overflow-y:auto" : null);
        builder.OpenRegion(7);
        OpenRoot(builder, "table", "table");
        builder.OpenElement(5, "thead");
        builder.AddAttribute(6, "class", FixedHeader ? "sticky-top" : null);
        builder.OpenElement(7, "tr");
        builder.AddAttribute(8, "class", HeaderRowCssClass);
        foreach (var column in Columns)
        {
            var sorted = column.PropertyName != null && column.PropertyName == SortString;
            builder.OpenElement(9, "th");
            builder.AddAttribute(10, "class", column.TextNoWrap ? "text-nowrap" : null);
            if (AllowSorting && column.PropertyName != null)
            {
                builder.AddAttribute(11, "role", "button");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortAsync(column)));
            }
            builder.AddContent(13, column.HeaderText);
            if (sorted)
                builder.AddMarkupContent(14, SortDirection == SortDirection.Ascending ? " <i class=\"bi bi-sort-up\"></i>" : " <i class=\"bi bi-sort-down\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "tbody");
        if (Items.Count == 0)
        {
            builder.OpenElement(16, "tr");
            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "colspan", Math.Max(1, Columns.Count));
            builder.AddContent(19, EmptyText);
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var item in Items)
        {
            builder.OpenElement(20, "tr");
            foreach (var column in Columns)
            {
                builder.OpenElement(21, "td");
                builder.AddAttribute(22, "class", JoinClasses(column.ColumnClass?.Invoke(item), column.TextNoWrap ? "text-nowrap" : null));
                builder.AddContent(23, column.ChildContent?.Invoke(item));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
        builder.CloseElement();

        var pages = AllowPaging && PageSize > 0 ? (TotalCount + PageSize - 1) / PageSize : 1;
        if (pages > 1)
        {
            builder.OpenElement(24, "ul");
            builder.AddAttribute(25, "class", "pagination pagination-sm");
            for (var page = 1; page <= pages; page++)
            {
                var p = page;
                builder.OpenElement(26, "li");
                builder.AddAttribute(27, "class", p == PageNumber ? "page-item active" : "page-item");
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "page-link");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GotoPageAsync(p)));
                builder.AddContent(31, p);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
