/*
 * Write side of a timeline that appends raw bytes, raw integer data or Timestamp values, singly or
 * as arrays.
 */
using System;

#nullable disable
namespace Ixdalin.DFA.DarabFileWriter
{
  public interface IDarabFileWriterTimeline
  {
    void AppendBytes(Span<byte> data);

    void AppendRawData(ulong rawData);

    void AppendRawDatas(ulong[] rawDatas);

    void AppendTimestamp(Timestamp timestamp);

    void AppendTimestamps(Timestamp[] timestamps);
  }
}
