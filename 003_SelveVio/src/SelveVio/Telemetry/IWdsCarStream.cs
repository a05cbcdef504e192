/*
 * Disposable car stream: LoadDcpConfiguration takes a DCP ident and INI bytes and returns a bool;
 * ConfigLoaded, channel definitions, blocks and ids describe the stream, BeginRecording and
 * EndRecording mark recording, and AppendData and AddLapTrigger feed timestamped block data and
 * lap numbers.
 */
using System;

#nullable disable
namespace SelveVio.Telemetry
{
  internal interface IWdsCarStream : IDisposable
  {
    bool ConfigLoaded { get; }

    byte[] DcpIdent { get; }

    bool LoadDcpConfiguration(byte[] dcpIdent, byte[] iniFileContent);

    bool HighByteOrder { get; }

    sChannelDefinition TimeChannelDef { get; }

    sChannelDefinition LapNoChannelDef { get; }

    sChannelDefinition DistChannelDef { get; }

    sChannelDefinition DistSourceChannelDef { get; }

    IBlock[] Blocks { get; }

    ushort CarId { get; }

    byte CarStreamId { get; }

    byte DcpVersion { get; }

    void BeginRecording();

    void EndRecording();

    void AppendData(
      uint currTimeStamp,
      ulong currDistance,
      uint blockId,
      ReadOnlySpan<byte> blockData);

    void AddLapTrigger(uint currTimeStamp, ulong lapNo);
  }
}
