/*
 * Sample buffer with a maximum sample count, a read-only byte view and per-sample ulong writes.
 */
using Ixdalin.DFA;
using System;

#nullable disable
namespace SelveVio.Telemetry
{
  internal interface RawDataBuffer
  {
    int MaxSamples { get; }

    ReadOnlySpan<byte> Span { get; }

    void SetValue(SampleIndexType sample, ulong data);
  }
}
