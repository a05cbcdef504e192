using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelveVio.Receiver
{
  partial class SocketReceiver
  {
    /// <summary>
    /// Time stamp from the header of the chunk being processed.
    /// </summary>
    public uint ChunkTimeStamp { get; private set; }

    /// <summary>
    /// Queues each datagram for the processing thread; a full queue drops the datagram and reports
    /// it as lost.
    /// </summary>
    private void OnSocketReceive(IAsyncResult ar)
    {
      lock (this)
      {
        if (_Socket == null)
          return;
        try
        {
          IPEndPoint remote = null;
          // Queued before the next receive starts, which may complete at once on this thread.
          Enqueue(_Socket.EndReceive(ar, ref remote));
        }
        catch (Exception e)
        {
          Logging.Write("SocketReceiver.OnSocketReceive", e, false);
        }
        try
        {
          _Socket.BeginReceive(OnSocketReceive, null);
        }
        catch (Exception e)
        {
          Logging.Write("SocketReceiver.OnSocketReceive", e, false);
        }
      }
    }

    private void Enqueue(byte[] chunk)
    {
      lock (ChunkQueue)
      {
        if (ChunkQueue.Count >= _MaxChunkQueueSize)
        {
          RawDataSink.ChunkProcessed(this, true);
          return;
        }
        ChunkQueue.Enqueue(chunk);
      }
      ChunkSemaphore.Release();
    }

    private void ProcessMain(CancellationToken cancelToken)
    {
      WaitHandle[] handles = { ChunkSemaphore, cancelToken.WaitHandle };
      while (WaitHandle.WaitAny(handles) == 0)
      {
        byte[] chunk;
        lock (ChunkQueue)
          chunk = ChunkQueue.Dequeue();
        try
        {
          ProcessChunk(RawDataSink, chunk);
        }
        catch
        { }
      }
    }

    /// <summary>
    /// Reads the chunk header (its size depends on the revision in the first byte), then hands the
    /// chunk to the sink and its frames to ProcessChunkData.
    /// </summary>
    internal void ProcessChunk(IRawDataSink rawDataSink, Span<byte> chunk)
    {
      RawDataSink = rawDataSink;
      if (chunk.Length == 0 || chunk[0] > ChunkHeader.MAX_REVISION || chunk.Length < ChunkHeader.Sizes[chunk[0]])
        return;
      int revision = chunk[0];
      int headerSize = ChunkHeader.Sizes[revision];
      if (revision > 0)
      {
        ChunkHeader header = default;
        chunk.Slice(0, headerSize).CopyTo(MemoryMarshal.AsBytes(new Span<ChunkHeader>(ref header)));
        CurrentByteOrder = header.ByteOrder;
        CurrentStreamIdent = header.StreamIdent;
        CurrentMethod = header.Method;
        CurrentDCPIdent = header.DCPIdent;
        LapTriggerTimeStamp = header.LapTriggerTime;
        ChunkTimeStamp = header.TimeStamp;
        CurrentOuting = header.Outing;
        CurrentUserLap = header.Lap;
        // Revision 1 has no absolute lap count, so the lap is both absolute and user lap.
        CurrentLap = revision >= 2 ? header.AbsoluteLapCount : header.Lap;
      }
      ++chunkCount;
      RawDataSink.ChunkReceived(this, chunk);
      ProcessChunkData(chunk.Slice(headerSize));
    }

    /// <summary>
    /// Collects the parts of a block by BlockIdent in any order and passes the block on once all
    /// parts are there. Of more than 8 unfinished blocks the oldest is dropped as lost.
    /// </summary>
    private void ProcessPartitionedFrame(in PartitionedFrame frame, Span<byte> data)
    {
      uint ident = frame.BlockIdent;
      ushort count = frame.BlockPartCount, index = frame.BlockPartIndex, size = frame.BlockPartSize;
      uint offset = frame.BlockPartOffset, objectSize = frame.DataObjectSize;
      if (!PartitionedObjects.TryGetValue(ident, out var partitionedObject) || partitionedObject.Data.Length != objectSize || partitionedObject.BlockPartsList.Length != count)
      {
        partitionedObject = new PartitionedObject() { Info = frame, BlockPartsList = new byte[count], Data = new byte[objectSize] };
        PartitionedObjects[ident] = partitionedObject;
        if (PartitionedObjects.Count > 8)
        {
          PartitionedObjects.Remove(PartitionedObjects.Keys.Min());
          RawDataSink.ChunkProcessed(this, true);
        }
      }
      if (index >= count || offset + size > objectSize)
        return;
      data.Slice(PartitionedFrame.StructSize, size).CopyTo(partitionedObject.Data.AsSpan((int)offset));
      if (partitionedObject.BlockPartsList[index] == 0)
      {
        partitionedObject.BlockPartsList[index] = 1;
        partitionedObject.BlockPartsReceived++;
      }
      if (partitionedObject.BlockPartsReceived == count)
      {
        PartitionedObjects.Remove(ident);
        RawDataSink.BlockReceived(this, partitionedObject.Data);
      }
    }
  }
}
