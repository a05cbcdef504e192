/*
 * Direct link source contract exposing its WebSocketClient, an editable name, region and token,
 * and a bytes-per-second rate.
 */
using SelveVio.Receiver;

#nullable disable
namespace SelveVio.DirectLink
{
  public interface IDirectLinkDataSource
  {
    WebSocketClient WebSocketClient { get; }

    string Name { get; set; }

    string Region { get; set; }

    string Token { get; set; }

    int BytesPerSecond { get; }
  }
}
