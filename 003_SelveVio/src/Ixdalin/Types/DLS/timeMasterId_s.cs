/*
 * Packed record of three uint32 values: a time master id, its boot count and a logger id.
 */
using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct timeMasterId_s
  {
    public uint32 timeMasterId;
    public uint32 timeMasterBootCnt;
    public uint32 loggerId;
  }
}
