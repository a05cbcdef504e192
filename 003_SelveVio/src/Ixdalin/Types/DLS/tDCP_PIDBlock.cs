/*
 * Packed eight-byte pair that links a block number to a DCP block id.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_PIDBlock
  {
    public uint BlockNummer;
    public uint DcpBlockId;
  }
}
