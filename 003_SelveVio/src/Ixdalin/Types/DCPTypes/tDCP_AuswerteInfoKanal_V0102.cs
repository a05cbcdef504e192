/*
 * Byte-packed channel description for marshalling: type and bit count bytes, a reserved ushort,
 * fixed 33- and 7-character strings, then nested format, quantisation, view and recording records.
 */
using Ixdalin.Types.DCP;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_AuswerteInfoKanal_V0102
  {
    public byte Type;
    public byte BitCount;
    public ushort Reserved;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
    public string Unit;
    public sFormat Format;
    public sQuantisation Quantisation;
    public sView View;
    public sRecording Recording;
  }
}
