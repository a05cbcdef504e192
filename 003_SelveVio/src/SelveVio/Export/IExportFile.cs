/*
 * Export job for one car stream: callers set a path, a recording time, lap and outing numbers and
 * per-id sample ranges, or pick a preset range, then call Export.
 */
using Ixdalin.DFA;
using System;
using System.Collections.Generic;

#nullable disable
namespace SelveVio.Export
{
  public interface IExportFile
  {
    ICarStream CarStream { get; }

    string FilePathTemplate { get; set; }

    string FilePath { get; set; }

    Dictionary<uint, SampleRange> SampleRanges { get; set; }

    DateTime RecordingTimeUtc { get; set; }

    int LapNr { get; set; }

    int OutingNr { get; set; }

    void SetRangeToAll();

    void SetRangeToCurrentLap();

    void SetRangeToPreviousLap();

    /// <summary>
    /// This member is internal to the assembly, and the end-sample dictionary is passed by ref, so
    /// the method may replace the caller's instance.
    /// </summary>
    internal void SetRange(
      DateTime beginOfRecordingUtc,
      int outingNo,
      int lapNo,
      int fragmentNo,
      Dictionary<uint, SampleIndexType> pidBlockSamplesBegin,
      ref Dictionary<uint, SampleIndexType> pidBlockSamplesEndRef);

    ExportResult Export();
  }
}
