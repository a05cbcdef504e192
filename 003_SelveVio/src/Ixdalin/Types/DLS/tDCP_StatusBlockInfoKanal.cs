/*
 * Packed channel description laid out like tDCP_AuswerteInfoKanal_V0102, but typed with
 * DarabDataType and extended by an element size and three array sizes.
 */
using Ixdalin.Types.DCP;
using Ixdalin.Types.DCPTypes;
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct tDCP_StatusBlockInfoKanal
  {
    public DarabDataType Type;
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
    public uint ArrayElementSize;
    /// <summary>
    /// The native layout holds exactly three inline uints for these sizes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public uint[] ArraySize;
  }
}
