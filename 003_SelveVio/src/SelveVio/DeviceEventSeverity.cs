/*
 * Eight severity levels in syslog order, from Emergency at 0 to Debug at 7.
 */
#nullable disable
namespace SelveVio
{
  public enum DeviceEventSeverity
  {
    Emergency,
    Alert,
    Critical,
    Error,
    Warning,
    Notice,
    Info,
    Debug,
  }
}
