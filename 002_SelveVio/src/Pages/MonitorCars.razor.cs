/*
 * Renders a card that lists every entry of the injected model's connection collection, picking a
 * section layout from each entry's runtime type. A DirectLink websocket connection becomes one
 * section with a row per car. An FM40, TELLEZA or external-telemetry car becomes a section showing
 * its listening ports and packet or byte rates. Entries of any other type are skipped. Rates stay
 * current because both a collection-change handler and a global timer handler trigger a rerender
 * through InvokeAsync. These handlers are subscribed in OnInitialized and must be removed in
 * Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Concurrent;
using BlazorBootstrap;
using System.Collections.Specialized;
using SelveVio.DirectLink;
using SelveVio.TELLEZA;
using SelveVio.Models;
using SelveVio.Shared;
using SelveVio.Telemetry;

namespace SelveVio.Pages
{
  /// <summary>
  /// Only authenticated users can open this page. The render tree is built by hand, so every
  /// sequence number below is a fixed literal tied to its call site.
  /// </summary>
  [Authorize]
  public class MonitorCars : ComponentBase, IDisposable
  {
    /// <summary>
    /// Shared model whose Connections collection raises CollectionChanged; both rendering and the
    /// subscriptions read it.
    /// </summary>
    [Inject] private Models.SelveVioModel Model { get; set; }
    /// <summary>
    /// Written during every FM40 header render and read right after, so it only ever holds the text
    /// of the car most recently drawn.
    /// </summary>
    private string droppedText;

    /// <summary>
    /// The helpers all draw into the card's builder, so each uses its own range of sequence
    /// numbers. Reusing one number across loop iterations is allowed because it marks a source
    /// position, not an element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<Card>(0);
      builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
      {
        card.OpenComponent<CardHeader>(2);
        card.AddAttribute(3, "Color", CardColor.Dark);
        card.AddAttribute(4, "ChildContent", (RenderFragment)(header => header.AddMarkupContent(5, "\r\n    Car Monitor\r\n  ")));
        card.CloseComponent();

        // The first matching type check wins, and an entry matching none of the four types renders
        // nothing.
        foreach (object c in Model.Connections)
        {
          if (c is WebsocketConnection webSocketConn)
            RenderWebsocketConnection(card, webSocketConn);
          else if (c is FM40Car fm40Car)
            RenderFm40Car(card, fm40Car);
          else if (c is TELLEZACar tellezaCar)
            RenderTellezaCar(card, tellezaCar);
          else if (c is ExternalTelemetry.Car extCar)
            RenderExternalCar(card, extCar);
        }
      }));
      builder.CloseComponent();
    }

    private void RenderWebsocketConnection(RenderTreeBuilder builder, WebsocketConnection webSocketConn)
    {
      builder.OpenComponent<MonitorHeader>(6);
      builder.AddAttribute(7, "Title", (RenderFragment)(title =>
      {
        title.AddMarkupContent(8, "\r\n          DirectLink: ");
        title.AddContent(9, webSocketConn.Region);
        title.AddContent(10, " / ");
        title.OpenElement(11, "div");
        title.AddAttribute(12, "class", "d-inline");
        title.AddAttribute(13, "title", "Token from RaceConnect Consumer");
        title.AddContent(14, webSocketConn.ObfuscatedToken);
        title.CloseElement();
        // Only Disconnected and TokenInUse add a red note; every other state leaves the title as
        // region and token.
        switch (webSocketConn.WebSocketClient.State)
        {
          case WebSocketClient.eState.Disconnected:
            title.AddMarkupContent(15, "<div class=\"text-danger\">&nbsp;(Disconnected)</div>");
            break;
          case WebSocketClient.eState.TokenInUse:
            title.AddMarkupContent(16, "<div class=\"text-danger\">&nbsp;(Token in use !)</div>");
            break;
        }
      }));
      builder.AddAttribute(17, "ChildContent", (RenderFragment)(rows =>
      {
        // One MonitorRow per car; the byte rate comes from the car's DirectLink data source, while
        // the packet rate comes from the car itself.
        foreach (ICar car in webSocketConn.Items)
        {
          IDirectLinkDataSource dataSource = car.DirectLinkDataSource;
          rows.OpenComponent<MonitorRow>(18);
          rows.AddAttribute(19, "PacketsPerSecond", car.PacketsPerSecond);
          rows.AddAttribute(20, "BytesPerSecond", dataSource.BytesPerSecond);
          rows.AddAttribute(21, "ButtonsLeft", (RenderFragment)(left =>
          {
            left.OpenComponent<PlayButton>(22);
            left.AddAttribute(23, "Car", car);
            left.CloseComponent();
          }));
          rows.AddAttribute(24, "ChildContent", (RenderFragment)(row =>
          {
            row.AddContent(25, car.Name);
            // Only TELLEZA cars get a decoder state suffix. Other cars show just their name.
            if (car is TELLEZACar telleza)
            {
              string state;
              switch (telleza.StreamState)
              {
                case DecoderState.Idle:
                  state = " Idle";
                  break;
                case DecoderState.DcpMissing:
                  // The :X format prints the identifier as uppercase hex, so 255 shows as "(DCP
                  // missing: FF)".
                  state = $" (DCP missing: {telleza.StreamDcpIdent:X})";
                  break;
                case DecoderState.DcpLoaded:
                // Loaded and Decoding share one label, so the row does not tell whether decoding
                // has started.
                case DecoderState.Decoding:
                  state = $" (DCP loaded: {telleza.StreamDcpIdent:X})";
                  break;
                default:
                  state = $" (Unknown state: {telleza.StreamState})";
                  break;
              }
              row.AddContent(26, state);
            }
          }));
          rows.AddAttribute(27, "ButtonsRight", (RenderFragment)(right =>
          {
            right.OpenComponent<ExportButton>(28);
            right.AddAttribute(29, "Car", car);
            right.CloseComponent();
          }));
          rows.CloseComponent();
        }
      }));
      builder.CloseComponent();
    }

    private void RenderFm40Car(RenderTreeBuilder builder, FM40Car fm40Car)
    {
      builder.OpenComponent<MonitorHeader>(30);
      builder.AddAttribute(31, "Title", (RenderFragment)(title =>
      {
        title.AddContent(32, fm40Car.Name);
        title.AddContent(33, " (LTE65)");
      }));
      builder.AddAttribute(34, "ButtonsLeft", (RenderFragment)(left =>
      {
        left.OpenComponent<PlayButton>(35);
        left.AddAttribute(36, "Car", (ICar)fm40Car);
        left.CloseComponent();
      }));
      builder.AddAttribute(37, "ButtonsRight", (RenderFragment)(right =>
      {
        right.OpenComponent<ExportButton>(38);
        right.AddAttribute(39, "Car", (ICar)fm40Car);
        right.CloseComponent();
        // Example: 3 skipped packets per second gives "(3 P/s dropped)", while 0 clears the text
        // so only the rate and " P/s " are shown.
        if (fm40Car.SkippedPacketsPerSecond != 0)
          droppedText = $"({fm40Car.SkippedPacketsPerSecond} P/s dropped)";
        else
          droppedText = string.Empty;
        right.AddContent(40, fm40Car.PacketsPerSecond);
        right.AddContent(41, " P/s ");
        right.AddContent(42, droppedText);
      }));
      builder.AddAttribute(43, "ChildContent", (RenderFragment)(rows =>
      {
        // Only UDP sources get rate columns; any other source type gets a row naming its runtime
        // type and no rates.
        foreach (object dataSource in fm40Car.XmlDataSources)
        {
          if (dataSource is DataSourceUdp dsUdp)
          {
            rows.OpenComponent<MonitorRow>(44);
            rows.AddAttribute(45, "PacketsPerSecond", dsUdp.PacketsPerSecond);
            rows.AddAttribute(46, "BytesPerSecond", dsUdp.BytesPerSecond);
            rows.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
            {
              row.AddMarkupContent(48, "\r\n                UDP-Port: ");
              row.AddContent(49, dsUdp.Port);
            }));
            rows.CloseComponent();
          }
          else
          {
            rows.OpenComponent<MonitorRow>(50);
            rows.AddAttribute(51, "ChildContent", (RenderFragment)(row =>
            {
              row.AddMarkupContent(52, "\r\n                Datasource not implemented: ");
              row.AddContent(53, dataSource.GetType().Name);
            }));
            rows.CloseComponent();
          }
        }
      }));
      builder.CloseComponent();
    }

    private void RenderTellezaCar(RenderTreeBuilder builder, TELLEZACar tellezaCar)
    {
      builder.OpenComponent<MonitorHeader>(54);
      builder.AddAttribute(55, "Title", (RenderFragment)(title =>
      {
        title.AddContent(56, tellezaCar.Name);
        title.AddContent(57, " (TELLEZA)");
      }));
      builder.AddAttribute(58, "ButtonsLeft", (RenderFragment)(left =>
      {
        left.OpenComponent<PlayButton>(59);
        left.AddAttribute(60, "Car", (ICar)tellezaCar);
        left.CloseComponent();
      }));
      builder.AddAttribute(61, "ChildContent", (RenderFragment)(rows =>
      {
        rows.OpenComponent<MonitorRow>(62);
        rows.AddAttribute(63, "ChildContent", (RenderFragment)(row =>
        {
          row.AddMarkupContent(64, "\r\n            UDP-Port: ");
          row.AddContent(65, tellezaCar.ListenOnIP);
          row.AddContent(66, ":");
          row.AddContent(67, tellezaCar.ListenOnPort);
        }));
        rows.CloseComponent();
      }));
      builder.AddAttribute(68, "ButtonsRight", (RenderFragment)(right =>
      {
        right.OpenComponent<ExportButton>(69);
        right.AddAttribute(70, "Car", (ICar)tellezaCar);
        right.CloseComponent();
      }));
      builder.CloseComponent();
    }

    private void RenderExternalCar(RenderTreeBuilder builder, ExternalTelemetry.Car extCar)
    {
      builder.OpenComponent<MonitorHeader>(71);
      builder.AddAttribute(72, "Title", (RenderFragment)(title =>
      {
        title.AddContent(73, extCar.Name);
        title.AddContent(74, " (External Telemetry)");
      }));
      builder.AddAttribute(75, "ButtonsLeft", (RenderFragment)(left =>
      {
        left.OpenComponent<PlayButton>(76);
        left.AddAttribute(77, "Car", (ICar)extCar);
        left.CloseComponent();
      }));
      builder.AddAttribute(78, "ChildContent", (RenderFragment)(rows =>
      {
        rows.OpenComponent<MonitorRow>(79);
        rows.AddAttribute(80, "PacketsPerSecond", extCar.PacketsPerSecond);
        // The byte rate is read from the car's FM40 data source, not from the car.
        rows.AddAttribute(81, "BytesPerSecond", extCar.FM40DataSource.BytesPerSecond);
        rows.AddAttribute(82, "ChildContent", (RenderFragment)(row =>
        {
          // The protocol word becomes the label prefix, so a TCP car on port 5000 reads "TCP-Port:
          // 5000".
          row.AddContent(83, extCar.UseTCP ? "TCP" : "UDP");
          row.AddContent(84, "-Port: ");
          row.AddContent(85, extCar.ListenOnPort);
        }));
        rows.CloseComponent();
      }));
      builder.AddAttribute(86, "ButtonsRight", (RenderFragment)(right =>
      {
        right.OpenComponent<ExportButton>(87);
        right.AddAttribute(88, "Car", (ICar)extCar);
        right.CloseComponent();
      }));
      builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes to connection changes and the application-wide timer; Dispose must remove exactly
    /// these two handlers.
    /// </summary>
    protected override void OnInitialized()
    {
      base.OnInitialized();
      Model.Connections.CollectionChanged += OnCarsChanged;
      Program.TimerElapsed += OnRefreshTimer;
    }

    /// <summary>
    /// Without these removals the model and the static timer event keep referencing this component
    /// and keep requesting renders after it is gone.
    /// </summary>
    public void Dispose()
    {
      Model.Connections.CollectionChanged -= OnCarsChanged;
      Program.TimerElapsed -= OnRefreshTimer;
    }

    private void OnCarsChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      // These events can fire outside the renderer's context, so the rerender is marshalled
      // through InvokeAsync; the returned task is not awaited.
      _ = InvokeAsync(() => StateHasChanged());
    }
    private void OnRefreshTimer(object sender, System.EventArgs args)
    {
      // Each timer tick rerenders the page so the packet and byte rates refresh. Any exception
      // thrown by StateHasChanged inside the callback is caught and dropped.
      _ = InvokeAsync(() => { try { StateHasChanged(); } catch { } });
    }
  }
}
