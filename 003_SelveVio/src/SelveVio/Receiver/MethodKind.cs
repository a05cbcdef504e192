/*
 * Byte method codes, where only 4, resorted block data, and 5, RLE compressed, exist.
 */
#nullable disable
namespace SelveVio.Receiver
{
  internal enum MethodKind : byte
  {
    ResortedBlockData = 4,
    RLECompressed = 5,
  }
}
