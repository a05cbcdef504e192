/*
 * Channel contract that gives a unique name, writes a page to a BinaryWriter, and hands sample
 * ranges to a callback through CopyDataTo.
 */
using Ixdalin.DFA;
using System;
using System.IO;

#nullable disable
namespace SelveVio
{
  internal interface IWdsChannel
  {
    string UniqueName { get; }

    bool SendChannelPage(BinaryWriter stream, int localStart, int localEnd);

    bool CopyDataTo(
      SampleIndexType localStart,
      SampleIndexType localEnd,
      CopyDataToFunc action);

    public delegate void CopyDataToFunc(
      SampleIndexType sampleFirst,
      SampleIndexType sampleCount,
      ReadOnlySpan<byte> sampleData);
  }
}
