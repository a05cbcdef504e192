/*
 * Receives UDP datagrams on a local IPv4 endpoint and splits each chunk into its frames for an
 * IRawDataSink. Open binds the socket, starts a thread running ProcessMain with a cancellation
 * token and then begins the asynchronous receive with OnSocketReceive as callback. Close cancels
 * that token, joins the thread and closes the socket. ProcessChunkData walks a chunk frame by
 * frame: simple-frame payloads go to the sink through ProcessSimpleFrame and partitioned frames go
 * to ProcessPartitionedFrame. ChunkProcessed is reported only when the whole chunk parsed cleanly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SelveVio.Receiver
{
  partial class SocketReceiver : IRawDataSource
  {
    /// <summary>
    /// Depends only on the socket field, which Close sets to null.
    /// </summary>
    public bool IsOpened => _Socket != null;

    private Semaphore ChunkSemaphore = new Semaphore(0, int.MaxValue);
    private int chunkCount = 0;

    #region Nested Types

    class PartitionedObject
    {
      internal PartitionedFrame Info;
      internal uint BlockPartsReceived;
      internal byte[] BlockPartsList;
      internal byte[] Data;
    }
    #endregion
    #region Fields

    private int _MaxChunkQueueSize;
    private int _ReceiveBufferSize;
    private UdpClient _Socket;
    private Thread _ProcessThread;
    Dictionary<uint, PartitionedObject> PartitionedObjects = new();
    #endregion
    #region Properties

    private IRawDataSink RawDataSink;
    private Queue<byte[]> ChunkQueue;
    private CancellationTokenSource CancellationSource;
    /// <summary>
    /// The setter locks ChunkQueue, so the queue must exist before the first assignment; the
    /// constructor creates it first because locking a null reference throws ArgumentNullException.
    /// </summary>
    public int MaxChunkQueueSize
    {
      get => _MaxChunkQueueSize;
      set
      {
        lock (ChunkQueue)
          _MaxChunkQueueSize = value;
      }
    }
    /// <summary>
    /// While the socket is open the getter asks the socket itself, so it can differ from the stored
    /// value. The setter always stores the requested size but applies at least 65536 bytes to an
    /// open socket, e.g. setting 8192 stores 8192 and asks the socket for 65536.
    /// </summary>
    public int ReceiveBufferSize
    {
      get
      {
        if (_Socket == null)
          return _ReceiveBufferSize;
        else
          return (int)Convert.ChangeType(_Socket.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer), typeof(int));
      }
      set
      {
        _ReceiveBufferSize = value;
        if (_Socket != null)
          _Socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, Math.Max(65536, _ReceiveBufferSize));
      }
    }
    public ulong CurrentDCPIdent { get; private set; }
    public uint CurrentStreamIdent { get; private set; }
    public ByteOrder CurrentByteOrder { get; private set; }
    public MethodKind CurrentMethod { get; private set; }
    public uint CurrentOuting { get; private set; }
    public uint CurrentLap { get; private set; }
    public uint CurrentUserOuting => CurrentOuting;
    public uint CurrentUserLap { get; private set; }
    public uint LapTriggerTimeStamp { get; private set; }
    #endregion
    #region Constructor

    public SocketReceiver(int maxChunkQueueSize, int receiveBufferSize)
    {
      ChunkQueue = new Queue<byte[]>(maxChunkQueueSize);
      MaxChunkQueueSize = maxChunkQueueSize;
      ReceiveBufferSize = receiveBufferSize;
    }
    #endregion
    #region Methods

    /// <summary>
    /// ipString and port form the local endpoint that the UdpClient binds to. Any failure, from
    /// parsing to binding, is logged, Close undoes whatever was already set up, and false is
    /// returned. True means the thread is running and a receive is pending.
    /// </summary>
    public bool Open(IRawDataSink rawDataSink, string ipString, int port)
    {
      // Reset on every Open, so a reopened receiver counts from zero.
      chunkCount = 0;
      try
      {
        RawDataSink = rawDataSink;

        IPAddress address;
        if (!IPAddress.TryParse(ipString, out address))
          throw new Exception(string.Format("Invalid IPv4-Adress: {0}", ipString));
        // TryParse also accepts IPv6 text, so this family check is what restricts binding to IPv4.
        if (address.AddressFamily != AddressFamily.InterNetwork)
          throw new Exception(string.Format("Invalid IPv4-Adress: {0}", ipString));


        _Socket = new UdpClient(new IPEndPoint(address, port));
        // Same 65536-byte floor as the ReceiveBufferSize setter, applied to the new socket.
        _Socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, Math.Max(65536, _ReceiveBufferSize));

        CancellationSource = new CancellationTokenSource();
        var cancelToken = CancellationSource.Token;

        // The thread holds its own copy of the token, which stays usable after Close sets
        // CancellationSource to null.
        _ProcessThread = new Thread(() => ProcessMain(cancelToken));
        _ProcessThread.Name = string.Format("ChunkProcessor {0}:{1}", ipString, port);
        _ProcessThread.Start();

        // Receiving starts only after the processing thread is running.
        _Socket.BeginReceive(OnSocketReceive, null);
      }
      catch (Exception e)
      {
        Close();
        Logging.Write("SocketReceiver.Open", e, withStackTrace: true);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Can run more than once or after a partial Open, since each step is null-conditional. The
    /// thread is cancelled and joined before the socket closes, so it has ended by the time
    /// IsOpened turns false.
    /// </summary>
    public void Close()
    {
      CancellationSource?.Cancel();
      _ProcessThread?.Join();

      lock (this)
      {
        _Socket?.Close();
        _Socket = null;
      }

      CancellationSource = null;
      _ProcessThread = null;
    }

    void ProcessChunkData(Span<byte> dataPtr)
    {
      try
      {
        var chunkDataPtr = dataPtr;

        int dataIndex = 0;
        int dataSize = 0;
        // An empty span skips the loop and is still reported as a processed chunk.
        while (dataPtr.Length > 0)
        {
          // Each guard returns without calling ChunkProcessed, so a truncated or malformed chunk
          // is never reported as processed; AsRef would throw if the span were shorter than the
          // struct.
          if (dataPtr.Length < Unsafe.SizeOf<SimpleFrame>())
            return;
          // The header is read in place by reference, without copying; FrameKind is read through
          // the SimpleFrame view even for partitioned frames.
          ref SimpleFrame simpleFrame = ref MemoryMarshal.AsRef<SimpleFrame>(dataPtr);
          switch (simpleFrame.FrameKind)
          {
            case FrameKind.SimpleBlock:
              // Example: a header followed by 100 payload bytes gives dataSize = StructSize + 100,
              // and the next frame starts that many bytes later. A sum below StructSize can only
              // come from a negative or wrapped size and is rejected.
              dataSize = SimpleFrame.StructSize + simpleFrame.BlockDataChunkSize;
              if (dataSize < SimpleFrame.StructSize || dataSize > dataPtr.Length)
                return;
              ProcessSimpleFrame(simpleFrame, dataPtr);
              break;
            case FrameKind.PartitionedBlock:
              // The partitioned header is reinterpreted only after checking that the span holds a
              // full PartitionedFrame.
              if (dataPtr.Length < Unsafe.SizeOf<PartitionedFrame>())
                return;
              ref PartitionedFrame partitionedFrame = ref MemoryMarshal.AsRef<PartitionedFrame>(dataPtr);
              dataSize = PartitionedFrame.StructSize + partitionedFrame.BlockPartSize;
              if (dataSize < PartitionedFrame.StructSize || dataSize > dataPtr.Length)
                return;
              ProcessPartitionedFrame(partitionedFrame, dataPtr);
              break;
            default:
              // An unknown kind ends parsing of the rest of the chunk, since later frame
              // boundaries can no longer be found; the whole chunk is dumped to the log instead.
              Logging.Write($"Invalid FrameKind at offset {(byte)(simpleFrame.FrameKind)}: {dataIndex}");
              Logging.Write("  ChunkData: ");
              var hexDump = new StringBuilder(chunkDataPtr.Length * 3);
              // Formatting errors in the dump are swallowed so that logging cannot change the
              // return path.
              try
              {
                for (int i = 0; i < chunkDataPtr.Length; i++)
                {
                  // A new dump line starts every 32 bytes (i & 0x1f is zero at 0, 32, 64 and so
                  // on), prefixed with i + 1 in four hex digits, e.g. 0021 at i = 32.
                  if ((i & 0x1f) == 0)
                  {
                    if (hexDump.Length > 0)
                      Logging.Write(hexDump.ToString());
                    hexDump.Length = 0;
                    hexDump.AppendFormat("  {0:x4}", i + 1);
                  }
                  hexDump.AppendFormat(" {0:x2}", chunkDataPtr[i]);
                }
                Logging.Write(hexDump.ToString());
              }
              catch
              { }
              Logging.Write(" ChunkData: " + hexDump.ToString());
              return;
          }
          dataPtr = dataPtr.Slice(dataSize);
          dataIndex += dataSize;
        }
        RawDataSink.ChunkProcessed(this, false);
      }
      catch (Exception e)
      {
        // Exceptions, including those thrown by the sink, are logged here and rethrown to the
        // caller.
        Logging.Write("SocketReceiver.ProcessChunkData", e, withStackTrace: true);
        throw;
      }
    }

    /// <summary>
    /// The frame arrives by readonly reference to avoid copying the struct. The sink gets only the
    /// payload slice after the header, which ProcessChunkData has already bounds-checked.
    /// </summary>
    private void ProcessSimpleFrame(in SimpleFrame frame, Span<byte> data)
    {
      try
      {
        int dataIndex = SimpleFrame.StructSize;
        RawDataSink.BlockReceived(this, data.Slice(dataIndex, frame.BlockDataChunkSize));

      }
      catch (Exception e)
      {
        Logging.Write("SocketReceiver.ProcessSimpleFrame", e, withStackTrace: true);
        throw;
      }
    }
    #endregion
  }
}
