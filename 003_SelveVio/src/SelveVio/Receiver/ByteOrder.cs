/*
 * Byte order kinds: Motorola, big-endian, is 0, and Intel, little-endian, is 1.
 */
#nullable disable
namespace SelveVio.Receiver
{
  internal enum ByteOrder : byte
  {
    Motorola,
    Intel,
  }
}
