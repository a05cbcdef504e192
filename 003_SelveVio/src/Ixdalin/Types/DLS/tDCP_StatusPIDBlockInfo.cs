/*
 * Packed three-int record with the same layout as tDCP_PIDBlockInfo: a size, an item count and an
 * item size.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_StatusPIDBlockInfo
  {
    public int Size;
    public int PIDBlockInfoCount;
    public int PIDBlockInfoSize;
  }
}
