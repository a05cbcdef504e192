/*
 * Callbacks for raw input: byte counts, chunks, blocks, and chunk completion with a lost-packet
 * flag.
 */
using System;

#nullable disable
namespace SelveVio
{
  internal interface IRawDataSink
  {
    void BytesReceived(int bytes);

    void ChunkReceived(Span<byte> data);

    void BlockReceived(Span<byte> data);

    void ChunkProcessed(bool lostPacket);
  }
}
