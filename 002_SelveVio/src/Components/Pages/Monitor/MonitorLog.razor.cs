/*
 * Keeps a log grid in step with the model's log entries. The handler, subscribed in OnInitialized
 * and removed in Dispose, queues one refresh on the renderer's context and then can scroll the
 * table to its last row through JavaScript.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using BlazorBootstrap;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SelveVio.Components.Shared;
using SelveVio.Models;

namespace SelveVio.Components.Pages.Monitor;

[Authorize]
public partial class MonitorLog : ComponentBase, IDisposable
{
    public bool AutoScroll { get; set; } = true;
#pragma warning disable CS8618, CS9264
    [Inject] SelveVioModel Model { get; set; }
    [Inject] IJSRuntime JSRuntime { get; set; }
#pragma warning restore CS8618, CS9264
    private bool HasChangedInvoked;

    protected override void OnInitialized()
    {
        Model.LogEntries.CollectionChanged += LogEntries_Changed;
        base.OnInitialized();
    }

    public void Dispose()
    {
        Model.LogEntries.CollectionChanged -= LogEntries_Changed;
    }

    public void LogEntries_Changed(object? sender, NotifyCollectionChangedEventArgs args) {
        // Events that arrive while a refresh is already queued are dropped, since the queued
        // refresh reads the whole list and covers them.
        if (HasChangedInvoked) return;
        HasChangedInvoked = true;
        _ = InvokeAsync(() =>
        {
            // Cleared before refreshing so that changes made during the refresh queue another one.
            HasChangedInvoked = false;
            try
            {
                _ = LogGrid.RefreshDataAsync();
                if (AutoScroll && !CollapsibleCard.IsCollapsed)
                {
                    _ = JSRuntime.InvokeVoidAsync("scrollTableToLastRow", LogGrid.Id);
                }
            }
            catch {}
        });
    }

    private CollapsibleCard CollapsibleCard;
    private Grid<LogEntry> LogGrid;

    private async Task<GridDataProviderResult<LogEntry>> LogEntriesDataProvider(GridDataProviderRequest<LogEntry> request)
    { 
        // Takes a snapshot under the lock, and ApplyTo then pages and sorts that array to suit the
        // grid's request.
        return await Task.FromResult(request.ApplyTo(Model.LogEntries.ToArrayLocked()));
    }
}
