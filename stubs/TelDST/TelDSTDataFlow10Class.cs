// Stand-in for the TelDST acquisition server (a Windows COM host program that cannot run here): a
// managed TelDSTDataFlow10Class, created by WinTaxDataFlow with new. The server state is static, as a
// server is one per machine: a channel table (SetTable), samples given to each channel (Channel.Samples)
// that become readable frame by frame (AddFrames, 0.05 s each), and laps (TriggerLap raises Event with
// ET_LAP_TRIGGERED on every started data flow). Only the members the program calls do something.
using System;
using System.Collections.Generic;

namespace TelDSTClient4.Net;

public class TelDSTDataFlow10Class : TelDSTDataFlow10
{
    public sealed class Channel : ITelDSTChannel6
    {
        public string Name { get; set; } = "";
        public string Units { get; set; } = "";
        public string Description { get; set; } = "";
        public int Decimals { get; set; }
        public int SampleRate { get; set; } = 20;
        public double TimeStartOffset { get; set; }
        public TEnumEntryArray EnumConfiguration { get; set; }
        public List<float> Samples { get; } = new();

        public void GetValues2(int lFirstSample, int lLastSample, ref object pData, int lMaxSamples, out int lNumSamples, ref object pStatus)
        {
            lock (Sync)
            {
                int readable = Math.Min((int)(Frames * 0.05 * SampleRate), Samples.Count);
                lNumSamples = Math.Max(0, Math.Min(Math.Min(lLastSample + 1, readable) - lFirstSample, lMaxSamples));
                var data = pData is float[] given && given.Length >= lNumSamples ? given : new float[lNumSamples];
                Samples.CopyTo(lFirstSample, data, 0, lNumSamples);
                pData = data;
                pStatus = new byte[] { 0 };
            }
        }
        public void GetValues(int lFirstSample, int lLastSample, ref object pData, int lMaxSamples, ref int lNumSamples) => throw new NotSupportedException();
        public void GetInfo(ref object pInfo) => throw new NotSupportedException();
        public string GetBitFieldConfiguration(int Index) => throw new NotSupportedException();
    }

    static readonly object Sync = new();
    static Channel[] Table = [];
    static int TableVersion, Frames, Laps, LapStartFrame;
    static readonly List<TelDSTDataFlow10Class> Started = new();

    /// <summary>New channel table; the frame count and laps restart.</summary>
    public static void SetTable(params Channel[] channels)
    {
        lock (Sync) { Table = channels; TableVersion++; Frames = Laps = LapStartFrame = 0; }
    }
    public static void AddFrames(int frames)
    {
        lock (Sync) Frames += frames;
    }
    public static void TriggerLap()
    {
        TelDSTDataFlow10Class[] started;
        lock (Sync) { Laps++; LapStartFrame = Frames; started = Started.ToArray(); }
        foreach (var dataFlow in started) dataFlow.Event?.Invoke((int)eEventType.ET_LAP_TRIGGERED, Laps, 0);
    }

    public event _ITelDSTDataFlowEvents_EventEventHandler Event;
    int SeenTableVersion, RefreshedFrames, RefreshedLapStart;
    Channel[] RefreshedTable = [];

    public void StartAcquisition6(object vParam1, object vParam2, object vParam3, object vParam4, object vParam5, object vParam6, object vParam7, object vParam8, object vParam9, object vParam10)
    {
        lock (Sync) Started.Add(this);
    }
    public void StopAcquisition()
    {
        lock (Sync) Started.Remove(this);
    }
    public void LoadSystemSetup(object vParam1, object vParam2, object vParam3, object vParam4, object vParam5, object vParam6, object vParam7, object vParam8, object vParam9, object vParam10) { }
    public void GetLapProperties(out object pPropList) => pPropList = null;

    /// <summary>Takes a snapshot of the server's table, frames and lap.</summary>
    public void RefreshChannels(int lFlags)
    {
        lock (Sync) { RefreshedTable = Table; RefreshedFrames = Frames; RefreshedLapStart = LapStartFrame; }
    }
    public void GetChan(int iChanIndex, out object pChan) => pChan = RefreshedTable[iChanIndex];
    public int ChanCount => RefreshedTable.Length;
    public int TotalFrames => RefreshedFrames;
    public int LapCount => Laps;
    public double LapTime_ns => (RefreshedFrames - RefreshedLapStart) * 50_000_000d;
    public int TableAcquired => Table.Length > 0 ? 1 : 0;
    public int TableChanged
    {
        get { lock (Sync) { int changed = SeenTableVersion != TableVersion ? 1 : 0; SeenTableVersion = TableVersion; return changed; } }
    }
    public int AcquisitionStatusBitmask => TableAcquired != 0 ? (int)eAcqisitionStatus.eAcqS_NoError : (int)eAcqisitionStatus.eAcqS_WaitingTable;
    public object GetAcquisitionStatus() => new uint[] { (uint)AcquisitionStatusBitmask };

    public void StartAcquisition(int bNotifyEvents, int nDSTFlow) => throw new NotSupportedException();
    public int GetChanIndex(string sName) => throw new NotSupportedException();
    public void StartAcquisition2(string bsDeviceName, object vOpt1, object vOpt2) => throw new NotSupportedException();
    public void StartAcquisition3(object vParam1, object vParam2, object vParam3, object vParam4, object vParam5, object vParam6, object vParam7) => throw new NotSupportedException();
    public void StartAcquisition4(object vParam1, object vParam2, object vParam3, object vParam4, object vParam5, object vParam6, object vParam7, object vParam8, object vParam9, object vParam10) => throw new NotSupportedException();
    public void StartAcquisition5(object vParam1, object vParam2, object vParam3, object vParam4, object vParam5, object vParam6, object vParam7, object vParam8, object vParam9, object vParam10) => throw new NotSupportedException();
    public void GetChanInfoList(int lFlag, out int plNumChan, out object pInfos) => throw new NotSupportedException();
    public void GetChanInfoList2(int lFlag, out TelDSTChanInfos pChanInfos) => throw new NotSupportedException();
    public void OnboardEvents(out TelDSTOnBoardEvents pEvents) => throw new NotSupportedException();
}
