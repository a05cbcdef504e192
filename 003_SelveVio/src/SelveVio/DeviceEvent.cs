namespace SelveVio
{
  /// <summary>
  /// Public read-only view of an event reported by the logging device.
  /// </summary>
  public interface DeviceEvent
  {
    ushort AppPID { get; }
    byte Facility { get; }
    uint EventID { get; }
    string ApplicationName { get; }
    string EventName { get; }
    string EventText { get; }
    DeviceEventSeverity Severity { get; }
    uint TimeStamp { get; }
    uint Duration { get; }
  }
}
