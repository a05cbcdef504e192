/*
 * Shows the service's client sessions in a BlazorBootstrap grid with Client, Application and
 * IP-Address columns. The grid instance is captured by reference during rendering. Changes to
 * ClientSessions ask the grid to reload through a handler that is subscribed in OnInitialized and
 * removed in Dispose.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelveVio.Sessions;

namespace SelveVio.Components.Pages.Monitor;

[Authorize]
public class MonitorClientSessions : ComponentBase, IDisposable
{
  [Inject]
  private Service Service { get; set; } = default!;

  /// <summary>
  /// Set by the reference capture in BuildRenderTree, and stays null until the grid has rendered
  /// once.
  /// </summary>
  Grid<ClientSession> Grid = default!;

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<Card>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
    {
      card.OpenComponent<CardHeader>(2);
      card.AddComponentParameter(3, "Color", CardColor.Dark);
      card.AddAttribute(4, "ChildContent", (RenderFragment)(header => header.AddMarkupContent(5, "\r\n    Client Sessions\r\n  ")));
      card.CloseComponent();

      card.OpenComponent<Grid<ClientSession>>(7);
      // The cast is a reference conversion, so the grid gets the observable collection itself and
      // a reload reads its current contents.
      card.AddComponentParameter(8, "Data", (IEnumerable<ClientSession>)Service.ClientSessions);
      card.AddComponentParameter(9, "Class", "table table-hover table-bordered table-striped");
      card.AddComponentParameter(10, "HeaderRowCssClass", "bg-secondary text-white border-bottom-0");
      card.AddAttribute(11, "ChildContent", (RenderFragment)(columns =>
      {
        AddColumn(columns, "Client", session => session.ClientName);
        AddColumn(columns, "Application", session => session.ClientHost.FullAppName);
        AddColumn(columns, "IP-Address", session => session.TcpEndpoint);
      }));
      card.AddComponentReferenceCapture(26, value => Grid = (Grid<ClientSession>)value);
      card.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Adds one grid column whose header is headerText and whose cells show the selector's result for
  /// each row's session.
  /// </summary>
  private static void AddColumn(RenderTreeBuilder builder, string headerText, Func<ClientSession, object?> value)
  {
    builder.OpenComponent<GridColumn<ClientSession>>(0);
    builder.AddComponentParameter(1, "HeaderText", headerText);
    builder.AddAttribute(2, "ChildContent", (RenderFragment<ClientSession>)(context => cell => cell.AddContent(0, value(context))));
    builder.CloseComponent();
  }

  protected override void OnInitialized()
  {
    base.OnInitialized();

    // Dispose removes this handler, so the service's collection does not keep calling a disposed
    // component.
    Service.ClientSessions.CollectionChanged += ClientSessions_Changed;
  }

  public void Dispose()
  {
    Service.ClientSessions.CollectionChanged -= ClientSessions_Changed;
  }

  private void ClientSessions_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
  {
    // Asks the grid to reload Data on the renderer's dispatcher. Before the grid has rendered
    // there is nothing to reload: its first render reads Data itself.
    InvokeAsync(() => Grid?.RefreshDataAsync() ?? Task.CompletedTask);
  }
}
