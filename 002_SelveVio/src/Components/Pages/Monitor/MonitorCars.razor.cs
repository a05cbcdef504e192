/*
 * Renders a card listing every entry of the injected model's Connections collection, sending each
 * entry by its runtime type to a render method that emits a MonitorHeader with title, left and
 * right button fragments, and MonitorRow children showing packet and byte rates. The render tree
 * is built by hand with RenderTreeBuilder: each nested RenderFragment has its own sequence
 * numbers, and a number repeated inside a loop is expected because the diff matches frames by
 * source position. The component re-renders when Connections changes and on every tick of
 * Program.TimerElapsed, both marshalled onto the renderer with InvokeAsync, and Dispose removes
 * those handlers.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelveVio.Components.Shared;
using SelveVio.DirectLink;
using SelveVio.ExternalTelemetry;
using SelveVio.ExternalTelemetry.WinTax;
using SelveVio.TELLEZA;
using SelveVio.Models;
using SelveVio.Telemetry;
using WebSocketClient = SelveVio.DirectLink.WebSocketClient;

namespace SelveVio.Components.Pages.Monitor;

[Authorize]
public class MonitorCars : ComponentBase, IDisposable
{
  /// <summary>
  /// Filled by dependency injection before OnInitialized runs, so it is set whenever the handlers
  /// and BuildRenderTree use it.
  /// </summary>
  [Inject]
  private SelveVioModel Model { get; set; } = default!;

  /// <summary>
  /// Reassigned inside each FM40 car's ButtonsRight fragment just before it is written out, so one
  /// field serves every car and its value only matters during that fragment's run.
  /// </summary>
  string? droppedText;

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<Card>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
    {
      card.OpenComponent<CardHeader>(2);
      card.AddComponentParameter(3, "Color", CardColor.Dark);
      card.AddAttribute(4, "ChildContent", (RenderFragment)(header => header.AddMarkupContent(5, "\r\n    Car Monitor\r\n  ")));
      card.CloseComponent();

      // Entries that match none of the cases render nothing.
      foreach (var item in Model.Connections)
      {
        switch (item)
        {
          case WebsocketConnection webSocketConn:
            RenderWebsocketConnection(card, webSocketConn);
            break;
          case FM40Car fm40Car:
            RenderFM40Car(card, fm40Car);
            break;
          case TELLEZACar tellezaCar:
            RenderTELLEZACar(card, tellezaCar);
            break;
          // WinTaxChildCar entries are skipped at this level because RenderExternalCar shows them
          // as sub-rows under their WinTaxCar through SubStreamsSafe.
          case WinTaxChildCar:
            break;
          case ExternalTelemetry.Car extCar:
            RenderExternalCar(card, extCar);
            break;
        }
      }
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Renders one DirectLink connection as a header and a list of rows. The header shows the region
  /// and the token, plus a red marker when the client is disconnected or its token is taken. Each
  /// car in Items gets one MonitorRow with play and export buttons and a status suffix that depends
  /// on the car's concrete type.
  /// </summary>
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
      // Any other state adds no marker.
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
      foreach (ICar car in webSocketConn.Items)
      {
        IDirectLinkDataSource dataSource = car.DirectLinkDataSource;
        rows.OpenComponent<MonitorRow>(18);
        rows.AddComponentParameter(19, "PacketsPerSecond", car.PacketsPerSecond);
        rows.AddComponentParameter(20, "BytesPerSecond", dataSource.BytesPerSecond);
        rows.AddAttribute(21, "ButtonsLeft", CarButton<PlayButton>(car));
        rows.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
        {
          content.AddContent(25, car.Name);
          if (car is FM40Car fm40Car)
          {
            // The forwarding target is named only for the two proxy stream types, so other FM40
            // streams show just the name.
            if (fm40Car.StreamType == StreamType.UDPProxy || fm40Car.StreamType == StreamType.MCastProxy)
              content.AddContent(26, " forwarding to " + fm40Car.ForwardTo);
          }
          else if (car is TELLEZACar tellezaCar)
          {
            content.AddContent(27, GetDecoderStateText(tellezaCar));
          }
        }));
        rows.AddAttribute(28, "ButtonsRight", CarButton<ExportButton>(car));
        rows.CloseComponent();
      }
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Text is appended directly after the car name, hence the leading space. The ident is printed as
  /// hex, so 255 gives " (DCP loaded: FF)". DcpLoaded and Data show the same text.
  /// </summary>
  private static string GetDecoderStateText(TELLEZACar car) => car.StreamState switch
  {
    DecoderState.Idle => " Idle",
    DecoderState.DcpNotAvailable => $" (DCP missing: {car.StreamDcpIdent:X})",
    DecoderState.DcpLoaded or DecoderState.Data => $" (DCP loaded: {car.StreamDcpIdent:X})",
    _ => $" (Unknown state: {car.StreamState})"
  };

  /// <summary>
  /// Renders an FM40 car as a header with a stream type label, then one row per data source
  /// describing what it listens on, then a final row with the forwarding target.
  /// </summary>
  private void RenderFM40Car(RenderTreeBuilder builder, FM40Car fm40Car)
  {
    // Every stream type other than the two proxies is labelled LTE65.
    string streamType = fm40Car.StreamType switch
    {
      StreamType.UDPProxy => "UDP Proxy",
      StreamType.MCastProxy => "Multicast Proxy",
      _ => "LTE65"
    };

    builder.OpenComponent<MonitorHeader>(31);
    builder.AddAttribute(32, "Title", (RenderFragment)(title =>
    {
      title.AddContent(33, fm40Car.Name);
      title.AddContent(34, " (");
      title.AddContent(35, streamType);
      title.AddContent(36, ")");
    }));
    builder.AddAttribute(37, "ButtonsLeft", CarButton<PlayButton>(fm40Car));
    builder.AddAttribute(40, "ButtonsRight", (RenderFragment)(buttons =>
    {
      buttons.OpenComponent<ExportButton>(41);
      buttons.AddComponentParameter(42, "Car", fm40Car);
      buttons.CloseComponent();
      // With 12 skipped packets per second the text is "(12 P/s dropped)". With 0 it is empty, so
      // the right side reads only e.g. "340 P/s ".
      if (fm40Car.SkippedPacketsPerSecond != 0)
        droppedText = $"({fm40Car.SkippedPacketsPerSecond} P/s dropped)";
      else
        droppedText = string.Empty;
      buttons.AddContent(43, fm40Car.PacketsPerSecond);
      buttons.AddContent(44, " P/s ");
      buttons.AddContent(45, droppedText);
    }));
    builder.AddAttribute(46, "ChildContent", (RenderFragment)(rows =>
    {
      // Cast throws InvalidCastException if any entry of XmlDataSources does not implement
      // IFM40DataSource.
      foreach (IFM40DataSource dataSource in fm40Car.XmlDataSources.Cast<IFM40DataSource>())
      {
        rows.OpenComponent<MonitorRow>(47);
        rows.AddComponentParameter(48, "PacketsPerSecond", dataSource.PacketsPerSecond);
        rows.AddComponentParameter(49, "BytesPerSecond", dataSource.BytesPerSecond);
        rows.AddAttribute(50, "ChildContent", (RenderFragment)(content =>
        {
          if (dataSource is DataSourceUdp udp)
          {
            // A null, empty or whitespace multicast address counts as plain unicast and shows only
            // the port; otherwise the group, the port and the local interface are shown.
            if (udp.MCastAddr.AsSpan().IsWhiteSpace())
            {
              content.OpenElement(51, "div");
              content.AddContent(52, "Receiving UDP-Port ");
              content.AddContent(53, udp.Port);
              content.CloseElement();
            }
            else
            {
              content.OpenElement(54, "div");
              content.AddContent(55, "Receiving ");
              content.AddContent(56, udp.MCastAddr);
              content.AddContent(57, ":");
              content.AddContent(58, udp.Port);
              content.AddContent(59, " on interface ");
              content.AddContent(60, udp.LocalAddr);
              content.CloseElement();
            }
          }
          else
          {
            // Any source type other than DataSourceUdp is reported by its type name instead of its
            // addresses.
            content.OpenElement(61, "div");
            content.AddContent(62, "Datasource not implemented: ");
            content.AddContent(63, dataSource.GetType().Name);
            content.CloseElement();
          }
        }));
        rows.CloseComponent();
      }

      // This trailing row is always emitted, and for IxdalinDataStream it has no content.
      rows.OpenComponent<MonitorRow>(64);
      rows.AddAttribute(65, "ChildContent", (RenderFragment)(content =>
      {
        if (fm40Car.StreamType != StreamType.IxdalinDataStream)
        {
          content.OpenElement(66, "div");
          content.AddContent(67, "Forward to: ");
          content.AddContent(68, fm40Car.ForwardTo);
          content.CloseElement();
        }
      }));
      rows.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Renders a TELLEZA car as a header with one row giving its rates and the IP and port it listens
  /// on.
  /// </summary>
  private void RenderTELLEZACar(RenderTreeBuilder builder, TELLEZACar tellezaCar)
  {
    builder.OpenComponent<MonitorHeader>(69);
    builder.AddAttribute(70, "Title", (RenderFragment)(title =>
    {
      title.AddContent(71, tellezaCar.Name);
      title.AddContent(72, " (TELLEZA)");
    }));
    builder.AddAttribute(73, "ButtonsLeft", CarButton<PlayButton>(tellezaCar));
    builder.AddAttribute(76, "ChildContent", (RenderFragment)(rows =>
    {
      rows.OpenComponent<MonitorRow>(77);
      rows.AddComponentParameter(78, "PacketsPerSecond", tellezaCar.PacketsPerSecond);
      rows.AddComponentParameter(79, "BytesPerSecond", tellezaCar.BytesPerSecond);
      rows.AddAttribute(80, "ChildContent", (RenderFragment)(content =>
      {
        content.AddMarkupContent(81, "\r\n            UDP-Port: ");
        content.AddContent(82, tellezaCar.ListenOnIP);
        content.AddContent(83, ":");
        content.AddContent(84, tellezaCar.ListenOnPort);
      }));
      rows.CloseComponent();
    }));
    builder.AddAttribute(85, "ButtonsRight", CarButton<ExportButton>(tellezaCar));
    builder.CloseComponent();
  }

  /// <summary>
  /// Renders an external telemetry car. A WinTaxCar gets a status row and, when it has sub-streams,
  /// a nested header listing each WinTaxChildCar with its own buttons. Any other external car gets
  /// one row with its protocol and port.
  /// </summary>
  private void RenderExternalCar(RenderTreeBuilder builder, ExternalTelemetry.Car extCar)
  {
    builder.OpenComponent<MonitorHeader>(88);
    builder.AddAttribute(89, "Title", (RenderFragment)(title =>
    {
      title.AddContent(90, extCar.Name);
      title.AddContent(91, " (");
      title.AddContent(92, extCar.UIType);
      title.AddContent(93, ")");
    }));
    builder.AddAttribute(94, "ButtonsLeft", CarButton<PlayButton>(extCar));
    builder.AddAttribute(97, "ChildContent", (RenderFragment)(rows =>
    {
      if (extCar is WinTaxCar winTaxCar)
      {
        rows.OpenComponent<MonitorRow>(98);
        rows.AddComponentParameter(99, "PacketsPerSecond", winTaxCar.PacketsPerSecond);
        rows.AddAttribute(100, "ChildContent", (RenderFragment)(content =>
        {
          // IsSupported is static, so every WinTax card shows the same status; when it is false,
          // the row is red and the stream address is not shown.
          string text = WinTaxCar.IsSupported
            ? $"WinTax Multicast stream: {winTaxCar.MCastAddr}:{winTaxCar.MCastPort}"
            : "WinTax telemetry library TelDSTClient4 not installed/loaded";
          string cssClass = WinTaxCar.IsSupported ? "" : "text-danger";
          content.OpenElement(101, "div");
          content.AddAttribute(102, "class", cssClass);
          content.AddContent(103, text);
          content.CloseElement();
        }));
        rows.CloseComponent();

        // The sub-streams are read once, so the emptiness check and the rows built later work from
        // the same array. The nested header is left out entirely when the array is empty.
        WinTaxChildCar[] subStreams = winTaxCar.SubStreamsSafe;
        if (subStreams.Length != 0)
        {
          rows.OpenComponent<MonitorHeader>(104);
          rows.AddAttribute(105, "ChildContent", (RenderFragment)(subRows =>
          {
            foreach (WinTaxChildCar car in subStreams.ToArray())
            {
              subRows.OpenComponent<MonitorRow>(106);
              subRows.AddComponentParameter(107, "PacketsPerSecond", car.PacketsPerSecond);
              subRows.AddAttribute(108, "ChildContent", (RenderFragment)(content => content.AddContent(109, car.Name)));
              subRows.AddAttribute(110, "ButtonsLeft", CarButton<PlayButton>(car));
              subRows.AddAttribute(113, "ButtonsRight", CarButton<ExportButton>(car));
              subRows.CloseComponent();
            }
          }));
          rows.CloseComponent();
        }
      }
      else
      {
        rows.OpenComponent<MonitorRow>(116);
        rows.AddComponentParameter(117, "PacketsPerSecond", extCar.PacketsPerSecond);
        rows.AddComponentParameter(118, "BytesPerSecond", extCar.BytesPerSecond);
        rows.AddAttribute(119, "ChildContent", (RenderFragment)(content =>
        {
          // A TCP car listening on port 5000 shows "TCP-Port: 5000".
          content.AddContent(120, extCar.UseTCP ? "TCP" : "UDP");
          content.AddContent(121, "-Port: ");
          content.AddContent(122, extCar.ListenOnPort);
        }));
        rows.CloseComponent();
      }
    }));
    builder.AddAttribute(123, "ButtonsRight", CarButton<ExportButton>(extCar));
    builder.CloseComponent();
  }

  /// <summary>
  /// Returns a fragment that renders one TButton with its Car parameter set to car. The lambda
  /// captures car, so each call gives a fragment bound to its own car. Sequence numbers start at 0
  /// because they belong to this fragment alone.
  /// </summary>
  private static RenderFragment CarButton<TButton>(ICar car) where TButton : IComponent => button =>
  {
    button.OpenComponent<TButton>(0);
    button.AddComponentParameter(1, "Car", car);
    button.CloseComponent();
  };

  protected override void OnInitialized()
  {
    base.OnInitialized();

    // Both handlers are removed in Dispose. Without that, the model collection and the static
    // timer event would keep references to this component and keep calling it after it is gone.
    Model.Connections.CollectionChanged += OnCarsChanged;
    Program.TimerElapsed += OnRefreshTimer;
  }

  public void Dispose()
  {
    Model.Connections.CollectionChanged -= OnCarsChanged;
    Program.TimerElapsed -= OnRefreshTimer;
  }

  private void OnCarsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
  {
    // Collection and timer events may be raised off the renderer's dispatcher, so InvokeAsync is
    // used to run StateHasChanged on it.
    InvokeAsync(() => StateHasChanged());
  }

  private void OnRefreshTimer(object? sender, EventArgs args)
  {
    InvokeAsync(() =>
    {
      // Any exception from the re-render request is swallowed here so a single tick cannot fault
      // the dispatched callback; the next tick tries again.
      try
      {
        StateHasChanged();
      }
      catch { }
    });
  }
}
