/*
 * Packed status block header: a fixed 16-character ident string, followed by private version and
 * checksum fields.
 */
using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sHeaderStatusBlock
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string ident;
    private uint16 version;
    private uint16 chksum;
  }
}
