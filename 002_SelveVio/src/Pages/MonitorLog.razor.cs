/*
 * Shows the model's log entries in a grid that refreshes as the log changes. When AutoScroll is on
 * and the card is expanded, it also scrolls to the last row through a JavaScript function. Change
 * events, which may come from other threads, are merged into one queued refresh on the component's
 * dispatcher. The grid reads an array snapshot of the entries through LogEntriesDataProvider.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SelveVio.Models;
using SelveVio.Shared;

namespace SelveVio.Pages
{
  [Authorize]
  public partial class MonitorLog : ComponentBase, IDisposable
  {
    private bool HasChangedInvoked;
    private CollapsibleCard CollapsibleCard = null!;
    [Inject] private SelveVioModel Model { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    public bool AutoScroll { get; set; } = true ;

    Grid<LogEntry> LogGrid = null!;

    protected override void OnInitialized()
    {
      Model.LogEntries.CollectionChanged += LogEntries_Changed;

      base.OnInitialized();
    }

    public void Dispose()
    {
      Model.LogEntries.CollectionChanged -= LogEntries_Changed;
    }

    /// <summary>
    /// Called when the log has changed
    /// Aggregate changes since last call because they can occur on different threads and on high volume
    /// </summary>
    public void LogEntries_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
      // While a refresh is queued, further events are dropped. The flag is cleared at the start of
      // the queued work, so changes arriving during it queue another refresh.
      if (HasChangedInvoked)
      {
        return;
      }
      HasChangedInvoked = true;

      _ = InvokeAsync(() =>
      {
        HasChangedInvoked = false;
        try
        {
          LogGrid.RefreshDataAsync();

          if ( AutoScroll && !CollapsibleCard.IsCollapsed)
          {
            JSRuntime.InvokeVoidAsync("scrollTableToLastRow", LogGrid.Id);
          }
        }
        catch { }
      });
    }

    private async Task<GridDataProviderResult<LogEntry>> LogEntriesDataProvider(GridDataProviderRequest<LogEntry> request)
    {
      // The grid's sorting and paging request is applied to an array snapshot of the entries, not
      // to the live collection.
      return await Task.FromResult(request.ApplyTo(Model.LogEntries.ToArrayLocked()));
    }
  }
}
