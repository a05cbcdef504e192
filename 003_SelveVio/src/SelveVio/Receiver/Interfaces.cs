/*
 * Contract between a raw data receiver and its consumer: the source opens a connection and exposes
 * values of the chunk being handled, while the sink gets callbacks per chunk and per block.
 */
using System;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Threading.Channels;

namespace SelveVio.Receiver
{
  internal interface IRawDataSink
  {
    /// <summary>
    /// packetLost defaults to true, so SocketReceiver passes false explicitly after it has parsed a
    /// chunk to its end.
    /// </summary>
    void ChunkProcessed(IRawDataSource source, bool packetLost = true);
    void BlockReceived(IRawDataSource source, in Span<byte> data);
    /// <summary>
    /// The whole chunk, header included, after its header has set the source's Current* values.
    /// </summary>
    void ChunkReceived(IRawDataSource source, Span<byte> chunk);
  }

  internal interface IRawDataSource
  {
    bool IsOpened { get; }
    ulong CurrentDCPIdent { get; }
    uint CurrentStreamIdent { get; }
    ByteOrder CurrentByteOrder { get; }
    MethodKind CurrentMethod { get; }
    uint CurrentOuting { get; }
    uint CurrentLap { get; }
    uint CurrentUserOuting { get; }
    uint CurrentUserLap { get; }
    uint LapTriggerTimeStamp { get; }

    bool Open(IRawDataSink rawDataSink, string connectionInfo, int connectionPort);
    void Close();
  }
}
