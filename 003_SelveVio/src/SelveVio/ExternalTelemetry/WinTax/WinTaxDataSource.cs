/*
 * Runs WinTax acquisition on its own thread. On start it first restarts any started sub-streams so
 * that they resubscribe to this instance. It then launches a loop that polls the data flow every
 * 100 ms until the stop token is cancelled. The loop rebuilds the car's configuration whenever the
 * table changes, passes lap triggers to the current stream and forwards channel values. OnStop
 * cancels the token and returns a task that completes when the thread has shut the data flow down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelDSTClient4.Net;
using Data = SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry.WinTax;

partial class WinTaxDataSource : Data.DataSourceImpl<WinTaxDataSource>, IStreamAnalyzer, Data.IStreamAnalyzer
{
    DcpConfigEx DcpConfig { get; } = new DcpConfigEx();
    EventHandler<DataReceivedEventArgs>? DataReceived;
    event EventHandler<DataReceivedEventArgs> IStreamAnalyzer.DataReceived { add { DataReceived += value; } remove { DataReceived -= value; } }

    WinTaxCar Car { get { return (WinTaxCar)base.Car; } }

    StreamAnalyzer Analyzer { get { return (StreamAnalyzer)base.Analyzer; } }
    CancellationTokenSource StopAcquisition = new CancellationTokenSource();
    Task AcquisitionTask = Task.CompletedTask;

    public WinTaxDataSource()
    {
    }

    void IDisposable.Dispose()
    {
    }

    private protected override void OnStart()
    {
        // A child's data source captures the parent's source when it starts, so started children
        // are stopped and started again to pick up this instance.
        foreach (var c in Car.SubStreamsSafe.Where(c => c.IsStarted))
        {
            c.Stop().Wait();
            c.Start();
        }

        // The thread completes this task when it exits, which lets OnStop return something callers
        // can await.
        var taskCompletionSource = new TaskCompletionSource<int>();
        AcquisitionTask = taskCompletionSource.Task;
        StopAcquisition = new CancellationTokenSource();
        new Thread(() =>
        {
            RunAcquisition(StopAcquisition.Token);
            taskCompletionSource.SetResult(0);
        }).Start();
    }

    private protected override Task OnStop()
    {
        StopAcquisition.Cancel();
        return AcquisitionTask;
    }

    public void RunAcquisition(CancellationToken stopThread)
    {
        // Set at first so the configuration is built as soon as a table is acquired.
        bool initDcpConfig = true;
        WinTaxDataFlow? DataFlow = null;
        try
        {
            DataFlow = new WinTaxDataFlow();
            DataFlow.StartAcquisition(Car);

            int totalFrames = 0;
            DateTime lastTableAcquisition = DateTime.Now;

            while (stopThread.IsCancellationRequested == false)
            {
                Thread.Sleep(100);

                DataFlow.UpdateAcquisitionStatus();
                if (DataFlow.TableChanged)
                {
                    initDcpConfig = true;
                }

                // Channels and configuration stay untouched until the flow reports an acquired
                // table.
                if (DataFlow.TableAcquired == false) continue;

                DataFlow.RefreshChannels(out tTimestamp lapTriggerTimestamp);

                var newTotalFrames = DataFlow.TotalFrames;
                // Rebuilds the configuration after a table change, or while no frames have been
                // received yet.
                if (newTotalFrames == 0 || initDcpConfig)
                {
                    initDcpConfig = false;
                    Car.InitializeDcpConfig(DcpConfig, DataFlow);
                }

                if (lapTriggerTimestamp.IsValid && Car.CurrentStream != null)
                {
                    // Converted from 100 ns units to 10000 ticks per second (0.1 ms), the timestamp
                    // resolution of the sample groups.
                    Car.CurrentStream.ForceLapTriggerTimestamp = lapTriggerTimestamp.ToUInt32(10000);
                }

                // Records when the frame count last moved, which is the base for the back-fill
                // window below.
                if (totalFrames != newTotalFrames)
                {
                    totalFrames = newTotalFrames;
                    lastTableAcquisition = DateTime.Now;
                }

                // For example, BackFillDelay 0.3 gives max(0.6, 5) = 5 s and 4 gives 8 s; after
                // that many seconds without new frames, no more data is expected.
                bool moreDataExpected = (DateTime.Now - lastTableAcquisition).TotalSeconds < Math.Max(Car.BackFillDelay * 2, 5);
                GetAndForwardChannelValues(DataFlow!, moreDataExpected);
            }
        }
        catch (Exception ex)
        {
            System.Logging.Write(ex, true);
        }

        // Stopping is attempted even after the loop fails, and its own failure is logged so that
        // Dispose still runs.
        try
        {
            DataFlow?.StopAcquisition();
        }
        catch (Exception ex)
        {
            System.Logging.Write(ex, true);
        }
        DataFlow?.Dispose();
    }

    public void Reset()
    {
        new NotImplementedException();
    }

    public void AppendBytes(Span<byte> bytes)
    {
        new NotSupportedException();
    }
}
