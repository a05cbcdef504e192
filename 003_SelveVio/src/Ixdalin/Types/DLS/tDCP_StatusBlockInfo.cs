/*
 * Packed four-byte record that gives a channel count and a per-channel size.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_StatusBlockInfo
  {
    public ushort ChannelCount;
    public ushort ChannelSize;
  }
}
