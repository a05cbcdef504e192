/*
 * Packed twelve-byte record that locates a block's data by block number, offset and size.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_StatusPIDBlock
  {
    public uint BlockNummer;
    public uint DataOffset;
    public uint DataSize;
  }
}
