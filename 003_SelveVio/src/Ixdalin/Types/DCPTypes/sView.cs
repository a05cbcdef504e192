/*
 * Packed pair of doubles holding a Min and a Max, 16 bytes in total.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sView
  {
    public double Min;
    public double Max;
  }
}
