using System;

#nullable disable
namespace SelveVio.ExternalTelemetry
{
  /// <summary>
  /// Extends SelveVio.Telemetry.IStreamAnalyzer, of the same name, with a DataReceived event.
  /// </summary>
  internal interface IStreamAnalyzer : SelveVio.Telemetry.IStreamAnalyzer, IDisposable
  {
    internal event EventHandler<DataReceivedEventArgs> DataReceived;
  }
}
