/*
 * Packed logger info: compatibility and structure version fields, then a fixed 32-character Car
 * string for marshalling.
 */
using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sDataLoggerInfo
  {
    public uint16 VersionCompatibility;
    public uint16 VersionStructure;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string Car;
  }
}
