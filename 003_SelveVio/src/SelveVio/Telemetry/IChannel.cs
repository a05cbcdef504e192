/*
 * Channel with a definition that extracts a raw ulong from block bytes.
 */
using System;

#nullable disable
namespace SelveVio.Telemetry
{
  internal interface IChannel
  {
    sChannelDefinition ChannelDef { get; }

    ulong GetRawData(ReadOnlySpan<byte> data);
  }
}
