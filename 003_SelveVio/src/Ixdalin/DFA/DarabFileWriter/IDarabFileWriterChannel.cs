/*
 * Write side of one channel, exposing its definition and appending raw bytes, integer data or
 * double values.
 */
using Ixdalin.Types.DCP;
using System;

#nullable disable
namespace Ixdalin.DFA.DarabFileWriter
{
  public interface IDarabFileWriterChannel
  {
    sChannelDefinition Definition { get; }

    void AppendBytes(ReadOnlySpan<byte> data);

    void AppendRawData(ulong rawData);

    void AppendRawValue(double rawValue);

    void AppendRawDatas(ulong[] rawDatas);

    void AppendRawValues(double[] rawValues);
  }
}
