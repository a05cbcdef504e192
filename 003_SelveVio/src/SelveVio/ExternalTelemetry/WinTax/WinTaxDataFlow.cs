/*
 * Wraps the TelDSTDataFlow10 COM object: it starts and stops acquisition with a car's settings,
 * reads status, channels and lap properties, and works out lap-trigger timestamps.
 * StartAcquisition must run first, since it subscribes to the flow's events and fetches the lap
 * property list used by GetLapProperty. RefreshChannels pulls new frames and, after a lap-trigger
 * event, turns the frame count and lap time into a timestamp in 100 ns units.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using TelDSTClient4.Net;

namespace SelveVio.ExternalTelemetry.WinTax;

class WinTaxDataFlow : IDisposable
{
    /// <summary>
    /// The COM object reports these flags as integers, so any nonzero value counts as true.
    /// </summary>
    public bool TableChanged { get { return DataFlow.TableChanged != 0; } }
    public bool TableAcquired { get { return DataFlow.TableAcquired != 0; } }
    public int TotalFrames { get { return DataFlow.TotalFrames; } }
    public int ChannelCount { get { return DataFlow.ChanCount;  } }
    public ITelDSTChannel6 GetChannel(int index)
    {
        DataFlow.GetChan(index, out object channel);
        return (ITelDSTChannel6)channel;
    }
    public void Dispose()
    {
        DataFlow = null;
        GC.SuppressFinalize(this);
    }

    public TelDSTDataFlow10 DataFlow = new TelDSTDataFlow10Class();
    readonly List<string> DeviceNames = new List<string>();
    readonly string DeviceName = "";
    string AcqStatus = "";
    /// <summary>
    /// Starts as true, so the first refresh that brings new frames also yields a lap-trigger
    /// timestamp.
    /// </summary>
    bool LapTriggerReceived = true;
    ITelPropList LapProperties;
    uint AcqStatusBits;
    public const double BASE_NS = 1000000000d;
    /// <summary>
    /// One frame is 0.05 s, which is 50,000,000 ns.
    /// </summary>
    public const double DST_FRAME_RATE_NS = BASE_NS * 0.05;  //frame time in NS
    public const double DST_FRAME_RATE_S = 0.05;  //frame time in S

    /// <summary>
    /// Loads the system setup when configured and starts the data flow with the car's stream
    /// settings; slow-rate channels are left out unless included. Lap events are notified.
    /// </summary>
    public void StartAcquisition(WinTaxCar car)
    {
        DataFlow.Event += DataFlow_Event;
        if (!car.SystemXmlPath.IsEmpty())
            DataFlow.LoadSystemSetup(car.SystemXmlPath);
        DstFlow dstFlow = car.IncludeSlowRateChannels ? DstFlow.None : DstFlow.SLOWRATE_OFF;
        DataFlow.StartAcquisition6(car.DeviceName, car.SrcIPAddr, car.MCastAddr, car.MCastPort, (int)dstFlow, car.EncryptionLibrary, car.DefaultLoggingTablePath);
        DataFlow.GetLapProperties(out object lapProperties);
        LapProperties = (ITelPropList)lapProperties;
    }

    public void StopAcquisition()
    {
        DataFlow.StopAcquisition();
    }

    public void UpdateAcquisitionStatus()
    {
        object acquisitionStatus = DataFlow.GetAcquisitionStatus();
        AcqStatusBits = (uint)DataFlow.AcquisitionStatusBitmask;

        if (acquisitionStatus is IList statusList)
        {
            // Each status value is cast to eAcqisitionStatus and its names are joined with commas;
            // non-uint entries are ignored.
            string newAcqStatus = string.Join(",", statusList.OfType<uint>().Select(value => ((eAcqisitionStatus)(int)value).ToString()));
            if (AcqStatus != newAcqStatus)
            {
                AcqStatus = newAcqStatus;
            }
        }
    }

    void DataFlow_Event(int nEventCode, int lData1, int lData2)
    {
        if (nEventCode == (int)eEventType.ET_LAP_TRIGGERED)
        {
            LapTriggerReceived = true;
        }
    }

    /// <summary>
    /// Returns the default of T when the property is not found, its data is null, or any lookup or
    /// cast throws.
    /// </summary>
    T GetLapProperty<T>(string name)
    {
        try
        {
            int index = -1;
            object data = null!;
            LapProperties.GetPropertyIndex(LapProperty.TYPE_VALUE, name, ref index);
            if (index == -1) return default(T)!;
            LapProperties.GetPropertyData(index, ref data);
            if (data == null) return default(T)!;
            return (T)data;
        }
        catch
        {
        }
        return default(T)!;
    }

    public void RefreshChannels(out tTimestamp lapTriggerTimestamp)
    {
        lapTriggerTimestamp = tTimestamp.Invalid;

        int totalFramesBefore = DataFlow.TotalFrames;
        double lapTimeBefore = DataFlow.LapTime_ns;
        int lapCountBefore = DataFlow.LapCount;

        DataFlow.RefreshChannels(0);

        int totalFrames = DataFlow.TotalFrames;
        // Without new frames the pending lap trigger stays set and is handled on a later refresh.
        if (totalFrames == totalFramesBefore)
        {
            return;
        }

        if (LapTriggerReceived)
        {
            double lapTimeAfter = DataFlow.LapTime_ns;
            int frames = totalFrames - totalFramesBefore;
            // Gives the time of the lap start in ns as the time of the last frame minus the
            // current lap time. For example, with 1000 frames the last frame is at 50,000,000,000
            // ns; minus a lap time of 2,000,000,000 ns this gives 48,000,000,000 ns.
            double timestamp = totalFrames * DST_FRAME_RATE_NS - lapTimeAfter;
            double timestamp_calc = lapTimeBefore + frames * DST_FRAME_RATE_NS - lapTimeAfter;
            LapTriggerReceived = false;
            // Dividing by 100 gives 100 ns units, so the example becomes 480,000,000.
            lapTriggerTimestamp = new tTimestamp((ulong)(timestamp / 100));
        }
    }

    public double DeferredSecondFilled { get { return GetLapProperty<double>(LapProperty.DeferredSecondFilled); } }

}
