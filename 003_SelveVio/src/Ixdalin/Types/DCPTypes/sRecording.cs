/*
 * Packed eight-byte record made of two ushort fields, BlockNr and Offset, followed by a uint Mask.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sRecording
  {
    public ushort BlockNr;
    public ushort Offset;
    public uint Mask;
  }
}
