/*
 * A server-interactive Blazor page lists client hosts in a sortable grid inside a card.
 * OnInitialized copies the shared ClientHost.ClientHosts collection under a lock into a local
 * list, then subscribes to the collection's change event and to the static Program.TimerElapsed
 * event; Dispose removes both handlers. Collection changes are applied to the local list on the
 * renderer's dispatcher before the grid reloads, while timer ticks reload the grid at most once
 * every five seconds. BuildRenderTree builds the card and grid by hand, and RenderColumns adds
 * five columns, each pairing a header, an optional property name, a class getter and a cell
 * fragment.
 */
namespace SelveVio.Pages;

using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelveVio.Sessions;

[Route("/ClientMonitor")]
[ClientMonitorRenderMode]
public partial class ClientMonitor : ComponentBase, IDisposable
{
  /// <summary>
  /// Fixes this page's render mode to interactive server, so the component keeps running on the
  /// server and can re-render when events arrive.
  /// </summary>
  private sealed class ClientMonitorRenderModeAttribute : RenderModeAttribute
  {
    public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
  }

  /// <summary>
  /// Set by the reference capture in BuildRenderTree, so it stays null until the grid has rendered
  /// once.
  /// </summary>
  private Grid<ClientHost>? Grid;

  /// <summary>
  /// Throttle timestamp for timer reloads; StatusCell also passes it to IsOffline as the reference
  /// time.
  /// </summary>
  private DateTime LastRefreshUtc = DateTime.UtcNow;

  /// <summary>
  /// The grid's data source, changed only in OnInitialized and inside InvokeAsync callbacks, so all
  /// changes happen on the dispatcher.
  /// </summary>
  private List<ClientHost> Clients = new();

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<Card>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(cardBuilder =>
    {
      cardBuilder.OpenComponent<CardHeader>(2);
      cardBuilder.AddAttribute(3, "Color", CardColor.Dark);
      cardBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(headerBuilder =>
      {
        headerBuilder.AddMarkupContent(5, "Client Monitor");
      }));
      cardBuilder.CloseComponent();

      cardBuilder.OpenComponent<Grid<ClientHost>>(7);
      cardBuilder.AddAttribute(8, "Class", "table table-hover table-bordered table-striped");
      cardBuilder.AddAttribute(9, "HeaderRowCssClass", "bg-secondary text-white border-bottom-0");
      // Passes the same list instance, so adds and removes show up after RefreshDataAsync without
      // building a new data object.
      cardBuilder.AddAttribute(10, "Data", (IEnumerable<ClientHost>)Clients);
      cardBuilder.AddAttribute(11, "AllowSorting", true);
      cardBuilder.AddAttribute(12, "FixedHeader", true);
      cardBuilder.AddAttribute(13, "EmptyText", "No records to display");
      cardBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(gridBuilder =>
      {
        gridBuilder.AddContent(15, new RenderFragment(RenderColumns));
      }));
      cardBuilder.AddComponentReferenceCapture(78, value => Grid = (Grid<ClientHost>)value);
      cardBuilder.CloseComponent();
    }));
    builder.CloseComponent();
  }

  protected override void OnInitialized()
  {
    base.OnInitialized();

    // The snapshot is taken under a lock on the collection itself before the change handler is
    // attached.
    lock (ClientHost.ClientHosts)
    {
      Clients.AddRange(ClientHost.ClientHosts);
    }

    ClientHost.ClientHosts.CollectionChanged += OnCollectionChanged;

    Program.TimerElapsed += OnRefreshTimer;
  }

  /// <summary>
  /// Both events outlive the component, so the handlers must be removed here or the sources keep
  /// referring to a disposed page.
  /// </summary>
  public void Dispose()
  {
    ClientHost.ClientHosts.CollectionChanged -= OnCollectionChanged;
    Program.TimerElapsed -= OnRefreshTimer;
  }

  private void OnRefreshTimer(object? sender, EventArgs args)
  {
    // Ticks closer together than five seconds are dropped; with the last reload at second 10, a
    // tick at second 13 returns and one at second 15 reloads.
    if ((DateTime.UtcNow - LastRefreshUtc).TotalSeconds < 5)
    {
      return;
    }

    LastRefreshUtc = DateTime.UtcNow;
    // The reload runs on the renderer's dispatcher; before the first render has assigned Grid
    // there is nothing to reload.
    InvokeAsync(() => Grid?.RefreshDataAsync() ?? Task.CompletedTask);
  }

  private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
  {
    // The CollectionChanged event is raised on a background
    // thread. Since Blazor components
    // cannot update their UI on non-UI threads, we marshal the
    // update back to the UI thread.
    _ = InvokeAsync(() =>
    {
      // Defensive try/catch, e.g. for items that
      // cannot be cast to ClientHost.
      try
      {
        // Old items are handled before new ones, so a notification that carries both leaves the
        // new items in the list.
        if (args.OldItems != null)
        {
          Clients.RemoveRange(args.OldItems.Cast<ClientHost>());
        }

        if (args.NewItems != null)
        {
          Clients.AddRange(args.NewItems.Cast<ClientHost>());
        }

        // Reloads the grid from the updated Clients list.
        Grid!.RefreshDataAsync();
      }
      catch
      {
        // Swallow everything.
      }
    });
  }

  /// <summary>
  /// The grid's columns, each joined with its column class and cell renderer below.
  /// </summary>
  private void RenderColumns(RenderTreeBuilder builder)
  {
    // Status and Cars pass no property name, while the other three columns bind to ClientHost
    // properties by name.
    AddColumn(builder, 16, "Status", null, StatusColumnClass, StatusCell);
    AddColumn(builder, 17, "Host", nameof(ClientHost.HostName), HostColumnClass, HostCell);
    AddColumn(builder, 18, "Application", nameof(ClientHost.FullAppName), AppColumnClass, AppCell);
    AddColumn(builder, 19, "Cars", null, CarsColumnClass, CarsCell);
    AddColumn(builder, 20, "Last seen", nameof(ClientHost.LastSeenLocal), LastSeenColumnClass, LastSeenCell);
  }

  /// <summary>
  /// OpenRegion gives each call its own sequence-number space, so the inner numbers 0 to 4 can
  /// repeat across all five columns.
  /// </summary>
  private static void AddColumn(RenderTreeBuilder builder, int sequence, string headerText, string? propertyName, Func<ClientHost, string> columnClass, RenderFragment<ClientHost> cell)
  {
    builder.OpenRegion(sequence);
    builder.OpenComponent<GridColumn<ClientHost>>(0);
    builder.AddAttribute(1, "HeaderText", headerText);
    builder.AddAttribute(2, "PropertyName", propertyName);
    builder.AddAttribute(3, "ColumnClass", columnClass);
    builder.AddAttribute(4, "ChildContent", cell);
    builder.CloseComponent();
    builder.CloseRegion();
  }

  #region ColClass getters
  /// <summary>
  /// Padding class shared by every column; each getter below ignores its host argument and returns
  /// it.
  /// </summary>
  public string ColClass => "py-0 px-2";

  private string StatusColumnClass(ClientHost host) => ColClass;

  private string HostColumnClass(ClientHost host) => ColClass;

  private string AppColumnClass(ClientHost host) => ColClass;

  private string CarsColumnClass(ClientHost host) => ColClass;

  private string LastSeenColumnClass(ClientHost host) => ColClass;
  #endregion

  private RenderFragment StatusCell(ClientHost context) => builder =>
  {
    // Checks run in order: an offline host gets a red dot, an online host with no sessions gets a
    // green dot, and any other host gets a green check circle.
    if (context.IsOffline(LastRefreshUtc))
    {
      builder.OpenComponent<Icon>(24);
      builder.AddAttribute(25, "Name", IconName.CircleFill);
      builder.AddAttribute(26, "Color", IconColor.Danger);
      builder.CloseComponent();
      return;
    }

    if (context.ClientSessions.Count == 0)
    {
      builder.OpenComponent<Icon>(27);
      builder.AddAttribute(28, "Name", IconName.CircleFill);
      builder.AddAttribute(29, "Color", IconColor.Success);
      builder.CloseComponent();
      return;
    }

    builder.OpenComponent<Icon>(30);
    builder.AddAttribute(31, "Name", IconName.CheckCircleFill);
    builder.AddAttribute(32, "Color", IconColor.Success);
    builder.CloseComponent();
  };

  private static RenderFragment HostCell(ClientHost context) => builder =>
  {
    builder.OpenElement(39, "div");
    builder.AddAttribute(40, "class", "row");

    builder.OpenElement(41, "div");
    builder.AddAttribute(42, "class", "col align-self-start");
    builder.AddContent(43, context.HostName);
    builder.CloseElement();

    // A MinValue timestamp marks the endpoint as not valid; then each IP address is listed on a
    // red background instead of ": port".
    if (context.ClientEndpointValidUtc == DateTime.MinValue)
    {
      builder.OpenElement(44, "div");
      builder.AddAttribute(45, "class", "col-auto align-self-end");
      foreach (var endpoint in context.IPAddresses)
      {
        builder.OpenElement(46, "li");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "d-inline text-bg-danger");
        builder.AddContent(49, endpoint.ToString());
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
    }
    else
    {
      builder.OpenElement(50, "div");
      builder.AddAttribute(51, "class", "col-auto align-self-end");
      builder.AddContent(52, ": ");
      builder.AddContent(53, context.Port);
      builder.CloseElement();
    }

    builder.CloseElement();
  };

  private static RenderFragment AppCell(ClientHost context) => builder =>
  {
    builder.AddContent(60, context.FullAppName);
  };

  private static RenderFragment CarsCell(ClientHost context) => builder =>
  {
    // Sessions without a car are skipped; sessions with cars A and B plus one without give "A, B",
    // and no cars give an empty cell.
    builder.AddContent(67, string.Join(", ", context.ClientSessions
      .Select(cs => cs.Car)
      .Where(c => c != null)
      .Select(c => c.Name)));
  };

  private static RenderFragment LastSeenCell(ClientHost context) => builder =>
  {
    builder.AddContent(76, context.LastSeenLocal);
    // The same MinValue marker as in HostCell adds a red note under the last-seen time.
    if (context.ClientEndpointValidUtc == DateTime.MinValue)
    {
      builder.AddMarkupContent(77, "<div class=\"text-bg-danger\"> (Network interface disabled!)</div>");
    }
  };
}
