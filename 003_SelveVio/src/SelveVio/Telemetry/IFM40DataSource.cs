/*
 * Cloneable source reporting whether it has started, bytes and packets per second, and total bytes
 * received.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace SelveVio.Telemetry
{
  [ComVisible(false)]
  public interface IFM40DataSource : ICloneable
  {
    bool IsStarted { get; }

    int BytesPerSecond { get; }

    int PacketsPerSecond { get; }

    int TotalBytesReceived { get; }
  }
}
