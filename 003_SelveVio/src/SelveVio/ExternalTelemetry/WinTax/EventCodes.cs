/*
 * Event codes, with only DST_EVENT_LAP_CLOSED defined, as value 1.
 */
namespace SelveVio.ExternalTelemetry.WinTax
{
  internal enum EventCodes
  {
    DST_EVENT_LAP_CLOSED = 1,
  }
}
