/*
 * Block contract: an id, a sample count, a raw length, read-only and writable buffer views, and
 * its channels.
 */
using Ixdalin.DFA;
using System;

#nullable disable
namespace SelveVio
{
  internal interface IWdsBlock
  {
    uint Id { get; }

    SampleIndexType Samples { get; }

    int RawLength { get; }

    ReadOnlySpan<byte> ReadOnlyBuffer { get; }

    Span<byte> Buffer { get; }

    IWdsChannel[] WdsChannels { get; }
  }
}
