/*
 * Byte-sized frame kinds: a simple block is 0, and a partitioned block is 1.
 */
#nullable disable
namespace SelveVio.Receiver
{
  internal enum FrameKind : byte
  {
    SimpleBlock,
    PartitionedBlock,
  }
}
