/*
 * Byte-packed block descriptor holding an ID byte, a block length and a time correction value.
 */
using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.DDA.RawFiles
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct block_descriptor
  {
    public byte block_ID;
    public uint32 block_length;
    public uint32 time_corr;
  }
}
