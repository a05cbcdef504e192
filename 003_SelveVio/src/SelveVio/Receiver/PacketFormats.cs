using System;
using System.Runtime.InteropServices;

using Ixdalin.Types;
using Ixdalin.Types.MSB;

namespace SelveVio.Receiver
{
  /// <summary>
  /// Packed chunk header at the start of every received chunk; Pack = 1 keeps the field offsets
  /// equal to the wire layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  unsafe struct ChunkHeader
  {
    public const byte MAX_REVISION = 2;
    public byte Revision;
    public ByteOrder ByteOrder;      // 0: MSB (Motorola), 1: LSB (Intel) default: 0
    public byte StreamIdent;
    public MethodKind Method;
    public uint16 ChunkSize;
    public uint64 DCPIdent;
    public uint32 LapTriggerTime;
    public uint32 TimeStamp;
    public uint16 Outing;
    public uint16 Lap;
    public uint16 Fragment;
    public uint16 AbsoluteLapCount;
    public static int StructSize = Marshal.SizeOf(typeof(ChunkHeader));
    /// <summary>
    /// Header sizes by revision: revision 0 has only the revision byte; revision 1 lacks the
    /// trailing 2-byte AbsoluteLapCount; revision 2 has the full header.
    /// </summary>
    public static int[] Sizes = { 1, Marshal.SizeOf(typeof(ChunkHeader)) - 2, Marshal.SizeOf(typeof(ChunkHeader)) };
  }

  /// <summary>
  /// Frame carrying a complete data block in a single chunk.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  unsafe struct SimpleFrame
  {
    public FrameKind FrameKind;
    public uint16 BlockDataChunkSize;
    public static int StructSize = Marshal.SizeOf(typeof(SimpleFrame));
  }

  /// <summary>
  /// Frame carrying one piece of a block too large for one chunk; BlockPartOffset and
  /// DataObjectSize tell where the piece goes when the parts are reassembled.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  unsafe struct PartitionedFrame
  {
    public FrameKind FrameKind;         // always PartitionedBlock (SimpleBlock ==> Simple Frame)
    public uint32 BlockIdent;
    public uint32 DataObjectSize;    // Gesamtgröße des zu fragmentierenden Objektes
    public uint16 BlockPartCount;    // Anzahl der Fragmente des Objektes
    public uint16 BlockPartIndex;    // Index des zu versendenden Fragmentes
    public uint32 BlockPartOffset;   // Offset des aktuell zu versendenden Fragmentes
    public uint16 BlockPartSize;     // Größe der des aktuell zu versendenden Fragmentes
    public static int StructSize = Marshal.SizeOf(typeof(PartitionedFrame));
  }
}
