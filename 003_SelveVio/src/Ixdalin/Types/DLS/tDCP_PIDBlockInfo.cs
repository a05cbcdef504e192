/*
 * Packed twelve-byte record of three ints: a size, an item count and an item size.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_PIDBlockInfo
  {
    public int Size;
    public int PIDBlockInfoCount;
    public int PIDBlockInfoSize;
  }
}
