/*
 * Byte-packed block header holding an id, a count and a compressed length, with no padding.
 */
using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.DDA.RawFiles
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sBlockHeaderV5
  {
    public byte blockId;
    public byte blockCount;
    public uint16 compressed_len;
  }
}
