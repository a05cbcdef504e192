#nullable disable
namespace SelveVio.Telemetry
{
  /// <summary>
  /// Public and int-backed; IxdalinDataStream is zero and the default.
  /// </summary>
  public enum StreamType
  {
    IxdalinDataStream,
    UDPProxy,
    MCastProxy,
  }
}
