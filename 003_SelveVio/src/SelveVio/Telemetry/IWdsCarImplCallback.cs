/*
 * Callback that creates car streams and reports their stream type.
 */
#nullable disable
namespace SelveVio.Telemetry
{
  internal interface IWdsCarImplCallback
  {
    IWdsCarStream NewCarStream();

    StreamType StreamType { get; }
  }
}
