/*
 * Clonable telemetry source: Start receives its owner, Stop completes asynchronously, and events
 * report restarts and received data.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#nullable disable
namespace SelveVio.Telemetry
{
  [ComVisible(false)]
  internal interface IDataSource : IFM40DataSource, ICloneable
  {
    event EventHandler Restart;

    event EventHandler<DataReceivedEventArgs> DataReceived;

    void Start(IDataSourceOwner carImpl);

    Task Stop();

    void CopyFrom(IDataSource srcDataSource);

    void UpdateStatistics();
  }
}
