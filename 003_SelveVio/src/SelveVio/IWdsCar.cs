/*
 * Cloneable, disposable car that writes DCP info packets, answers repeat and channel data
 * requests, and exposes protection, a setup sheet path and a BeginRecording event.
 */
using Signature = SelveVio.AppSettings.Signature;
using Ixdalin.Tools;
using System;
using System.Collections.Generic;
using SelveVio.Sessions;

#nullable disable
namespace SelveVio
{
  internal interface IWdsCar : ICar, ICloneable, IDisposable
  {
    bool WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets);

    void RepeatData(ClientSession clientSession, tRepeatData repeatData);

    void ChannelData(DataStreamWriter stream, tChannelDataPage request);

    void UpdateStatistics();

    Signature ActualProtection { get; }

    string SetupsheetFilePath { get; }

    void CopyFrom(IWdsCar srcCar);

    event EventHandler BeginRecording;

    /// <summary>
    /// The values match SelveVio.CarType: TelemetrieV2 is 4, and the next two follow as 5 and 6.
    /// </summary>
    enum eCarTypes : ushort { Unknown, Telemetrie, TelemetrieV2 = 4, TelemetrieV3, TelemetrieWinTax }
  }
}
